/*
 * Signs a user in to Office 365 and collects their Graph profile and group memberships into an
 * O365AuthInfo. Two blocking GetAuthUser overloads create an instance with the tenant ID. One runs
 * the password flow through ADAL for a Graph token, and the other uses a caller-supplied access
 * token. Both end in GetO365Info, which reads /me and then pages through memberships with
 * GetMembership.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Graph;
using Microsoft.Graph;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;
using System.Net.Http;
using System.Threading;

namespace AAWebUI.Models
{

    class Office365Auth
    {
        //MSCMDLets client ID from here: https://msdn.microsoft.com/en-us/library/azure/dn757405.aspx
        private const string MSCmdletsClientID = "1950a258-227b-4e31-a9cf-717495945fc2";

        public string TenantId { get; set; }        

        /// <summary>
        /// Runs AuthUser through Task.Run so that the blocking Wait does not wait on the caller's
        /// synchronization context. For an AggregateException, the Exception thrown carries the
        /// last inner exception's ToString text. For any other failure it carries only the message.
        /// </summary>
        public static O365AuthInfo GetAuthUser(string tenantId, string user, SecureString pwd)
        {
            try
            {
                var auth = new Office365Auth
                {
                    TenantId = tenantId
                };
                var resTask = Task.Run(async () => await auth.AuthUser(user, pwd).ConfigureAwait(false));
                resTask.Wait();
                return resTask.Result;
            }
            catch (AggregateException ex)
            {
                var error = string.Empty;

                // Handle returns true for every inner exception, so nothing is rethrown here and
                // error keeps only the last one visited.
                ex.Handle(x =>
                {
                    error = x.ToString();
                    return true;
                });

                throw new Exception(error);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Uses the same blocking wrapper and error translation as the password overload, with the
        /// token used as given.
        /// </summary>
        public static O365AuthInfo GetAuthUser(string tenantId, string accessToken)
        {
            try
            {
                var auth = new Office365Auth
                {
                    TenantId = tenantId
                };
                var resTask = Task.Run(async () => await auth.AuthUserAccessToken(accessToken).ConfigureAwait(false));
                resTask.Wait();
                return resTask.Result;
            }
            catch (AggregateException ex)
            {
                var error = string.Empty;

                ex.Handle(x =>
                {
                    error = x.ToString();
                    return true;
                });

                throw new Exception(error);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public async Task<O365AuthInfo> AuthUser(string login, SecureString pwd)
        {
            // A fresh TokenCache on each call means no token is reused between sign-ins, and the
            // authority URL is built from TenantId.
            var tokCache = new TokenCache();
            var authctx = new AuthenticationContext(string.Format("https://login.microsoftonline.com/{0}/", TenantId), tokCache);
            var passwordCred = new UserPasswordCredential(login, pwd);
            var authResult = await authctx.AcquireTokenAsync("https://graph.microsoft.com", MSCmdletsClientID, passwordCred);
            // Sets the same bearer token on every Graph request and completes at once through an
            // already-completed TaskCompletionSource.
            var authProvider = new DelegateAuthenticationProvider(msg =>
            {
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);
                var ret = new TaskCompletionSource<bool>();
                ret.SetResult(true);
                return ret.Task;
            });

            return await GetO365Info(authProvider);
        }

        public Task<O365AuthInfo> AuthUserAccessToken(string accessToken)
        {
            var authProvider = new DelegateAuthenticationProvider(msg =>
            {
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var ret = new TaskCompletionSource<bool>();
                ret.SetResult(true);
                return ret.Task;
            });

            return GetO365Info(authProvider);
        }

        private async Task<O365AuthInfo> GetO365Info(DelegateAuthenticationProvider authProvider)
        {
            var graphClient = new GraphServiceClient(authProvider);
            var self = await graphClient.Me.Request().GetAsync();
            // Guid.Parse throws if the user's Graph ID is not a GUID, whereas unparsable
            // membership IDs are simply skipped.
            var ret = new O365AuthInfo
            {

                Upn = self.UserPrincipalName,
                ObjectId = Guid.Parse(self.Id),
                DisplayName = self.DisplayName,
                FirstName = self.GivenName,
                LastName = self.Surname,
                GroupsObjects = new List<Guid>()
            };

            // {"@odata.type":"#microsoft.graph.group"}
            var memberOf = await GetMembership(graphClient, new[] {"#microsoft.graph.group"});
            ret.GroupsObjects.AddRange(memberOf);

            return ret;
        }

        /// <summary>
        /// Fetches BaseUrl plus /me/transitiveMemberOf, then each ODataNextLink, until a page has
        /// none. For example, a page holding two groups, one role and a next link, followed by a
        /// page with one group and no link, gives three GUIDs from two requests. A null
        /// allowedTypes accepts every type, types match in any letter case, and duplicates are
        /// kept.
        /// </summary>
        private async Task<List<Guid>> GetMembership(IBaseClient client, IEnumerable<string> allowedTypes)
        {
            var result = new List<Guid>();
            GraphSearchResponse<GraphEntity> response = null;

            do
            {
                var url = (response?.ODataNextLink == null)
                    ? client.BaseUrl + "/me/transitiveMemberOf"
                    : response?.ODataNextLink;

                var request = new EntityRequest(url, client, Enumerable.Empty<Option>());
                response = await request.SendAsync<GraphSearchResponse<GraphEntity>>(null, CancellationToken.None);

                if (response.Values != null)
                {
                    foreach (var value in response.Values)
                    {
                        if (allowedTypes == null || allowedTypes.Any(a => StringComparer.OrdinalIgnoreCase.Equals(value?.ODataType, a)))
                        {
                            Guid id;
                            if (value?.Id != null && Guid.TryParse(value.Id, out id))
                            {
                                result.Add(id);
                            }
                        }
                    }
                }
            } while (response?.ODataNextLink != null);

            return result;
        }
    }
}
