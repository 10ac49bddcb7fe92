/*
 * Encrypts license JSON with AES-GCM into a self-describing byte blob and decrypts it back. Each
 * Encrypt draws a fresh salt and nonce and derives the key from the stored password through
 * LicenseStorageProtection. It lays out header, salt, nonce, tag and ciphertext in that order, and
 * Decrypt slices the same offsets and derives the same key from the embedded salt. The header
 * bytes are also passed as associated data, so altering them fails authentication.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LicensingClient;

internal static class LicenseEncryption
{
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] CurrentFormatMagic = [0x43, 0x4B, 0x4C, 0x32]; // "CKL2"

    public static string Decrypt(byte[] cipherText)
    {
        if (IsCurrentFormat(cipherText))
        {
            var headerLength = CurrentFormatMagic.Length;
            var saltStart = headerLength;
            var nonceStart = saltStart + SaltSize;
            var tagStart = nonceStart + NonceSize;
            var cipherStart = tagStart + TagSize;

            // The header is 4 + 16 + 12 + 16 = 48 bytes, so cipherStart is 48 and at least one
            // encrypted byte must follow it.
            if (cipherText.Length <= cipherStart)
            {
                throw new CryptographicException("Invalid encrypted license payload.");
            }

            var salt = cipherText.AsSpan(saltStart, SaltSize).ToArray();
            var nonce = cipherText.AsSpan(nonceStart, NonceSize).ToArray();
            var tag = cipherText.AsSpan(tagStart, TagSize).ToArray();
            var encryptedBytes = cipherText.AsSpan(cipherStart).ToArray();
            var plainBytes = new byte[encryptedBytes.Length];

            // Without a password file there is no key; the read path never creates one, so the
            // data cannot be decrypted.
            var key = LicenseStorageProtection.TryReadStorageKey(salt) ?? throw new CryptographicException("Missing license storage key.");
            using var aesGcm = new AesGcm(key, TagSize);
            // A wrong key or any changed byte in salt, nonce, tag, ciphertext or header makes
            // AesGcm throw, which callers see as a CryptographicException.
            aesGcm.Decrypt(nonce, encryptedBytes, tag, plainBytes, CurrentFormatMagic);
            return Encoding.UTF8.GetString(plainBytes);
        }

        throw new CryptographicException("Unrecognized encrypted license format.");
    }

    public static byte[] Encrypt(string plainText)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var encryptedBytes = new byte[plainBytes.Length];
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var salt = RandomNumberGenerator.GetBytes(SaltSize);

        using (var aesGcm = new AesGcm(LicenseStorageProtection.GetOrCreateStorageKey(salt), TagSize))
        {
            aesGcm.Encrypt(nonce, plainBytes, encryptedBytes, tag, CurrentFormatMagic);
        }

        var cipherText = new byte[CurrentFormatMagic.Length + SaltSize + NonceSize + TagSize + encryptedBytes.Length];
        CurrentFormatMagic.CopyTo(cipherText, 0);
        salt.CopyTo(cipherText, CurrentFormatMagic.Length);
        nonce.CopyTo(cipherText, CurrentFormatMagic.Length + SaltSize);
        tag.CopyTo(cipherText, CurrentFormatMagic.Length + SaltSize + NonceSize);
        encryptedBytes.CopyTo(cipherText, CurrentFormatMagic.Length + SaltSize + NonceSize + TagSize);
        return cipherText;
    }

    private static bool IsCurrentFormat(byte[] cipherText)
    {
        return cipherText.Length > CurrentFormatMagic.Length &&
            cipherText.AsSpan(0, CurrentFormatMagic.Length).SequenceEqual(CurrentFormatMagic);
    }
}
