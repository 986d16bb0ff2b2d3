/*
 * Scheme base: Id is "ui-scheme#" plus the dashed type name without its last word, so
 * OrderEditScheme gives "ui-scheme#order-edit".
 */
namespace Cyverex.ServiceManager.UIScheme.Core
{
    public abstract class UIScheme
    {
        public const string Prefix = "ui-scheme#";

        protected UIScheme() => Id = Prefix + StringUtils.GetDashedId(GetType().Name);

        public string Id { get; }

        public UIContainer Layout { get; set; }

        public static string GetSchemaId<T>() where T : UIScheme => Prefix + StringUtils.GetDashedId<T>();
    }
}
