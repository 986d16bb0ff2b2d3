/*
 * Base64url helpers used by XmlDataFormat to make protected bytes usable in URLs.
 */
using Cyverex.Graph.Common;

namespace Cyverex.Api.Core.Contracts
{
    internal static class Utils
    {
        internal static string ToBase64Url(byte[] data)
        {
            ExceptionHelper.CheckArgumentNotNull(data, "data");

            return System.Convert.ToBase64String(data)
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static byte[] FromBase64Url(string text)
        {
            ExceptionHelper.CheckArgumentNotNull(text, "text");

            // Stripped padding is restored from the length: 6 chars (6 % 4 == 2) get "==", 7 chars
            // get "=", and multiples of 4 get none; a remainder of 1 is left for FromBase64String
            // to reject.
            switch (text.Length % 4)
            {
                case 2:
                    text = text.Replace('_', '/').Replace('-', '+') + "==";
                    break;
                case 3:
                    text = text.Replace('_', '/').Replace('-', '+') + "=";
                    break;
                default:
                    text = text.Replace('_', '/').Replace('-', '+');
                    break;
            }
            return System.Convert.FromBase64String(text);
        }
    }
}
