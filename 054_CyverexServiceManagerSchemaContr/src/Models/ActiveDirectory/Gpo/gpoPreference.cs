/*
 * Abstract base that each of the preference classes derives from, extending gpoPolicySetting with
 * order, action, context, options and filters, raw XML and JSON text forms, a uid, a scope and a
 * collection. Subtypes add their own properties and set their object type; this class sets none.
 * It overrides key so a preference is identified by its path and uid, falling back to name.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public abstract class gpoPreference : gpoPolicySetting
    {
        /// <summary>
        /// order is a non-nullable int, so by type alone an unset order cannot be told apart from
        /// zero.
        /// </summary>
        public int order
        {
            get => this.GetMember<int>();
            set => this.SetMember(value);
        }

        public preferenceAction? action
        {
            get => this.GetMember<preferenceAction?>();
            set => this.SetMember(value);
        }

        public preferenceContext? context
        {
            get => this.GetMember<preferenceContext?>();
            set => this.SetMember(value);
        }

        public preferenceOption? options
        {
            get => this.GetMember<preferenceOption?>();
            set => this.SetMember(value);
        }

        public string filters
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string commonDescription
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string value
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string jsonValue
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string rawXml
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string uid
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string scope
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string[] collection
        {
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Joins path with uid, or with name when uid is null, using a colon. For path "p", uid
        /// null and name "n" the key is "p:n"; with uid and name both null it is "p:". string.Join
        /// writes a null path as empty, giving ":n".
        /// </summary>
        public override string key => string.Join(":", this.path, this.uid ?? this.name ?? "");
    }
}
