namespace ObnoTra.Services.Remote;

/// <summary>
/// One OAuth 2.0 provider as CloudOAuth and CloudTokenStore use it: its endpoints, the
/// application's client id (and secret, where the provider needs one), the scope, whether PKCE
/// is used, and any extra parameters of the authorize request.
/// </summary>
public sealed record OAuthProvider(
    string Name,
    string AuthorizeUrl,
    string TokenUrl,
    string ClientId,
    string? ClientSecret,
    string Scope,
    bool Pkce,
    Dictionary<string, string>? ExtraAuthorizeParams);
