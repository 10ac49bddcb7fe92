/*
 * LicenseFile and LicenseClient are exercised on a LicenseStore that hands out fresh EANs and
 * valid licence objects and names the licence directory. Files are written with Write and read
 * back by EAN with LicenseFile.Read. The client's server can never be reached, so every online
 * call fails and only the local rules decide the result.
 */
using System.Security.Cryptography;
using LicensingClient;

namespace CanKingService.Tests.Licensing;

/// <summary>
/// The licence client's own rules: the encrypted local files, their validity, and what the client does
/// when the licence server refuses. The server address is a closed port on this machine.
/// </summary>
[Collection(LicenseStoreCollection.Name)]
public sealed class LicenseFileTests : IDisposable
{
    private const string RefusingServer = "https://localhost:1/";
    /// <summary>
    /// A new store per test, disposed after it.
    /// </summary>
    private readonly LicenseStore _store = new();

    public void Dispose() => _store.Dispose();

    [Fact]
    public void A_written_licence_reads_back_and_a_tampered_one_is_refused()
    {
        var ean = _store.NewEan();
        var file = LicenseStore.ValidLicense(ean);
        Assert.True(file.Write());

        var read = LicenseFile.Read(ean);
        Assert.NotNull(read);
        Assert.Equal(file.LicenseKey, read.LicenseKey);
        Assert.Equal(file.ExpirationDate, read.ExpirationDate);
        Assert.True(read.IsValid);
        Assert.Contains(LicenseClient.GetAllLicenseFiles(), f => f.ProductEan == ean);

        var path = Path.Combine(LicenseStore.Directory, ean);
        var bytes = File.ReadAllBytes(path);
        // Flipping bits in the last byte corrupts the encrypted file. Reading must then throw, and
        // the listing must leave the file out.
        bytes[^1] ^= 0x55;
        File.WriteAllBytes(path, bytes);

        Assert.ThrowsAny<CryptographicException>(() => LicenseFile.Read(ean));
        Assert.DoesNotContain(LicenseClient.GetAllLicenseFiles(), f => f.ProductEan == ean);
    }

    [Fact]
    public void IsValid_refuses_inactive_expired_future_and_incomplete_licences()
    {
        // Dates only, so day offsets compare exactly.
        var today = DateTime.UtcNow.Date;
        Assert.True(LicenseStore.ValidLicense("1").IsValid);

        var inactive = LicenseStore.ValidLicense("1");
        inactive.Active = false;
        var expired = LicenseStore.ValidLicense("1");
        expired.ExpirationDate = today.AddDays(-1);
        var future = LicenseStore.ValidLicense("1");
        future.ActivationDate = today.AddDays(1);
        var noInstance = LicenseStore.ValidLicense("1");
        // An empty string counts as a missing value.
        noInstance.InstanceId = string.Empty;
        var noKey = LicenseStore.ValidLicense("1");
        noKey.LicenseKey = string.Empty;

        // Each object breaks exactly one rule of an otherwise valid licence.
        Assert.All(new[] { inactive, expired, future, noInstance, noKey }, f => Assert.False(f.IsValid));
    }

    [Fact]
    public async Task Activation_against_a_refusing_server_gives_null_and_writes_no_file()
    {
        var ean = _store.NewEan();
        var errors = new List<string>();

        // Errors are collected through the callback.
        var result = await new LicenseClient(RefusingServer).ActivateAsync("KEY-1234", ean, "1.0", errors.Add);

        Assert.Null(result);
        Assert.NotEmpty(errors);
        Assert.False(File.Exists(Path.Combine(LicenseStore.Directory, ean)));
    }

    [Fact]
    public async Task Status_check_without_an_answer_keeps_the_local_file_only_for_90_days()
    {
        var client = new LicenseClient(RefusingServer);
        var recent = _store.NewEan();
        var stale = _store.NewEan();
        var checkedRecently = LicenseStore.ValidLicense(recent);
        // 89 days sits one day inside the limit, and 90 days is the first day past it.
        checkedRecently.LastStatusCheckDate = DateTime.UtcNow.Date.AddDays(-89);
        var checkedLongAgo = LicenseStore.ValidLicense(stale);
        checkedLongAgo.LastStatusCheckDate = DateTime.UtcNow.Date.AddDays(-90);
        Assert.True(checkedRecently.Write());
        Assert.True(checkedLongAgo.Write());

        Assert.NotNull(await client.StatusCheckAsync(recent, "1.0"));
        Assert.Null(await client.StatusCheckAsync(stale, "1.0"));
        // An EAN with no local file gives null as well.
        Assert.Null(await client.StatusCheckAsync(_store.NewEan(), "1.0"));
    }

    [Fact]
    public async Task Deactivation_refused_by_the_server_keeps_the_local_file()
    {
        var ean = _store.NewEan();
        Assert.True(LicenseStore.ValidLicense(ean).Write());

        // The call fails without an answer, and the local file is left in place.
        Assert.False(await new LicenseClient(RefusingServer).DeactivateAsync(ean));

        Assert.NotNull(LicenseFile.Read(ean));
    }
}
