/*
 * Derives and checks PBKDF2-HMACSHA256 password hashes using a salt held by the instance. Either
 * GenerateSalt (16 random bytes, returned as Base64) or SetSalt (Base64 read from storage) must
 * run before CreateHash or ValidatePassword. Both use the salt that was set last. ValidatePassword
 * hashes the given password again and compares the Base64 strings.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;

namespace Cyverex.ServiceManager.Agents;
internal sealed class PasswordService
{
    private byte[] _salt;
    public string GenerateSalt()
    {
        _salt = new byte[128 / 8];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(_salt);

        return Convert.ToBase64String(_salt);
    }

    public void SetSalt(string salt)
    {
        _salt = Convert.FromBase64String(salt);
    }

    public string CreateHash(string password)
    {
        // Derive a 256-bit subkey (use HMACSHA256 with 10,000 iterations)
        var hash = Convert.ToBase64String(KeyDerivation.Pbkdf2(
            password: password!,
            salt: _salt,
            prf: KeyDerivationPrf.HMACSHA256,
            iterationCount: 10000,
            numBytesRequested: 256 / 8));

        return hash;
    }

    public bool ValidatePassword(string password, string hash)
    {
        return hash == CreateHash(password);
    }
}
