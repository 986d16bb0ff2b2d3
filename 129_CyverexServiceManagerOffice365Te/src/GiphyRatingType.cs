using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

/// <summary>
/// Giphy content ratings for TeamFunSettings.giphyContentRating; Moderate is the default value.
/// </summary>
public enum GiphyRatingType
{
    Moderate,
    Strict,
    UnknownFutureValue
}
