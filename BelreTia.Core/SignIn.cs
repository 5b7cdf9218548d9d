using System.Security.Cryptography;
using System.Text;

namespace BelreTia.Core;

/// <summary>The PKCE pair: a verifier, its S256 challenge, and the state nonce
/// the callback must echo back.</summary>
public sealed record Pkce(string Verifier, string Challenge, string Nonce)
{
    /// <summary>
    /// Base64url without padding, so 32 bytes (44 chars with one '=') become 43 chars.
    /// </summary>
    internal static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string ChallengeFor(string verifier) =>
        B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    public static Pkce Make()
    {
        // 32 bytes of entropy → a 43-char verifier, the RFC 7636 minimum.
        var v = B64Url(RandomNumberGenerator.GetBytes(32));
        // The 16-byte nonce encodes to 22 chars.
        return new Pkce(v, ChallengeFor(v), B64Url(RandomNumberGenerator.GetBytes(16)));
    }
}

/// <summary>The browser round-trip: the URL that starts sign-in, and the code
/// read back from belretia://auth/callback?code=…&amp;state=….</summary>
public static class SignIn
{
    public const string CallbackScheme = "belretia";

    /// <summary>The API the sign-in starts at.</summary>
    public static string ApiBase { get; set; } = "https://api.rennevel.example";

    public enum Provider { Google, GitHub }

    public static string StartUrl(Provider p, Pkce pkce) =>
        $"{ApiBase}/api/auth/mobile/{(p == Provider.Google ? "google" : "github")}" +
        $"?app=vpn&state={Uri.EscapeDataString(pkce.Nonce)}" +
        $"&code_challenge={Uri.EscapeDataString(pkce.Challenge)}";

    /// <summary>The code the callback carries, or null. State is checked here, not at
    /// the call site, so no caller can forget it.</summary>
    public static string? Code(string url, Pkce pkce)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        if (u.Scheme != CallbackScheme || u.Host != "auth" || u.AbsolutePath != "/callback")
            return null;
        var q = new Dictionary<string, string>();
        foreach (var kv in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = kv.IndexOf('=');
            // '+' becomes a space before unescaping, as in form-encoded queries. Pairs without '='
            // are dropped, and a repeated key keeps its last value.
            if (i >= 0) q[Uri.UnescapeDataString(kv[..i].Replace('+', ' '))] =
                Uri.UnescapeDataString(kv[(i + 1)..].Replace('+', ' '));
        }
        // A code is returned only when the echoed state equals this sign-in's nonce; a missing
        // state, a wrong state or an empty code gives null.
        return q.TryGetValue("state", out var s) && s == pkce.Nonce &&
               q.TryGetValue("code", out var c) && c.Length > 0 ? c : null;
    }
}
