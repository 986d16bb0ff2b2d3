namespace AAWebUI
{
  /// <summary>
  /// The portal's texts (its global resource file is not in the sources; each text says what its name says).
  /// </summary>
  internal static class Strings
  {
    internal const string Commandcompletedsuccessfully = "Command completed successfully.";
    internal const string ConnectionError = "Could not connect to the administration service.";
    internal const string InputDataIncorrectFormat = "The input data is not in the correct format.";
    internal const string InvalidValueParam = "A parameter has an invalid value.";
    internal const string LoginWithExternalAccError = "Sign-in with the external account failed.";
    internal const string OktaExtensionDisabledError = "The Okta extension is disabled.";
    internal const string OktaSettingsError = "The Okta settings are missing or invalid.";
    internal const string SignedOutText = "You have been signed out.";
    internal const string TenantInfoError = "The tenant information could not be read.";
    internal const string Thereisaproblemwiththeadministrationservice = "There is a problem with the administration service.";
    internal const string netTcpError = "The administration service could not be reached over net.tcp.";
  }
}
