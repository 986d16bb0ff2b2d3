using System.Security.Cryptography;
using System.Text;

namespace Cyverex.RelayServer;

public class Authorizer
{
    private readonly ILogger _logger;
    private readonly RequestDelegate _nextMiddleware;
    private const string RelayAuthorizationHeader = "RelayAuthorization";
    private const string KeysFile = "keys";
    private string[] _keys = Array.Empty<string>();

    public Authorizer(RequestDelegate nextMiddleware, ILogger<Authorizer> logger)
    {
        _nextMiddleware = nextMiddleware;
        _logger = logger;
        LoadKeys();
    }

    public async Task Invoke(HttpContext context)
    {
        string authorization = context.Request.GetHeader(RelayAuthorizationHeader);
        if (string.IsNullOrEmpty(authorization))
        {
            _logger.LogWarning("Unauthorized request to '{path}' issued from {ip}", context.Request.Path, context.Connection?.RemoteIpAddress);
            context.Response.StatusCode = 401;
            return;
        }

        if (!VerifyAuthorization(authorization, context.Request))
        {
            _logger.LogWarning("Invalid authorization to '{path}' issued from {ip}", context.Request.Path, context.Connection?.RemoteIpAddress);
            context.Response.StatusCode = 403;
            return;
        }

        await _nextMiddleware(context);
    }

    private void LoadKeys()
    {
        _keys = File.Exists(KeysFile)
            ? File.ReadAllLines(KeysFile).Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToArray()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Format - {exp-date}.{init vector}.{sha-256}
    /// Example - 2023-06-01T12:36:58Z.67FEAB01DEF245368FD7A2C909AC894F.107987978EF601D7505CBCA2AB6A9EA603F717F7C5A6B1219E0E185132D5BE43
    /// </summary>
    private bool VerifyAuthorization(string authorization, HttpRequest request)
    {
        var tokenParts = authorization.Split('.');
        if (tokenParts.Length < 3)
        {
            _logger.LogWarning("Invalid authorization token");
            return false;
        }

        // Validate end date
        if (!DateTime.TryParse(tokenParts[0], out DateTime endDate))
        {
            _logger.LogWarning("Authorization token expire date is invalid");
            return false;
        }

        if (DateTime.UtcNow > endDate)
        {
            _logger.LogWarning("Authorization token expired on {endDate}", endDate);
            return false;
        }

        // Validate keys
        return _keys.Any(key => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(EncryptString(key, tokenParts[1], tokenParts[0])), Encoding.ASCII.GetBytes(tokenParts[2])));
    }

    private string EncryptString(string key, string initVector, string data)
    {
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Key = Convert.FromHexString(key);
        aes.IV = Convert.FromHexString(initVector);
        var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        using MemoryStream msEncrypt = new MemoryStream();
        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
        {
            swEncrypt.Write(data);
            swEncrypt.Write(initVector);
        }
        var value = Convert.ToHexString(msEncrypt.ToArray()).ToUpper();
        return value;
    }
}
