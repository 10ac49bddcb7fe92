/*
 * Represents one product license and persists it as an encrypted JSON file named after the product
 * EAN in the shared license directory. Read and Write pass the name through GetSafeLicensePath,
 * which confines it to that directory, and pass the bytes through LicenseEncryption. ReadAll
 * applies Read to every file in the directory. I/O and parse errors become null or false, but Read
 * rethrows decryption failures, which ReadAll then skips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LicensingClient;

public sealed class LicenseFile
{
    #region Public Properties

    [JsonIgnore]
    public bool IsValid
    {
        get
        {
            // Every required text field must be non-empty and the dates must bracket today in UTC:
            // a license expiring today is still valid, while a last check dated in the future
            // invalidates it. ProductVersion is not checked.
            return Active &&
                LicenseKey != string.Empty &&
                ProductEan != string.Empty &&
                ProductName != string.Empty &&
                InstanceId != string.Empty &&
                InstanceName != string.Empty &&
                ActivationDate <= DateTime.UtcNow.Date &&
                ExpirationDate >= DateTime.UtcNow.Date &&
                LastStatusCheckDate <= DateTime.UtcNow.Date;
        }
    }

    public bool Active { get; set; }
    public DateTime ActivationDate { get; set; }
    public DateTime ExpirationDate { get; set; }
    public DateTime LastStatusCheckDate { get; set; }

    public string LicenseKey { get; set; } = string.Empty;
    public string ProductEan { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ProductVersion { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string InstanceName { get; set; } = string.Empty;

    #endregion

    #region Public Methods

    public static void Delete(string productEan)
    {
        try
        {
            var path = GetSafeLicensePath(productEan);
            if (path != null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignore
        }
    }

    public static  LicenseFile? Read(string productEan)
    {
        try
        {
            var path = GetSafeLicensePath(productEan);
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            LicenseStorageProtection.EnsureStorageDirectoryExists();
            var data = LicenseEncryption.Decrypt(File.ReadAllBytes(path));
            var licenseFile = JsonSerializer.Deserialize<LicenseFile>(data);
            return licenseFile;
        }
        catch (CryptographicException)
        {
            // Decryption failures are rethrown so callers can tell a file that cannot be
            // decrypted, or a lost storage key, from a missing file; every other failure becomes
            // null.
            throw;
        }
        catch
        {
            return null;
        }
    }

    public static IList<LicenseFile> ReadAll()
    {
        LicenseStorageProtection.EnsureStorageDirectoryExists();
        var licenseFiles = new List<LicenseFile>();
        if (!Directory.Exists(_directory))
        {
            return licenseFiles;
        }

        // Every file in the directory is tried, including the 32-byte password file, which is
        // shorter than any encrypted blob and so always fails to decrypt and is skipped below.
        foreach (var file in Directory.GetFiles(_directory))
        {
            try
            {
                var licenseFile = Read(Path.GetFileName(file));
                if (licenseFile != null)
                    licenseFiles.Add(licenseFile);
            }
            catch (CryptographicException)
            {
                // Ignore files that cannot be decrypted.
            }
            catch
            {
                // ignore
            }
        }

        return licenseFiles;
    }

    public bool Write()
    {
        if (string.IsNullOrWhiteSpace(ProductEan))
        {
            return false;
        }

        try
        {
            var path = GetSafeLicensePath(ProductEan);
            if (path == null)
            {
                return false;
            }
            LicenseStorageProtection.EnsureStorageDirectoryExists();
            var data = LicenseEncryption.Encrypt(JsonSerializer.Serialize(this));
            // The blob goes to a hidden temp file first so a failed write leaves the existing
            // license untouched; the old file is then deleted and the temp file renamed into
            // place.
            var tempPath = Path.Combine(_directory, "." + Path.GetRandomFileName() + ".tmp");
            File.WriteAllBytes(tempPath, data);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tempPath, path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    #endregion

    [JsonIgnore]
    static readonly string _directory = LicenseStorageProtection.DirectoryPath;

    /// <summary>
    /// Returns null unless the EAN is a plain file name that resolves inside the license directory.
    /// Names such as ".." or "." pass the character checks, but their full path is the parent or
    /// the directory itself, which lacks the trailing separator and fails the prefix test.
    /// </summary>
    private static string? GetSafeLicensePath(string productEan)
    {
        if (string.IsNullOrWhiteSpace(productEan))
        {
            return null;
        }

        if (productEan.Contains('/') ||
            productEan.Contains('\\') ||
            productEan.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        var path = Path.GetFullPath(Path.Combine(_directory, productEan));
        var directoryPath = _directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(directoryPath, StringComparison.Ordinal))
        {
            return null;
        }

        return path;
    }
}
