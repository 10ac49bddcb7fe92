/*
 * Tests AppService.EvaluateEntitlement, which takes a tier name, the extension's information, an
 * optional licence and a current time. It returns a decision with Granted, a Reason and an Expires
 * string in round-trip form. Licences come from LicenseStore.ValidLicense with their version and
 * expiry varied.
 */
using System.Globalization;
using CanKingService.Tests.Licensing;
using Kvaser.CanKing.Protos.App;
using Kvaser.CanKing.ServiceExtensionsHost;
using LicensingClient;

namespace CanKingService.Tests.Service;

/// <summary>The entitlement an extension gets to run, decided fail-closed.</summary>
public sealed class EntitlementTests
{
    private const string Ean = "7330130000000";
    private static readonly DateTime Now = DateTime.UtcNow;

    private static ExtensionInformation Info(string? tier, bool? verified) =>
        new("ext", "Ext", "", "1.0", "", "DataProcessor", "{}") { Ean = Ean, DistributionTier = tier, IsVerified = verified };

    /// <summary>
    /// daysLeft counts from Now.Date, so 0 sets the expiration to today's date.
    /// </summary>
    private static LicenseFile Licence(string ean = Ean, string version = "1.0", int daysLeft = 30)
    {
        var licence = LicenseStore.ValidLicense(ean);
        licence.ProductVersion = version;
        licence.ExpirationDate = Now.Date.AddDays(daysLeft);
        return licence;
    }

    private static DateTime Expires(EntitlementDecision decision) =>
        DateTime.Parse(decision.Expires, null, DateTimeStyles.RoundtripKind);

    [Fact]
    public void Denies_without_information_a_wrong_or_unknown_tier_an_unverified_bundle_or_a_missing_licence()
    {
        var inactive = Licence();
        inactive.Active = false;
        // One case per refusal: no information, a tier that differs from the extension's, an
        // unknown tier, a Verified bundle with unknown verification, an unverified Licensed
        // bundle, no licence, another EAN, another product version (2.0 against 1.0), and an
        // inactive licence.
        var denied = new[]
        {
            AppService.EvaluateEntitlement("Free", null, null, Now),
            AppService.EvaluateEntitlement("Free", Info("Licensed", true), Licence(), Now),
            AppService.EvaluateEntitlement("Gold", Info("Gold", true), Licence(), Now),
            AppService.EvaluateEntitlement("Verified", Info("Verified", null), null, Now),
            AppService.EvaluateEntitlement("Licensed", Info("Licensed", false), Licence(), Now),
            AppService.EvaluateEntitlement("Licensed", Info("Licensed", true), null, Now),
            AppService.EvaluateEntitlement("Licensed", Info("Licensed", true), Licence(ean: "7330130000001"), Now),
            AppService.EvaluateEntitlement("Licensed", Info("Licensed", true), Licence(version: "2.0"), Now),
            AppService.EvaluateEntitlement("Licensed", Info("Licensed", true), inactive, Now),
        };
        Assert.All(denied, d => Assert.False(d.Granted));
        Assert.All(denied, d => Assert.NotEmpty(d.Reason));
    }

    [Fact]
    public void Grants_free_verified_and_licensed_for_a_short_time_and_never_past_the_licence()
    {
        var free = AppService.EvaluateEntitlement("Free", Info("Free", null), null, Now);
        var verified = AppService.EvaluateEntitlement("Verified", Info("Verified", true), null, Now);
        var licensed = AppService.EvaluateEntitlement("Licensed", Info("Licensed", true), Licence(), Now);
        Assert.True(free.Granted && verified.Granted && licensed.Granted);
        // With 30 days left, the licence does not limit the grant, which runs EntitlementLifetime
        // from the given time.
        Assert.Equal(Now + AppService.EntitlementLifetime, Expires(licensed));

        // At 23:55 on the licence's last day, the grant is capped at the midnight ending that day,
        // Now.Date plus one, instead of running the full lifetime.
        var lateToday = Now.Date.AddMinutes(24 * 60 - 5);
        var lastDay = AppService.EvaluateEntitlement("Licensed", Info("Licensed", true), Licence(daysLeft: 0), lateToday);
        Assert.True(lastDay.Granted);
        Assert.Equal(Now.Date.AddDays(1), Expires(lastDay));
    }
}
