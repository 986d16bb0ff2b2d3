/*
 * Holds a team's Giphy, sticker and meme options for Team.funSettings, and each option is
 * nullable, so it can be left without a value.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

/// <summary>
/// https://learn.microsoft.com/en-us/graph/api/resources/teamfunsettings
/// </summary>
public class TeamFunSettings : GraphObject
{
    public bool? allowGiphy
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
    /// <summary>
    /// Takes a GiphyRatingType and, being nullable, may hold no rating at all.
    /// </summary>
    public GiphyRatingType? giphyContentRating
    {
        get => GetMember<GiphyRatingType?>();
        set => SetMember(value);
    }
    public bool? allowStickersAndMemes
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
    public bool? allowCustomMemes
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
}
