/*
 * Builds a per-call record of who started a service operation, and provides JSON converters so
 * that record can be written and read back. GetExecutionOperationContext reads the current WCF
 * security context. In each claim set issued by the system, it takes the first admin-principal
 * claim and an access list. It then fills any gaps from the caller's Windows identity and remote
 * endpoint. If no principal has been found by the end, the process's own Windows identity is used,
 * so AdminPrincipal is never null on return. A generic converter maps a type to a simpler
 * serialized form in both directions, and two subclasses attach it to the context's SID and
 * principal properties.
 */
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.SDK.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.IdentityModel.Claims;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Cyverex.PolicyManager.AccessCheck {
    /// <summary>
    /// Base for converters that write a T as its TResult form and read it back. Subclasses supply
    /// only the two Convert directions. CanConvert matches T exactly, so types derived from T are
    /// not claimed.
    /// </summary>
    public abstract class TypeJsonConverter<T, TResult> : JsonConverter {
        protected abstract TResult Convert(T value);

        protected abstract T Convert(TResult value);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            var jObject = Newtonsoft.Json.Linq.JToken.Load(reader);
            if (jObject.Type == JTokenType.Null)
                return null;

            // Create turns the token into a T by way of TResult. When the resulting object is a
            // class other than string or T itself, such as a subclass of T, Populate then copies
            // the JSON members onto it.
            var target = Create(objectType, jObject);
            var c1 = target.GetType();
            if (c1.IsClass && c1 != typeof(string) && c1 != typeof(T)) {
                serializer.Populate(jObject.CreateReader(), target);
            }

            return target;
        }

        /// <summary>
        /// Serializes the converted TResult with the same serializer, so its settings apply to the
        /// simpler form.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            var t = Convert((T)value);
            serializer.Serialize(writer, t);
        }

        public override bool CanConvert(Type objectType) {
            return typeof(T) == objectType;
        }

        /// <summary>
        /// For the SID converter, TResult is string, which is a class, and T is not string. The
        /// token is therefore read with ToObject&lt;string&gt; and passed to the SecurityIdentifier
        /// constructor. Value&lt;TResult&gt; is used only when that test fails.
        /// </summary>
        protected virtual T Create(Type type, Newtonsoft.Json.Linq.JToken token) {
            if (typeof(TResult).IsClass && typeof(T) != typeof(string)) {
                return Convert(token.ToObject<TResult>());
            } else {
                return Convert(token.Value<TResult>());
            }
        }
    }

    /// <summary>
    /// Stores a SID as its SDDL string and rebuilds it with the SecurityIdentifier string
    /// constructor.
    /// </summary>
    public class SidJsonConverter : TypeJsonConverter<SecurityIdentifier, string> {
        protected override string Convert(SecurityIdentifier value) {
            return value.ToString();
        }

        protected override SecurityIdentifier Convert(string value) {
            return new SecurityIdentifier(value);
        }
    }

    public class AdminPrincipalConverter : TypeJsonConverter<AdminPrincipal, JsonPrincipal> {
        protected override JsonPrincipal Convert(AdminPrincipal value) {
            return value.ToJsonPrincipal();
        }

        protected override AdminPrincipal Convert(JsonPrincipal value) {
            return value.ToAdminPrincipal();
        }
    }

    public partial class ExecutionOperationContext {
        public string Ver { get; set; }

        public string InitiatorName { get; set; }

        [JsonConverter(typeof(SidJsonConverter))]
        public SecurityIdentifier InitiatorSid { get; set; }

        public Guid InitiatorObjectId { get; set; }

        public string InitiatorIpAddress { get; set; }

        public RolesAccessList AccessList { get; set; }

        [JsonConverter(typeof(AdminPrincipalConverter))]
        public AdminPrincipal AdminPrincipal { get; set; }

        /// <summary>
        /// Outside a service call the security context is null, so only Ver and the
        /// process-identity principal are set, and InitiatorName stays empty.
        /// </summary>
        public static ExecutionOperationContext GetExecutionOperationContext() {
            var opContext = new ExecutionOperationContext() { Ver = ServiceVersion.GetServiceVersion()?.ToString() };

            opContext.InitiatorName = string.Empty;

            if (ServiceSecurityContext.Current != null && !string.IsNullOrWhiteSpace(ServiceSecurityContext.Current.WindowsIdentity.Name))
                opContext.InitiatorName = ServiceSecurityContext.Current.WindowsIdentity.Name;

            if (ServiceSecurityContext.Current != null) {

                foreach (var cs in ServiceSecurityContext.Current.AuthorizationContext.ClaimSets) {
                    // Only claim sets whose issuer is ClaimSet.System are searched for the claims
                    // below.
                    if (!cs.Issuer.Equals(ClaimSet.System)) {
                        continue;
                    }

                    // Only the first matching claim is used, and SetInitiatorInfo then sets the
                    // name, SID and object id from the principal's identity. The loop over claim
                    // sets does not stop, so a later system claim set holding the same claim
                    // replaces these values.
                    foreach (var claim in cs.FindClaims("urn:claimType-cyverex-com:PolicyManager:ap", Rights.PossessProperty)) {
                        opContext.AdminPrincipal = claim.Resource as AdminPrincipal;
                        SetInitiatorInfo(opContext, opContext.AdminPrincipal);

                        break;
                    }

                    foreach (var administratorClaim in cs.FindClaims("urn:claimType-cyverex-com:PolicyManager:Administrator", Rights.PossessProperty)) {
                        opContext.AccessList = administratorClaim.Resource as RolesAccessList;
                        break;
                    }

                    // The second claim type is consulted only while no access list has been set.
                    // Unlike the first, it skips claims whose resource is not a RolesAccessList.
                    if (opContext.AccessList == null) {
                        foreach (var administratorClaim in cs.FindClaims("urn:claimType-cyverex-com:PolicyManager:WebAdministrator", Rights.PossessProperty)) {
                            if (administratorClaim.Resource is RolesAccessList) {
                                opContext.AccessList = (RolesAccessList)administratorClaim.Resource;
                                break;
                            }
                        }
                    }

                }

                // Windows identity values only fill gaps, so a SID or principal taken from the
                // claims is kept. The client address is recorded only here, so a call without a
                // Windows user SID leaves it null.
                if (ServiceSecurityContext.Current.WindowsIdentity.User != null) {
                    if (opContext.InitiatorSid == null)
                        opContext.InitiatorSid = ServiceSecurityContext.Current.WindowsIdentity.User;

                    if (opContext.AdminPrincipal == null) {
                        opContext.AdminPrincipal = new AdminPrincipal((ClaimsIdentity)ServiceSecurityContext.Current.WindowsIdentity.ToWinIdentity());
                    }

                    opContext.InitiatorIpAddress = GetClientIP();
                }
            }

            if (opContext.AdminPrincipal == null)
                opContext.AdminPrincipal = new AdminPrincipal((ClaimsIdentity)WindowsIdentity.GetCurrent().ToWinIdentity());

            return opContext;
        }

        /// <summary>
        /// Formats the endpoint as "address:port". For example, address A and port 443 give
        /// "A:443", and a null address gives ":443".
        /// </summary>
        private static string GetClientIP() {
            RemoteEndpointMessageProperty prop = (RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name];
            if (prop == null)
                return string.Empty;

            return $"{(prop.Address ?? string.Empty)}:{prop.Port}";
        }

        /// <summary>
        /// Does nothing for a null principal. If the identity is of the first type checked, it is
        /// replaced by the principal's other non-Windows identity, or by its Windows identity when
        /// that getter returns null. This lets one of the two branches below fill the fields.
        /// </summary>
        private static void SetInitiatorInfo(ExecutionOperationContext context, AdminPrincipal adminPrincipal) {

            if (adminPrincipal == null)
                return;

            var adminIdentity = adminPrincipal.AdminIdentity;

            if (adminIdentity is OktaIdentity) {
                adminIdentity = adminPrincipal.GetMs365Identity();
                if (adminIdentity == null)
                    adminIdentity = adminPrincipal.GetWinIdentity();
            }

            // A Windows identity supplies the SID and name. The other branch builds the name as
            // "DisplayName (UserPrincipalName)", sets the object id, and takes the SID from the
            // principal's Windows identity when there is one. Any other identity type leaves the
            // context unchanged.
            if (adminIdentity is WinIdentity) {
                var identity = adminIdentity as WinIdentity;
                context.InitiatorSid = identity.Sid;
                context.InitiatorName = ((ClaimsIdentity)identity).Name;
            } else if (adminIdentity is Ms365Identity) {
                var identity = adminIdentity as Ms365Identity;
                context.InitiatorName = $"{((AdminIdentity)identity).DisplayName} ({identity.UserPrincipalName})";
                context.InitiatorObjectId = identity.ObjectId;

                var winIdentity = adminPrincipal.GetWinIdentity();
                if (winIdentity != null) {
                    context.InitiatorSid = winIdentity.Sid;
                }
            }
        }
    }
}
