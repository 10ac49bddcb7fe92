/*
 * Records the size and last-write time of an extension folder's payload, metadata and signature
 * files, so that a verification result can be tied to the exact files it was computed from.
 * Because the stamps are records, comparing a stored stamp with a fresh capture shows whether any
 * of the three files has changed.
 */
using System;
using System.IO;
using System.Linq;

namespace CanKingService.Extensions
{
    internal sealed record ExtensionVerification(ExtensionFilesStamp Stamp, bool IsVerified, bool ManifestMatches, DateTime ExpiresAtUtc)
    {
    }

    internal readonly record struct ExtensionFilesStamp(
        FileStamp Payload,
        FileStamp Metadata,
        FileStamp Signature)
    {
        public static ExtensionFilesStamp Capture(string extensionFolder)
        {
            // A .wasm file is preferred and a .tgz file is the fallback; if neither exists, the
            // path stays null. A missing folder makes Directory.GetFiles throw.
            string? payloadPath =
            Directory.GetFiles(extensionFolder, "*.wasm").FirstOrDefault()
            ?? Directory.GetFiles(extensionFolder, "*.tgz").FirstOrDefault();

            string metadataPath = Path.Combine(extensionFolder, "ck-ext-info.json");
            string signaturePath = Path.Combine(extensionFolder, "bundle.p7s");
            // If the .p7s file is absent, the .sig path is used even when it does not exist
            // either; its stamp then records length -1.
            if (!File.Exists(signaturePath))
            {
                signaturePath = Path.Combine(extensionFolder, "bundle.sig");
            }

            return new ExtensionFilesStamp(
                FileStamp.Capture(payloadPath),
                FileStamp.Capture(metadataPath),
                FileStamp.Capture(signaturePath));
        }
    }

    internal readonly record struct FileStamp(
    string? Path,
    long Length,
    long LastWriteTimeUtcTicks)
    {
        public static FileStamp Capture(string? path)
        {
            // A length of -1 marks a missing file; a null path means no candidate was found at
            // all.
            if (path is null)
                return new FileStamp(null, -1, 0);

            var fi = new FileInfo(path);
            if (!fi.Exists)
                return new FileStamp(path, -1, 0);

            return new FileStamp(path, fi.Length, fi.LastWriteTimeUtc.Ticks);
        }
    }
}
