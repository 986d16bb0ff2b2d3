/*
 * Builds a Teams chat message from an alert's subject, body, importance, mentions and attachments,
 * and also serves as the template variable formatter named "teams". When template text asks for
 * TeamName or ChannelName through GetValue, a mention of the configured team or channel is
 * recorded in the shared mentions list and an inline at tag is returned. FormatMessageAsync then
 * places those recorded mentions ahead of the explicit or default ones, so GetValue must run
 * before FormatMessageAsync on the same instance for those tags to resolve. The HTML body is built
 * in order: mention line, converted body text, then attachment tags or embedded media.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Office365.Contracts.Models.Mail;
using Cyverex.ServiceManager.Office365.Teams.Contracts;
using Cyverex.ServiceManager.Office365.Teams.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Alerting.Teams
{
    public class TeamsFormatter : ITeamsFormatter, IVariableFormatter
    {
        /// <summary>
        /// GetValue matches variable names against these without regard to case.
        /// </summary>
        private const string TeamNameValue = "TeamName";
        private const string ChannelNameValue = "ChannelName";

        private readonly log4net.ILog logger;
        private readonly ITeamsConnectorConfig config;
        private readonly ITeamsIdentities teamsIdentities;
        private readonly IPortalUriFormatter urlFormatter;
        /// <summary>
        /// Holds the mentions allocated by GetValue; each one's id is its position here, and
        /// mentions added later number on from this list's count.
        /// </summary>
        private readonly List<ChatMessageMention> mentions = new List<ChatMessageMention>();

        public TeamsFormatter(log4net.ILog logger, ITeamsIdentities teamsIdentities, IPortalUriFormatter urlFormatter, ITeamsConnectorConfig config)
        {
            this.logger = logger;
            this.config = config;
            this.teamsIdentities = teamsIdentities;
            this.urlFormatter = urlFormatter;
        }

        public String Name => "teams";

        internal IEnumerable<ChatMessageMention> Mentions => mentions;

        /// <summary>
        /// Returns an at tag for TeamName or ChannelName and records a mention as a side effect;
        /// any other name gives null.
        /// </summary>
        public object GetValue(string name)
        {
            if (name.Equals(TeamNameValue, StringComparison.OrdinalIgnoreCase))
                return AllocateMention(ConversationIdentityType.team);
            if (name.Equals(ChannelNameValue, StringComparison.OrdinalIgnoreCase))
                return AllocateMention(ConversationIdentityType.channel);
            return null;
        }

        public async Task<ChatMessage> FormatMessageAsync(string subject, string body, importance importance, IEnumerable<mention> mentions, IEnumerable<attachment> attachments)
        {
            // The body starts empty so that the mention line and the body text can be appended in
            // order.
            var message = new ChatMessage
            {
                subject = subject,
                messageType = ChatMessageType.message,
                body = new Office365.Contracts.Models.Mail.ItemBody
                {
                    content = string.Empty,
                    contentType = BodyType.html
                },
                importance = (GraphImportance)importance
            };

            // Explicit mentions take precedence, and the configured defaults are used only when
            // none are given, even if none of the explicit ones resolve to an identity.
            if (mentions != null && mentions.Any())
                await FormatMentionsAsync(mentions, message);
            else
                FormatDefaultMentions(message);

            // Mentions placed by template variables come first, so their ids precede the others.
            if (this.mentions.Any())
                message.mentions = this.mentions.Concat(message.mentions ?? Enumerable.Empty<ChatMessageMention>()).ToArray();

            // A null body becomes empty here, so the check below skips it.
            body = PrepareHtmlBody(body);

            // When a mention line was already written, the body follows it after a line break;
            // otherwise the body alone becomes the content.
            if (!string.IsNullOrEmpty(body))
                message.body.content = string.IsNullOrEmpty(message.body.content) ? body : string.Join("<br>", new string[] { message.body.content, body });

            FormatAttachments(attachments, message);

            return message;
        }

        private async Task FormatMentionsAsync(IEnumerable<mention> mentions, ChatMessage message)
        {
            if (mentions != null && mentions.Any())
            {
                List<ChatMessageMention> chatMessageMentions = new List<ChatMessageMention>();

                foreach (var m in mentions)
                {
                    // An entry whose identity cannot be resolved is skipped. Ids follow the
                    // template mentions and count the accepted mentions, so they stay contiguous
                    // even when some entries drop out.
                    var identitySet = await this.teamsIdentities.GetIdentitySetAsync(m.identityType, m.name, m.objectPath);
                    if (identitySet != null)
                    {
                        // The text is the entry's own text or else the first display name found
                        // among conversation, user, application and device, HTML-encoded. For
                        // example, with two template mentions and three entries where the second
                        // does not resolve, the accepted entries get ids 2 and 3.
                        var messageMention = new ChatMessageMention
                        {
                            id = this.mentions.Count + chatMessageMentions.Count,
                            mentionText = System.Web.HttpUtility.HtmlEncode(m.text ?? identitySet.conversation?.displayName ?? identitySet.user?.displayName ?? identitySet.application?.displayName ?? identitySet.device?.displayName ?? ""),
                            mentioned = identitySet
                        };

                        chatMessageMentions.Add(messageMention);
                    }
                }

                // Replaces any mentions already on the message; the caller merges the template
                // mentions in afterwards.
                message.mentions = chatMessageMentions.ToArray();

                FormatMentionBody(message);
            }
        }
        
        /// <summary>
        /// Default mentions are identity sets taken straight from configuration with no lookup,
        /// numbered after the template mentions.
        /// </summary>
        private void FormatDefaultMentions(ChatMessage message)
        {
            if (config.DefaultMentions == null || !config.DefaultMentions.Any())
                return;

            List<ChatMessageMention> mentions = new List<ChatMessageMention>();
            foreach (var m in config.DefaultMentions)
            {
                var mention = new ChatMessageMention
                {
                    id = this.mentions.Count + mentions.Count,
                    mentionText = System.Web.HttpUtility.HtmlEncode(m.conversation?.displayName ?? m.user?.displayName ?? m.application?.displayName ?? m.device?.displayName ?? ""),
                    mentioned = m
                };
                mentions.Add(mention);
            }

            message.mentions = mentions.ToArray();

            FormatMentionBody(message);
        }

        /// <summary>
        /// Appends one line naming every mention currently on the message, with tags joined by
        /// spaces and placed in the localized Alerting_MentionText format; each tag's id matches
        /// its mention's id so Teams can link them. Template mentions are not yet on the message at
        /// this point, so this line does not list them.
        /// </summary>
        private void FormatMentionBody(ChatMessage message)
        {
            if (message.mentions?.Any() == true)
            {
                var at = string.Join(" ", message.mentions.Select(m => $"<at id=\"{m.id}\">{m.mentionText}</at>"));
                message.body.content += string.Format(Messages.Alerting_MentionText, at);
            }
        }

        /// <summary>
        /// Only link attachments and embeds with a relative location produce output; other
        /// attachments are passed over.
        /// </summary>
        private void FormatAttachments(IEnumerable<attachment> attachments, ChatMessage message)
        {
            if (attachments == null || !attachments.Any())
                return;

            List<ChatMessageAttachment> chatMessageAttachments = new List<ChatMessageAttachment>();
            foreach (var attachment in attachments)
            {
                if (attachment.method == attachmentMethod.attachAsLink)
                {
                    // When the id is missing, a new GUID takes its place, so the inline attachment
                    // tag and the reference attachment still share one id.
                    var chatMessageAttachment = new ChatMessageAttachment
                    {
                        id = attachment.id ?? Guid.NewGuid().ToString(),
                        contentType = "reference",
                        contentUrl = attachment.contentLocation,
                        name = attachment.name
                    };

                    chatMessageAttachments.Add(chatMessageAttachment);

                    var appended = $"<attachment id=\"{chatMessageAttachment.id}\"></attachment>";

                    message.body.content += appended;

                    continue;
                }

                if (attachment.method == attachmentMethod.embedInBody)
                {
                    // A location is turned into a media reference through the portal URL formatter
                    // only when it is non-null and not a fully qualified path; for example,
                    // images/chart.png qualifies while an absolute drive path does not.
                    if (attachment.contentLocation != null &&
                        !Path.IsPathFullyQualified(attachment.contentLocation))
                    {
                        var img = "<div>" + this.urlFormatter.BuildMediaReference(attachment.contentLocation, attachment.name) + "</div>";

                        // The line break is added even when the content is still empty, so the
                        // body then starts with one.
                        message.body.content = string.Join("<br>", new string[] { message.body.content, img });
                    }
                    continue;
                }

                if (attachment.method == attachmentMethod.embedInBody)
                {
                    var inline = Encoding.Default.GetString(attachment.content);

                    message.body.content = string.Join("<br>", new string[] { message.body.content, inline });
                }
            }

            // This is set only when attachments were passed, and then holds only the link
            // attachments, which may be none.
            message.attachments = chatMessageAttachments.ToArray();
        }

        /// <summary>
        /// Builds a conversation identity from the configured team or channel, gives the mention
        /// the next id in the shared list, and returns the matching at tag for insertion into
        /// template text. For example, the first call gets id 0 and the second gets id 1.
        /// </summary>
        private string AllocateMention(ConversationIdentityType identityType)
        {
            var identity = new ConversationIdentity
            {
                conversationIdentityType = identityType
            };

            if (identityType == ConversationIdentityType.team)
            {
                identity.id = config.Team.GetId();
                identity.displayName = config.Team.GetDisplayName();
            }
            else if (identityType == ConversationIdentityType.channel)
            {
                identity.id = config.Channel.GetId();
                identity.displayName = config.Channel.GetDisplayName();
            }

            var chatMessageMention = new ChatMessageMention
            {
                id = mentions.Count,
                mentionText = identity.displayName,
                mentioned = new TeamsIdentitySet
                {
                    conversation = identity
                }
            };

            this.mentions.Add(chatMessageMention);

            return $"<at id=\"{chatMessageMention.id}\">{identity.displayName}</at>";
        }

        /// <summary>
        /// Converts only CRLF pairs into HTML breaks, leaving a lone newline as it is.
        /// </summary>
        private string PrepareHtmlBody(string body)
        {
            if (body == null)
                return string.Empty;

            if (!String.IsNullOrEmpty(body))
            {
                body = body.Replace("\r\n", "<br>");
            }

            return body;
        }
    }
}
