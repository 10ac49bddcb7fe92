using LicensingClient;

namespace CanKingService.Tests.Licensing;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LicenseStoreCollection
{
    public const string Name = "Licence store";
}

/// <summary>
/// Hands out product EANs for one test and removes afterwards every licence file of those EANs, and the
/// licence folder with its password file when the test created them.
/// </summary>
public sealed class LicenseStore : IDisposable
{
    public static readonly string Directory = Path.Combine(DataFolderCleanup.Root, "CanKing", "licenses");

    private readonly bool _existed = System.IO.Directory.Exists(DataFolderCleanup.Root);
    private readonly List<string> _eans = [];

    public string NewEan()
    {
        var ean = "test" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        _eans.Add(ean);
        return ean;
    }

    public static LicenseFile ValidLicense(string ean) => new()
    {
        Active = true,
        ActivationDate = DateTime.UtcNow.Date.AddDays(-1),
        ExpirationDate = DateTime.UtcNow.Date.AddDays(30),
        LastStatusCheckDate = DateTime.UtcNow.Date,
        LicenseKey = "KEY-1234",
        ProductEan = ean,
        ProductName = "Test product",
        ProductVersion = "1.0",
        InstanceId = "instance",
        InstanceName = "machine",
    };

    public void Dispose()
    {
        foreach (var ean in _eans)
        {
            LicenseFile.Delete(ean);
        }
        if (!_existed && System.IO.Directory.Exists(DataFolderCleanup.Root))
        {
            System.IO.Directory.Delete(DataFolderCleanup.Root, recursive: true);
        }
    }
}
