/*
 * Describes the regional source API endpoints, chooses which of them are offered for selection,
 * and rebuilds an endpoint profile from a saved import receipt. Production profiles are fixed. The
 * local development profile is offered only when the caller asks for it, and its address can be
 * overridden from the environment.
 */
using GardeVo.QuareVik.App.ViewModels;
using System;
using System.Collections.Generic;


namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Records compare by value, so a profile rebuilt from a receipt with the same fields equals the
/// catalog entry. DisplayName joins region and environment, e.g. "NZ local development".
/// </summary>
public sealed record GardeVoSourceEndpointProfile(
    string Region,
    string SourceInstanceId,
    Uri ApiBaseUri,
    string Environment = "production")
{
    public string DisplayName => Region + " " + Environment;
    public override string ToString() => DisplayName;
}

public static class GardeVoSourceEndpointCatalog
{
    public const string EnableLocalEndpointsEnvironmentVariable = "GARDEVO_QUAREVIK_ENABLE_LOCAL_ENDPOINTS";
    /// <summary>
    /// True only for "1" or for "true" in any letter case; an unset variable or any other value
    /// gives false. The variable is read again on every access.
    /// </summary>
    public static bool LocalDevelopmentEnabled =>
        string.Equals(Environment.GetEnvironmentVariable(EnableLocalEndpointsEnvironmentVariable), "1", StringComparison.Ordinal)
        || string.Equals(Environment.GetEnvironmentVariable(EnableLocalEndpointsEnvironmentVariable), "true", StringComparison.OrdinalIgnoreCase);
    public static GardeVoSourceEndpointProfile UkProduction { get; } = new(
        "UK",
        "xb-v31-uk-production",
        new Uri("https://api.uk.evidence.example/"));
    public static GardeVoSourceEndpointProfile NzProduction { get; } = new(
        "NZ",
        "xb-nz-production",
        new Uri("https://api.nz.evidence.example/"));
    public static GardeVoSourceEndpointProfile AuProduction { get; } = new(
        "AU",
        "xb-v31-au-production",
        new Uri("https://api.au.evidence.example/"));
    /// <summary>
    /// Moves the local development profile to another address, such as a stand-in server on
    /// http://127.0.0.1:&lt;port&gt;/; read once, when the catalog is first used.
    /// </summary>
    public const string LocalEndpointUrlEnvironmentVariable = "GARDEVO_QUAREVIK_LOCAL_ENDPOINT_URL";
    /// <summary>
    /// A URL in the override variable that is not absolute makes the Uri constructor throw while
    /// the class initializes.
    /// </summary>
    public static GardeVoSourceEndpointProfile NzLocalDevelopment { get; } = new(
        "NZ",
        "xb-v3-accounts101-local",
        new Uri(Environment.GetEnvironmentVariable(LocalEndpointUrlEnvironmentVariable) ?? "https://api.a101.xb.v3.gardevo.localhost/"),
        "local development");
    public static IReadOnlyList<GardeVoSourceEndpointProfile> ProductionProfiles { get; } =
        [UkProduction, NzProduction, AuProduction];
    private static IReadOnlyList<GardeVoSourceEndpointProfile> ProfilesIncludingLocalNz { get; } =
        [UkProduction, NzProduction, AuProduction, NzLocalDevelopment];
    /// <summary>
    /// Returns the shared static lists, so repeated calls give the same instances, in the same
    /// order.
    /// </summary>
    public static IReadOnlyList<GardeVoSourceEndpointProfile> SelectableProfiles(bool includeLocalDevelopment)
        => includeLocalDevelopment ? ProfilesIncludingLocalNz : ProductionProfiles;

    /// <summary>
    /// Without a non-blank instance id and an absolute URL, the receipt falls back to UkProduction.
    /// </summary>
    public static GardeVoSourceEndpointProfile FromReceipt(GardeVoImportReceipt receipt)
    {
        if (!string.IsNullOrWhiteSpace(receipt.SourceInstanceId)
            && Uri.TryCreate(receipt.SourceApiBaseUrl, UriKind.Absolute, out var apiBaseUri))
        {
            // Maps a receipt that pairs the NZ production id with the legacy host onto the current
            // NZ production endpoint.
            if (receipt.SourceInstanceId == NzProduction.SourceInstanceId && apiBaseUri == new Uri("https://legacy-api.evidence.example/"))
            {
                return NzProduction;
            }

            // The environment is always "production", even for a receipt taken from a local
            // server.
            return new GardeVoSourceEndpointProfile(
                RegionFor(receipt.SourceInstanceId, apiBaseUri),
                receipt.SourceInstanceId,
                EnsureTrailingSlash(apiBaseUri),
                "production");
        }

        return UkProduction;
    }

    /// <summary>
    /// The first production profile in list order whose id or slash-normalized URI matches wins. An
    /// unknown id paired with an unknown URL gives "Pinned".
    /// </summary>
    private static string RegionFor(string sourceInstanceId, Uri apiBaseUri)
    {
        foreach (var profile in ProductionProfiles)
        {
            if (string.Equals(profile.SourceInstanceId, sourceInstanceId, StringComparison.Ordinal)
                || profile.ApiBaseUri == EnsureTrailingSlash(apiBaseUri))
            {
                return profile.Region;
            }
        }

        return "Pinned";
    }

    private static Uri EnsureTrailingSlash(Uri uri)
        => uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? uri : new Uri(uri.AbsoluteUri + "/");
}
