using System.Globalization;
using Kvaser.CanKing.ServiceExtensionsHost;
using LicensingClient;

namespace Kvaser.CanKing.Protos.App;

/// <summary>The answer to an extension's entitlement request.</summary>
/// <param name="Granted">Whether the extension may run.</param>
/// <param name="Reason">Why it was denied; empty when granted.</param>
/// <param name="Expires">When a grant runs out (UTC, round-trip format); empty when denied.</param>
public sealed record EntitlementDecision(bool Granted, string Reason, string Expires);

public static partial class AppService
{
    /// <summary>How long a grant lasts before the extension must ask again.</summary>
    public static readonly TimeSpan EntitlementLifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Decides, failing closed, whether an extension of <paramref name="tier"/> may run. Free is
    /// granted; Verified needs a verified bundle; Licensed also needs a valid licence for the
    /// extension's EAN and version. A grant ends no later than the licence.
    /// </summary>
    public static EntitlementDecision EvaluateEntitlement(string tier, ExtensionInformation? info, LicenseFile? licenseFile, DateTime now)
    {
        if (info is null)
        {
            return Deny("The extension is not installed.");
        }
        if (!string.Equals(tier, info.DistributionTier, StringComparison.Ordinal))
        {
            return Deny($"The tier '{tier}' is not the installed extension's tier '{info.DistributionTier}'.");
        }

        DateTime expires = now.ToUniversalTime() + EntitlementLifetime;
        switch (tier)
        {
            case "Free":
                break;
            case "Verified" or "Licensed" when info.IsVerified != true:
                return Deny("The extension's signature is not verified.");
            case "Verified":
                break;
            case "Licensed":
                if (licenseFile is null || !licenseFile.IsValid
                    || licenseFile.ProductEan != info.Ean || licenseFile.ProductVersion != info.Version
                    || licenseFile.ActivationDate > now.Date || licenseFile.ExpirationDate < now.Date)
                {
                    return Deny($"No valid licence for '{info.Ean}' version '{info.Version}'.");
                }
                DateTime licenceEnd = licenseFile.ExpirationDate.Date == DateTime.MaxValue.Date
                    ? DateTime.MaxValue
                    : DateTime.SpecifyKind(licenseFile.ExpirationDate.Date.AddDays(1), DateTimeKind.Utc);
                if (licenceEnd < expires)
                {
                    expires = licenceEnd;
                }
                break;
            default:
                return Deny($"Unknown distribution tier '{tier}'.");
        }
        return new EntitlementDecision(true, string.Empty, DateTime.SpecifyKind(expires, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture));
    }

    private static EntitlementDecision Deny(string reason) => new(false, reason, string.Empty);
}
