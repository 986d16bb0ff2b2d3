/*
 * Turns alert actions into one-element arrays of alertAction and renders arrays of them as HTML.
 * Each Build method fills only type, path, text and, where offered, primary, so callers can
 * concatenate the results into one list. FormatHtml walks an array, maps each action by its type
 * to a fragment built either by the portal URI formatter or by hand, and joins the fragments with
 * <br>. External links pass through HasWebScheme first, so only scheme-less, http, https and
 * mailto targets become anchors.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;
using System;
using System.Linq;
using System.Net;

namespace Cyverex.ServiceManager.Alerting
{
    public partial class AlertActionsBuilder : IAlertActionsBuilder
    {
        private readonly IPortalUriFormatter _uriFormatter;

        private readonly IQueryFactory _queryFactory;

        public AlertActionsBuilder(IQueryFactory queryFactory,
                                   IPortalUriFormatter uriFormatter)
        {
            _uriFormatter = uriFormatter;
            _queryFactory = queryFactory;
        }

        /// <summary>
        /// Produces the same properties action as the overload below, passing a null type.
        /// </summary>
        public alertAction[] BuildGraphReference(string path, string text, bool primary = false)
        {
            return BuildGraphReference(path, null, text, primary);
        }

        /// <summary>
        /// The properties action points at a graph path; FormatHtml renders it through
        /// BuildTypedReference with a null type.
        /// </summary>
        public alertAction[] BuildGraphReference(string path, string type, string text, bool primary = false)
        {
            return new[]
            {
                new alertAction
                {
                    type = alertActionType.properties,
                    path = path,
                    text = text,
                    primary = primary
                }
            };
        }

        public alertAction[] BuildActionReference(string path, string text, bool primary = false)
        {
            return new[]
            {
                new alertAction
                {
                    type = alertActionType.action,
                    path = path,
                    text = text,
                    primary = primary
                }
            };
        }

        public alertAction[] BuildMediaReference(string path, string text)
        {
            return new[]
            {
                new alertAction
                {
                    type = alertActionType.media,
                    path = path,
                    text = text
                }
            };
        }

        public alertAction[] BuildExternalLink(string uri, string text, bool primary = false)
        {
            return new[]
            {
                new alertAction
                {
                    type = alertActionType.externalLink,
                    path = uri,
                    text = text,
                    primary = primary
                }
            };
        }

        /// <summary>
        /// The name is stored in path; FormatHtml later turns it into a wizard URL through
        /// FormatWizardActionUrl.
        /// </summary>
        public alertAction[] BuildCustomAction(string name, string text)
        {
            return new[]
            {
                new alertAction
                {
                    type = alertActionType.customView,
                    path = name,
                    text = text
                }
            };
        }

        public string FormatHtml(alertAction[] actions)
        {
            var separator = "<br>";
            // A null array yields an empty string. Every element yields a fragment, so a type that
            // renders as empty still adds a separator: [action, unknown, media] gives
            // "a<br><br>m".
            return string.Join(separator, actions?.Select(FormatHtml) ?? Array.Empty<string>());
        }

        private string FormatHtml(alertAction action)
        {
            switch (action.type)
            {
                case alertActionType.action:
                    return _uriFormatter.BuildActionReference(action.path, action.text);

                case alertActionType.media:
                    return _uriFormatter.BuildStreamReference(action.path, action.text);

                // properties and entitySet render identically, as typed references with no type.
                case alertActionType.properties:
                    return _uriFormatter.BuildTypedReference(action.path, null, action.text);

                case alertActionType.entitySet:
                    return _uriFormatter.BuildTypedReference(action.path, null, action.text);

                case alertActionType.externalLink:
                    if (!HasWebScheme(action.path))
                    {
                        return WebUtility.HtmlEncode(action.text);
                    }
                    return $"<a target=\"_blank\" href=\"{WebUtility.HtmlEncode(action.path)}\">{WebUtility.HtmlEncode(action.text)}</a>";

                case alertActionType.customView:
                    return $"<a target=\"_blank\" href=\"{WebUtility.HtmlEncode(_uriFormatter.FormatWizardActionUrl(action.path))}\">{WebUtility.HtmlEncode(action.text)}</a>";

                // Unrecognised types render as an empty string.
                default: return "";
            }
        }

        /// <summary>
        /// Returns true when a link has no scheme or has an http, https or mailto scheme, matched
        /// case-insensitively.
        /// </summary>
        private static bool HasWebScheme(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                // Blank input counts as acceptable, so it becomes an anchor with an empty href.
                return true;
            }

            var trimmed = uri.Trim();
            var colon = trimmed.IndexOf(':');
            if (colon < 0)
            {
                return true;
            }

            // A colon after the first '/', '?' or '#' belongs to a path, query or fragment, not to
            // a scheme: in "/alerts?t=a:b" the '/' at 0 comes before the colon at 11, so the link
            // is treated as relative.
            var delimiter = trimmed.IndexOfAny(new[] { '/', '?', '#' });
            if (delimiter >= 0 && delimiter < colon)
            {
                return true;
            }

            // Here the text before the first colon is the scheme, such as "MailTo" from
            // "MailTo:ops", which matches mailto.
            var scheme = trimmed.Substring(0, colon);
            return scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                   scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                   scheme.Equals(Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase);
        }
    }
}
