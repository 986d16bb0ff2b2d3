using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Guest
{
    //https://docs.microsoft.com/en-us/graph/api/resources/invitation?view=graph-rest-beta
    public class Invitation : GraphObject
    {
        //The unique ID for this invitation.
        public string? id { get { return GetMember<string?>(); } set { SetMember(value); } }

        //The display name of the user being invited.
        public string? invitedUserDisplayName { get { return GetMember<string?>(); } set { SetMember(value); } }

        //This can be set if the invitee's user type is known, for example 'Member' or 'Guest'.
        public string? invitedUserType { get { return GetMember<string?>(); } set { SetMember(value); } }

        //The email address of the user being invited.
        public string? invitedUserEmailAddress { get { return GetMember<string?>(); } set { SetMember(value); } }

        //Used to configure the CC recipients and an optional custom greeting and body in the email(s) that will be sent to the invited user.
        public GraphObject? invitedUserMessageInfo { get { return GetMember<GraphObject?>(); } set { SetMember(value); } }

        //A Boolean value that determines whether invite email will be sent to the invited user.
        public bool? sendInvitationMessage { get { return GetMember<bool?>(); } set { SetMember(value); } }

        //The URL to which to redirect the invited user. Redirection occurs after the user completes redemption that includes the invited user's email address. If the user is prompted to be authenticated, the user is redirected after they are authenticated.
        public string? inviteRedirectUrl { get { return GetMember<string?>(); } set { SetMember(value); } }

        //The URL a user can visit to manually redeem the invitation.
        public string? inviteRedeemUrl { get { return GetMember<string?>(); } set { SetMember(value); } }

        //The status of the invitation.
        public string? status { get { return GetMember<string?>(); } set { SetMember(value); } }

        //Information about the user that accepted the invitation.
        public GraphObject? invitedUser { get { return GetMember<GraphObject?>(); } set { SetMember(value); } }

    }
}
