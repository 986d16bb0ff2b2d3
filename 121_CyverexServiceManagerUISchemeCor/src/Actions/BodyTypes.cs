namespace Cyverex.ServiceManager.UIScheme.Core.Actions;

/// <summary>
/// Допустимые типы контента для POST/PATCH запроса
/// </summary>
public sealed class BodyTypes
{
  /// <summary>
  /// x-www-form-urlencoded
  /// </summary>
  public const string FormUrlencoded = "application/x-www-form-urlencoded";

  /// <summary>
  /// json
  /// </summary>
  public const string Json = "application/json";
}
