namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// The tokens of one GardeVo partner sign-in, with the user claims read at sign-in. A refresh
/// keeps the stored claims, because a refresh returns no user.
/// </summary>
public sealed record GardeVoPartnerTokenSet(
    string AccessToken,
    string RefreshToken,
    string? IdentityToken,
    DateTimeOffset AccessTokenExpiresUtc,
    string? Subject,
    string? DisplayName,
    string? EmailAddress);
