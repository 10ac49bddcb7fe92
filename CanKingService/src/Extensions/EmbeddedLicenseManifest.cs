namespace CanKingService.Extensions;

/// <summary>
/// The licence claims an extension payload carries (<c>ck-license.json</c> or the wasm
/// <c>ck-license</c> section), read as camelCase JSON. Claims left out are null.
/// </summary>
internal sealed record EmbeddedLicenseManifest(string? Ean, string? DistributionTier, string? Name, string? Version);
