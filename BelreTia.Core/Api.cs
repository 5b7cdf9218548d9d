namespace BelreTia.Core;

/// <summary>Hands out the API client for one user.</summary>
public interface IApiFactory
{
    ApiClient For(string userSid);
}

/// <summary>Sends an API request and returns its response.</summary>
public interface IHttpTransport
{
    Task<HttpResponseData> SendAsync(HttpRequestData request, CancellationToken ct = default);
}

/// <summary>Creates a new key pair.</summary>
public interface IKeyGenerator
{
    (string PrivateKey, string PublicKey) Generate();
}

/// <summary>Loads and saves a user's session tokens.</summary>
public interface ITokenStore
{
    /// <summary>
    /// A null result means there is nothing stored, so callers must handle that case before using
    /// tokens.
    /// </summary>
    SessionTokens? Load();
    void Save(SessionTokens tokens);
}
