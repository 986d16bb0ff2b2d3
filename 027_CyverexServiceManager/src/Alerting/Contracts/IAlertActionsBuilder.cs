/*
 * Declares the builder that produces alert actions, such as graph, action, media, external-link
 * and custom references, and renders a set of them as HTML.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IAlertActionsBuilder
    {
        /// <summary>
        /// Each builder returns an array of actions rather than a single one, so results can be
        /// concatenated before FormatHtml. This overload also takes a type, unlike the overload
        /// below.
        /// </summary>
        alertAction[] BuildGraphReference(string path, string type, string text, bool primary = false);

        alertAction[] BuildActionReference(string path, string text, bool primary = false);

        alertAction[] BuildGraphReference(string path, string text, bool primary = false);

        alertAction[] BuildMediaReference(string path, string text);

        alertAction[] BuildExternalLink(string uri, string text, bool primary = false);

        alertAction[] BuildCustomAction(string name, string text);

        /// <summary>
        /// Takes the arrays built by the methods above.
        /// </summary>
        string FormatHtml(alertAction[] actions);
    }
}
