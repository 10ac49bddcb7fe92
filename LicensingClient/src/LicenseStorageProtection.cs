/*
 * Locates the shared license directory and derives AES keys from a random password file kept
 * there. The password is created once by GetOrCreateStorageKey and reused afterwards. Both key
 * methods run it through PBKDF2-SHA256 with the caller's salt, so each salt gives its own 32-byte
 * key from the same password.
 */
using System.IO;
using System;
using System.Security.Cryptography;

namespace LicensingClient;

internal static class LicenseStorageProtection
{
    private const int PasswordSize = 32;
    private const int Iterations = 273637;
    private const string PasswordFileName = "password.bin";

    internal static string DirectoryPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Kvaser", "CanKing", "licenses");

    public static void EnsureStorageDirectoryExists()
    {
        if (!Directory.Exists(DirectoryPath))
        {
            Directory.CreateDirectory(DirectoryPath);
        }
    }

    public static byte[] GetOrCreateStorageKey(byte[] salt)
    {
        EnsureStorageDirectoryExists();
        var password = TryReadStorageKey(salt);
        if (password is not null)
        {
            return password;
        }

        var passwordBytes = RandomNumberGenerator.GetBytes(PasswordSize);
        // Reached only when no password file exists; losing this file later makes every previously
        // written license undecryptable.
        File.WriteAllBytes(Path.Combine(DirectoryPath, PasswordFileName), passwordBytes);

        var key = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, Iterations, HashAlgorithmName.SHA256, PasswordSize);
        CryptographicOperations.ZeroMemory(passwordBytes);
        return key;
    }

    public static byte[]? TryReadStorageKey(byte[] salt)
    {
        EnsureStorageDirectoryExists();

        var passwordPath = Path.Combine(DirectoryPath, PasswordFileName);
        if (!File.Exists(passwordPath))
        {
            return null;
        }

        var passwordBytes = File.ReadAllBytes(passwordPath);
        // A password file of any length other than 32 bytes throws rather than returning null, so
        // a corrupt file stops both reading and writing instead of being replaced.
        if (passwordBytes is null || passwordBytes.Length != PasswordSize)
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            throw new CryptographicException("Invalid license storage password length.");
        }

        var key = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, Iterations, HashAlgorithmName.SHA256, PasswordSize);
        CryptographicOperations.ZeroMemory(passwordBytes);
        return key;
    }
}
