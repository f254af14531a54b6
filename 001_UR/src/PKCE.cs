using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// PKCE material for OAuth authorization code flow with a public client.
/// No client secret; the verifier proves ownership of the authorization.
/// </summary>
public static class PKCE
{
    public static string GenerateVerifier()
    {
        // 32 random bytes encode to 43 base64url characters, inside the 43–128 length PKCE allows
        // for a verifier.
        return Base64Url(RandomBytes(32));
    }

    public static string GenerateChallenge(string verifier)
    {
        using (var sha = SHA256.Create())
            return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
    }

    public static string GenerateState()
    {
        return Base64Url(RandomBytes(24));
    }

    static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        return bytes;
    }

    static string Base64Url(byte[] bytes)
    {
        // Base64url without padding: "=" dropped, "+" becomes "-", "/" becomes "_".
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
