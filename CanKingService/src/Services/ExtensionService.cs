using CanKingService.DataFlows;
using CanKingService.Extensions;
using CanKingService.Misc;
using Kvaser.CanKing.ServiceExtensionsHost;
using LicensingClient;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CanKingService.Services
{
    public sealed class ExtensionService
    {
        private readonly ILogger<ExtensionService> _logger;
        /// <summary>
        /// Used only to look up localized log messages by key.
        /// </summary>
        private readonly StringsService _stringsService;
        private readonly string _extensionsFolder;
        private readonly string _extensionDataFolder;
        private readonly JsonSerializerOptions _serializerOptions;
        private readonly Lock _extensionFolderLock;
        /// <summary>
        /// Keyed case-insensitively by extension folder name. It is only touched under
        /// _extensionFolderLock.
        /// </summary>
        private readonly Dictionary<string, ExtensionVerification> _verificationCache;

        /// <summary>
        /// This file records the fingerprint of the last extracted GUI .tgz, so unchanged packages
        /// are not unpacked again.
        /// </summary>
        private const string ExtractedMarkerFileName = ".extracted";
        private const string SignatureTimestampTokenOid = "1.2.840.113549.1.9.16.2.14";
        private const string TimestampingEkuOid = "1.3.6.1.5.5.7.3.8";

        /// <summary>
        /// Manifests are read with camelCase names and without indentation settings, separate from
        /// the metadata options.
        /// </summary>
        private static readonly JsonSerializerOptions _manifestSerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public ExtensionService(ILogger<ExtensionService> logger, StringsService stringsService)
        {
            _logger = logger;
            _stringsService = stringsService;
            _extensionsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Kvaser", "CanKing", "extensions");
            _extensionDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Kvaser", "CanKing", "extension-data");
            _serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            _extensionFolderLock = new Lock();
            _verificationCache = new Dictionary<string, ExtensionVerification>(StringComparer.OrdinalIgnoreCase);
        }

        public event EventHandler? ExtensionInstalled;
        public event EventHandler? ExtensionUninstalled;

        /// <summary>
        /// <see cref="string"/> with the extension name (folder name) of installed extensions.
        /// </summary>
        public IEnumerable<string> GetInstalledExtensions()
        {
            using var folderScope = _extensionFolderLock.EnterScope();

            if (!Directory.Exists(_extensionsFolder))
                return [];

            var installedExtensions = new List<string>();

            // Only folders that contain ck-ext-info.json count as installed. A half-copied folder
            // without it stays invisible.
            installedExtensions.AddRange(Directory.GetDirectories(_extensionsFolder)
                .Where(p =>
                {
                    if (!Directory.Exists(p))
                        return false;

                    var infoFiles = Directory.GetFiles(p, "ck-ext-info.json");
                    return infoFiles.Length > 0;
                }
                )
                .Select(p => Path.GetFileName(p))
                );

            return installedExtensions;
        }

        /// <summary>
        /// Get extension information from installed extensions or from extension file.
        /// </summary>
        /// <param name="extractGuiExtension">If true, also extract the bundled GUI extension (<c>.tgz</c>) if present.</param>
        public ExtensionInformation? GetExtensionInformation(string extensionNameOrPath, bool userProvidedPath = false, bool verifySignature = false, bool extractGuiExtension = false)
        {
            try
            {
                // && binds tighter than ||. The installed-name branch runs when the argument is
                // not an existing file, checked as a service path or as a user path depending on
                // the flag.
                if (!userProvidedPath && !File.Exists(extensionNameOrPath) ||
                    (userProvidedPath && !FileSystemHelper.FileExists(extensionNameOrPath, _logger)))
                {
                    // The lock is re-entered by GetInstalledExtensions and ExtractGUIExtension on
                    // the same thread, which System.Threading.Lock allows.
                    using var folderScope = _extensionFolderLock.EnterScope();

                    var installedExtensions = GetInstalledExtensions();
                    // Only exact folder names listed as installed are accepted here. This keeps
                    // arbitrary names from reaching the path-building calls below.
                    if (installedExtensions.Contains(extensionNameOrPath) is false)
                    {
                        return null;
                    }

                    // Ensure the GUI extension (.tgz) is extracted before listing, if requested.
                    // ExtractGUIExtension checks for the .tgz existence internally and returns true when
                    // the file is not present, so calling it unconditionally is safe.
                    if (extractGuiExtension)
                    {
                        ExtractGUIExtension(extensionNameOrPath);
                    }

                    var extFolder = Path.Combine(_extensionsFolder, extensionNameOrPath);
                    var extInfo = Path.Combine(extFolder, "ck-ext-info.json");
                    if (!File.Exists(extInfo))
                    {
                        return null;
                    }

                    var json = File.ReadAllText(extInfo);
                    var extensionInformation = JsonSerializer.Deserialize<ExtensionInformation>(json, _serializerOptions);
                    if (extensionInformation is null)
                    {
                        _logger.LogError(AppLogEvents.Error, "Failed to deserialize extension information for installed extension {name}", extensionNameOrPath);
                        return null;
                    }

                    // Verify signature for installed extension bundle.
                    if (verifySignature)
                    {
                        // Fingerprint the extension's files so files replaced in place are
                        // re-verified instead of serving a cached result.
                        var stamp = ExtensionFilesStamp.Capture(extFolder);
                        var cache = _verificationCache;
                        // The result is recomputed when no entry exists, the files' fingerprint
                        // changed, or the entry expired. An entry is therefore reused for at most
                        // one ValidSignerChainLifetime.
                        if (!cache.TryGetValue(extensionNameOrPath, out var verification)
                            || verification.Stamp != stamp
                            || DateTime.UtcNow >= verification.ExpiresAtUtc)
                        {
                            var fileVerified = VerifyExtensionSignature(extFolder);
                            // The payload is chosen the same way as in VerifyExtensionSignature,
                            // .wasm before .tgz. With no payload the empty path yields no
                            // manifest, which passes the cross-check.
                            var payloadPath = Directory.GetFiles(extFolder, "*.wasm").FirstOrDefault()
                                              ?? Directory.GetFiles(extFolder, "*.tgz").FirstOrDefault()
                                              ?? string.Empty;
                            var manifestFromPayload = ReadEmbeddedManifest(payloadPath, _logger);
                            var matches = CrossCheckEmbeddedManifest(manifestFromPayload, extensionInformation, fileVerified, _logger);
                            // Both the signature result and the manifest check are cached
                            // together. A cached mismatch keeps failing until the files change or
                            // the entry expires.
                            verification = new ExtensionVerification(stamp, fileVerified, matches, DateTime.UtcNow + ValidSignerChainLifetime);
                            cache[extensionNameOrPath] = verification;
                        }

                        // IsVerified is set before the mismatch check, but a mismatch still
                        // returns null. Callers never see information that failed the cross-check.
                        extensionInformation.IsVerified = verification.IsVerified;

                        // Hard-fail on embedded manifest mismatch (applies to both cached and fresh results).
                        if (!verification.ManifestMatches)
                        {
                            _logger.LogError(AppLogEvents.Error,
                                "Embedded manifest mismatch for extension {name}", extensionNameOrPath);
                            return null;
                        }
                    }

                    return extensionInformation;
                }

                // Build information from the extension file itself.
                if (string.Equals(Path.GetExtension(extensionNameOrPath), ".wasm", StringComparison.OrdinalIgnoreCase))
                {
                    return GetExtensionInformationFromWasm(extensionNameOrPath, userProvidedPath);
                }
                else if (string.Equals(Path.GetExtension(extensionNameOrPath), ".tgz", StringComparison.OrdinalIgnoreCase))
                {
                    return GetExtensionInfoFromNodePackage(extensionNameOrPath, userProvidedPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while getting extension information {message}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Get extension informationen from installed extension with the EAN as extension folder name.
        /// </summary>
        public ExtensionInformation? GetExtensionInformationWithEan(string ean, string version)
        {
            // Every installed extension is read with signature verification. Ones failing the
            // manifest cross-check are skipped, and the first one matching both EAN and version
            // wins.
            var installedExtensions = GetInstalledExtensions();
            var extensionInformation = installedExtensions
                .Select(ext => GetExtensionInformation(ext, false, true))
                .FirstOrDefault(info => info != null && info.Ean == ean && info.Version == version);

            return extensionInformation;
        }

        private ExtensionInformation? GetExtensionInformationFromWasm(string extensionPath, bool userProvidedPath)
        {
            if (!string.Equals(Path.GetExtension(extensionPath), ".wasm", StringComparison.OrdinalIgnoreCase))
                return null;

            var extensionInfoPathToUse = Path.GetFullPath(extensionPath);
            var createdTempFile = false;

            try
            {
                if (userProvidedPath)
                {
                    if (!FileSystemHelper.FileExists(extensionInfoPathToUse, _logger))
                        return null;

                    // User files are copied to a service-owned temp file first, so the reader does
                    // not open a path the user can still change. The copy is removed in finally.
                    var systemExtensionInfoPath = Path.GetTempFileName();
                    FileSystemHelper.CopyFileUserToSystem(extensionInfoPathToUse, systemExtensionInfoPath);
                    extensionInfoPathToUse = systemExtensionInfoPath;
                    createdTempFile = true;
                }
                else if (!File.Exists(extensionInfoPathToUse))
                {
                    return null;
                }

                using var extension = new WasmExtension(extensionInfoPathToUse);
                return new ExtensionInformation(
                    extension.Name,
                    extension.DisplayName,
                    extension.Description,
                    extension.Version,
                    extension.Author,
                    extension.ExtensionType.ToString(),
                    extension.DefaultConfig
                    );
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while getting extension information from {path}", extensionPath);
                return null;
            }
            finally
            {
                if (createdTempFile && File.Exists(extensionInfoPathToUse))
                {
                    try
                    {
                        File.Delete(extensionInfoPathToUse);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete temporary file {path}", extensionInfoPathToUse);
                    }
                }
            }
        }

        private ExtensionInformation? GetExtensionInfoFromNodePackage(string extensionPath, bool userProvidedPath)
        {
            if (!string.Equals(Path.GetExtension(extensionPath), ".tgz", StringComparison.OrdinalIgnoreCase))
                return null;

            var extensionInfoPathToUse = Path.GetFullPath(extensionPath);
            var createdTempFile = false;

            try
            {
                if (userProvidedPath)
                {
                    if (!FileSystemHelper.FileExists(extensionInfoPathToUse, _logger))
                        return null;

                    var systemExtensionInfoPath = Path.GetTempFileName();
                    FileSystemHelper.CopyFileUserToSystem(extensionInfoPathToUse, systemExtensionInfoPath);
                    extensionInfoPathToUse = systemExtensionInfoPath;
                    createdTempFile = true;
                }
                else if (!File.Exists(extensionInfoPathToUse))
                {
                    return null;
                }

                using var fileStream = File.OpenRead(extensionInfoPathToUse);
                using var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress);
                using var tarReader = new TarReader(gzipStream);

                TarEntry? extensionInfoEntry;
                while ((extensionInfoEntry = tarReader.GetNextEntry()) is not null)
                {
                    if (extensionInfoEntry.Name == "package/package.json" && extensionInfoEntry.DataStream is not null)
                    {
                        using var streamReader = new StreamReader(extensionInfoEntry.DataStream);
                        var json = streamReader.ReadToEnd();
                        PackageJson? packageJson = JsonSerializer.Deserialize<PackageJson>(json);

                        if (packageJson is not null)
                        {
                            return new ExtensionInformation(
                                packageJson.name ?? string.Empty,
                                packageJson.canking?.workspaceViewName ?? packageJson.name ?? string.Empty,
                                packageJson.description ?? string.Empty,
                                packageJson.version ?? string.Empty,
                                packageJson.author ?? string.Empty,
                                packageJson.canking?.type
                                  ?? packageJson.canking?.types?.FirstOrDefault()
                                  ?? "WorkspaceView",
                                string.Empty
                                );
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                _logger.LogError(AppLogEvents.Error, "package.json with extension information not found in {path}", extensionPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while getting extension information from {path}", extensionPath);
            }
            finally
            {
                if (createdTempFile && File.Exists(extensionInfoPathToUse))
                {
                    try
                    {
                        File.Delete(extensionInfoPathToUse);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete temporary file {path}", extensionInfoPathToUse);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Install an extension file. Verifies signature automatically.
        /// </summary>
        /// <param name="extensionPath">file path to an extension</param>
        /// <param name="replaceExisting">allow replacing an existing extension with same name</param>
        public ExtensionInformation? InstallExtension(string extensionPath, bool replaceExisting)
        {
            using var folderScope = _extensionFolderLock.EnterScope();
            return InstallExtensionCore(extensionPath, replaceExisting);
        }

        private ExtensionInformation? InstallExtensionCore(string extensionPath, bool replaceExisting)
        {
            var extensionPathToInstall = Path.GetFullPath(extensionPath);
            var fileExtension = Path.GetExtension(extensionPathToInstall);

            string? generatedExtensionPath = null;
            if (string.Equals(fileExtension, ".wasm", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileExtension, ".tgz", StringComparison.OrdinalIgnoreCase))
            {
                if (!PackExtension(extensionPathToInstall))
                    return null;

                // PackExtension writes the .ckext next to the source file. That generated file is
                // always deleted in finally, whether the install succeeds or not.
                extensionPathToInstall = Path.Combine(Path.GetDirectoryName(extensionPathToInstall) ?? string.Empty,
                    $"{Path.GetFileNameWithoutExtension(extensionPathToInstall)}.ckext");
                generatedExtensionPath = extensionPathToInstall;
            }

            if (!string.Equals(Path.GetExtension(extensionPathToInstall), ".ckext", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(AppLogEvents.Error,
                    "Unsupported extension file type '{ext}' at path {path}. Only .ckext bundles are accepted.",
                    fileExtension, extensionPath);
                return null;
            }

            var bundleFileName = Path.GetFileName(extensionPathToInstall);

            var tempTarCreated = false;
            // This is only a placeholder until the real temp file exists. tempTarCreated guards
            // deletion, so the temp folder itself is never deleted.
            var tempExtTarPath = Path.GetTempPath();
            var tempExtractDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                if (!FileSystemHelper.FileExists(extensionPathToInstall, _logger))
                {
                    _logger.LogError(AppLogEvents.Error, "File not found at path {path}", extensionPathToInstall);
                    return null;
                }

                tempExtTarPath = Path.GetTempFileName();
                // The bundle is copied into service-owned temp storage before verification.
                // Verification and extraction then read the same bytes, which the user cannot swap
                // in between.
                FileSystemHelper.CopyFileUserToSystem(extensionPathToInstall, tempExtTarPath);
                extensionPathToInstall = tempExtTarPath;
                tempTarCreated = true;

                ExtensionInformation? extensionInformation = null;
                // Verification extracts into its own temporary folder. A bundle that throws while
                // being verified counts as unsigned rather than aborting the install.
                var verified = VerifyBundle(extensionPathToInstall);

                using (var fileStream = File.OpenRead(extensionPathToInstall))
                using (var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                using (var tarReader = new TarReader(gzipStream))
                {
                    ExtractTarEntries(tarReader, tempExtractDir, _logger);
                }

                var extensionInfoFile = Path.Combine(tempExtractDir, "ck-ext-info.json");
                var extensionPayloadFile = Directory.GetFiles(tempExtractDir, "*.wasm").FirstOrDefault()
                    ?? Directory.GetFiles(tempExtractDir, "*.tgz").FirstOrDefault()
                    ?? string.Empty;

                // A valid bundle needs both a payload and ck-ext-info.json at the top level of the
                // archive.
                if (string.IsNullOrEmpty(extensionPayloadFile) ||
                    !File.Exists(extensionPayloadFile) ||
                    !File.Exists(extensionInfoFile))
                {
                    _logger.LogError(AppLogEvents.Error, "Invalid extension package at path {path}", extensionPath);
                    return null;
                }

                // Read extension information
                var extInfoJson = File.ReadAllText(extensionInfoFile);
                extensionInformation = JsonSerializer.Deserialize<ExtensionInformation>(extInfoJson, _serializerOptions);
                if (extensionInformation is not null) extensionInformation.IsVerified = verified;
                if (extensionInformation is null)
                {
                    _logger.LogError(AppLogEvents.Error, "Failed to get extension information from {path}", extensionPath);
                    return null;
                }

                // The lock is already held by InstallExtension, so the existence check and the
                // replacement below cannot race another install or uninstall.
                var extensionAlreadyInstalled = GetInstalledExtensions().Contains(extensionInformation.Name);
                if (extensionAlreadyInstalled && !replaceExisting)
                {
                    _logger.LogError(AppLogEvents.Error,
                        "Extension with name {name} is already installed. Set replaceExisting to true to replace it.",
                        extensionInformation.Name);
                    return null;
                }

                // A bundle with a distribution tier other than Free must carry a valid signature;
                // only Free extensions may be installed unsigned.
                if (!string.IsNullOrEmpty(extensionInformation.DistributionTier)
                    && !extensionInformation.DistributionTier.Equals("Free", StringComparison.OrdinalIgnoreCase)
                    && !verified)
                {
                    _logger.LogError("Verified/Licensed extensions must be signed");
                    return null;
                }

                // Read the embedded license manifest from the extracted payload and cross-check it
                // against the bundle metadata for any EAN/tier/name/version tamper.
                var manifest = ReadEmbeddedManifest(extensionPayloadFile, _logger);
                if (!CrossCheckEmbeddedManifest(manifest, extensionInformation, verified, _logger))
                    return null;

                if (verified)
                {
                    _logger.LogDebug("Extension '{Name}' passed signature verification", extensionInformation.Name);
                }
                else
                {
                    _logger.LogWarning(
                        "Extension '{Name}' (version {Version}, distribution tier {Tier}) is NOT signed and " +
                        "could not be verified. Install only extensions from sources you trust.",
                        extensionInformation.Name, extensionInformation.Version,
                        extensionInformation.DistributionTier ?? "Free");
                }

                if (extensionAlreadyInstalled && replaceExisting)
                {
                    // The old extension is removed only after every check has passed. A rejected
                    // bundle therefore leaves the existing install untouched.
                    if (!UninstallExtension(extensionInformation.Name))
                    {
                        _logger.LogError(AppLogEvents.Error, "Failed to uninstall existing extension {name}",
                            extensionInformation.Name);
                        return null;
                    }
                }

                // Copy to extension folder
                var extractPath = GetSafeExtensionFolder(extensionInformation.Name);
                ServiceDataFolders.PrepareExtensionFolder(extractPath, LogFolderWarning);

                // The original bundle is kept in the extension folder under its source file name,
                // next to the extracted files.
                File.Copy(extensionPathToInstall, Path.Combine(extractPath, bundleFileName), overwrite: true);

                foreach (var filePath in Directory.GetFiles(tempExtractDir, "*", SearchOption.AllDirectories))
                {
                    var entryRelative = Path.GetRelativePath(tempExtractDir, filePath);
                    var destPath = Path.Combine(extractPath, entryRelative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath) ?? string.Empty);
                    File.Copy(filePath, destPath, overwrite: true);
                }

                // Drop any cached verification result for this extension name so a freshly installed
                // (possibly replacing) bundle is immediately re-verified by GetExtensionInformation.
                _verificationCache.Remove(extensionInformation.Name);

                var extensionPayloadFileExtracted = Directory.GetFiles(extractPath, "*.tgz").FirstOrDefault() ?? string.Empty;
                if (File.Exists(extensionPayloadFileExtracted))
                {
                    // Force is used because the copied .tgz is new, and a marker left from an
                    // earlier install must not be trusted.
                    if (!ExtractGUIExtension(extensionInformation.Name, force: true))
                    {
                        _logger.LogError("Failed to extract GUI extension {name}", extensionInformation.Name);
                        // A failed GUI extraction removes the whole new folder. A replaced
                        // extension is already gone at this point, so nothing is left installed.
                        Directory.Delete(extractPath, true);
                        return null;
                    }
                }

                ExtensionInstalled?.Invoke(this, EventArgs.Empty);
                _logger.LogDebug("Extension '{Name}' installed (verified={Verified})",
                    extensionInformation.Name, verified);
                return extensionInformation;
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while installing extension {message}", ex.Message);
            }
            finally
            {
                if (generatedExtensionPath is not null && File.Exists(generatedExtensionPath))
                {
                    try
                    {
                        File.Delete(generatedExtensionPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete generated extension file {path}", generatedExtensionPath);
                    }
                }

                if (tempTarCreated && File.Exists(tempExtTarPath))
                {
                    try
                    {
                        File.Delete(tempExtTarPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete temporary file {path}", tempExtTarPath);
                    }
                }

                if (Directory.Exists(tempExtractDir))
                {
                    try
                    {
                        Directory.Delete(tempExtractDir, true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete temporary directory {path}", tempExtractDir);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// This wraps a bare payload and its generated metadata into an unsigned .ckext. The result
        /// always verifies as unsigned, so only Free-tier payloads can install this way.
        /// </summary>
        private bool PackExtension(string extensionPath)
        {
            if (!FileSystemHelper.FileExists(extensionPath, _logger))
                return false;

            var fullExtensionPath = Path.GetFullPath(extensionPath);
            var tempExtractDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var tempExtInfoPath = Path.Combine(tempExtractDir, "ck-ext-info.json");
            var tempExtensionPath = Path.Combine(tempExtractDir, Path.GetFileName(fullExtensionPath));
            var tempExtTarPath = Path.Combine(tempExtractDir, Path.GetFileNameWithoutExtension(fullExtensionPath) + ".ckext");

            try
            {
                // Create working directory
                Directory.CreateDirectory(tempExtractDir);

                // Copy extension to working directory
                FileSystemHelper.CopyFileUserToSystem(fullExtensionPath, tempExtensionPath);

                // Extract extension information
                var extInfo = GetExtensionInformation(tempExtensionPath);
                if (extInfo is null)
                {
                    _logger.LogError(AppLogEvents.Error,
                        "Failed to extract extension information from {path}. The file may be invalid or corrupted.",
                        extensionPath);
                    return false;
                }

                // Write ck-ext-info.json to working directory
                var jsonString = JsonSerializer.Serialize(extInfo, _serializerOptions);
                File.WriteAllText(tempExtInfoPath, jsonString, Encoding.UTF8);

                // Create .ckext (gzipped tar) archive
                using (var fileStream = new FileStream(tempExtTarPath, FileMode.Create))
                using (var gzipStream = new GZipStream(fileStream, CompressionMode.Compress))
                using (var tarWriter = new TarWriter(gzipStream))
                {
                    // The archive puts the payload and the metadata at the top level with bare
                    // file names, which is the layout InstallExtensionCore looks for.
                    tarWriter.WriteEntry(tempExtensionPath, Path.GetFileName(tempExtensionPath));
                    tarWriter.WriteEntry(tempExtInfoPath, Path.GetFileName(tempExtInfoPath));
                }

                // Copy .ckext back to original location
                FileSystemHelper.CopyFileSystemToUser(tempExtTarPath, Path.Combine(Path.GetDirectoryName(fullExtensionPath) ?? string.Empty,
                    Path.GetFileName(tempExtTarPath)), _logger);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while packing extension {message}", ex.Message);
            }
            finally
            {
                if (Directory.Exists(tempExtractDir))
                {
                    try
                    {
                        Directory.Delete(tempExtractDir, true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete temporary directory {path}", tempExtractDir);
                    }
                }
            }

            return false;
        }

        public bool UninstallExtension(string extensionName)
        {
            try
            {
                using (var folderScope = _extensionFolderLock.EnterScope())
                {
                    if (GetInstalledExtensions().Contains(extensionName) is false)
                    {
                        return false;
                    }

                    var extensionPath = GetSafeExtensionFolder(extensionName);
                    // The cache entry is dropped only after the delete succeeded. A failed delete
                    // throws before this line and leaves both the folder and the cache entry in
                    // place.
                    DeleteDirectoryWithRetry(extensionPath);

                    _verificationCache.Remove(extensionName);
                }

                // The event is raised outside the lock, so handlers may call back into this
                // service.
                ExtensionUninstalled?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while uninstalling extension {message}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Delete a directory, retrying briefly on transient I/O or access failures.
        /// <see cref="UnauthorizedAccessException"/> and <see cref="IOException"/> are transient:
        /// on Windows a file may be briefly locked while another process (e.g. an indexer or AV
        /// scanner) releases it, so an immediate retry generally succeeds.
        /// </summary>
        private void DeleteDirectoryWithRetry(string directory)
        {
            // Waits grow by 100 ms per attempt: 100, 200, 300 and 400 ms. The fifth failure is not
            // caught and propagates to the caller.
            const int maxAttempts = 5;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    Directory.Delete(directory, recursive: true);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < maxAttempts)
                {
                    _logger.LogDebug(
                        "Failed to delete {directory} (attempt {attempt}/{maxAttempts}): {message}",
                        directory, attempt, maxAttempts, ex.Message);
                    Thread.Sleep(100 * attempt);
                }
            }
        }

        public string GetExtensionDataFolder(string extensionName)
            => GetSafeExtensionSubFolder(_extensionDataFolder, extensionName);

        private void LogFolderWarning(string message) => _logger.LogWarning(AppLogEvents.Warning, "{Message}", message);

        public WasmExtension? CreateWasmExtension(string extensionName, ExtensionType extensionType, MeasurementManager measurementManager, IExtensionNode hostNode)
        {
            try
            {
                var extensionDir = GetSafeExtensionFolder(extensionName);
                // Folder permissions are prepared only for an existing folder, under the lock. A
                // missing extension then fails in GetExtensionInformation below.
                if (Directory.Exists(extensionDir))
                {
                    using (var folderScope = _extensionFolderLock.EnterScope())
                    {
                        ServiceDataFolders.PrepareExtensionFolder(extensionDir, LogFolderWarning);
                    }
                }

                var extInfo = GetExtensionInformation(extensionName, false, true);
                if (extInfo is null)
                {
                    _logger.LogError(AppLogEvents.Error, _stringsService["FailedGetExtensionInfo", extensionName]);
                    return null;
                }

                // A commercial (Verified / Licensed) extension must be signed. A Free extension may be sideloaded unsigned.
                // Only honour an embedded license manifest when the bundle signature verified; this is enforced
                // by GetExtensionInformation (sets IsVerified and hard-fails on manifest mismatch).
                if (string.Equals(extInfo.DistributionTier, "Verified", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(extInfo.DistributionTier, "Licensed", StringComparison.OrdinalIgnoreCase))
                {
                    if (extInfo.IsVerified != true)
                    {
                        _logger.LogError(AppLogEvents.Error, _stringsService["CommercialExtensionMustBeVerified", extensionName]);
                        return null;
                    }
                }

                // For licensed extensions, ensure valid license
                if (string.Equals(extInfo.DistributionTier, "Licensed", StringComparison.OrdinalIgnoreCase))
                {
                    var product = LicenseClient.GetAllLicenseFiles()
                        .FirstOrDefault(l => l.ProductEan == extInfo.Ean && l.ProductVersion == extInfo.Version);
                    if (product is null || !product.IsValid)
                    {
                        _logger.LogWarning(AppLogEvents.Warning, _stringsService["ExtensionRequiresActivation", extensionName]);
                        return null;
                    }
                }

                var extensionFileToUse = Path.Combine(extensionDir, extensionName + ".wasm");

                if (!File.Exists(extensionFileToUse))
                {
                    if (!Directory.Exists(extensionDir))
                        return null;
                    // Fallback: find any .wasm file in the extension directory whose
                    // name starts with the extension name (e.g. "ExampleWasmModule-3.2.0.wasm").
                    extensionFileToUse = Directory.GetFiles(extensionDir, extensionName + "-*.wasm").FirstOrDefault() ?? string.Empty;
                    if (string.IsNullOrEmpty(extensionFileToUse))
                        return null;
                }

                // Each extension gets its own data folder, resolved with the same name checks as
                // the install folder.
                var extensionDataDir = GetExtensionDataFolder(extensionName);
                ServiceDataFolders.PrepareExtensionFolder(extensionDataDir, LogFolderWarning);
                _logger.LogInformation("Extension '{name}' reads and writes files in {dataFolder}", extensionName, extensionDataDir);

                return new WasmExtension(extensionFileToUse, extensionType, measurementManager, hostNode, extensionDataDir);
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while loading extension {message}", ex.Message);
            }

            return null;
        }

        private bool ExtractGUIExtension(string extensionName, bool force = false)
        {
            var extractPath = GetSafeExtensionFolder(extensionName);
            var extensionPayloadFile = Directory.GetFiles(extractPath, "*.tgz").FirstOrDefault() ?? string.Empty;
            if (File.Exists(extensionPayloadFile))
            {
                var markerPath = Path.Combine(extractPath, ExtractedMarkerFileName);
                var fileInfo = new FileInfo(extensionPayloadFile);
                // The fingerprint combines name, size and modified time. Replacing the .tgz with
                // different bytes of the same size and timestamp would not trigger re-extraction;
                // force covers installs.
                var fingerprint = $"{fileInfo.Name}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}";

                // Extraction is skipped only when the marker matches the current payload. A
                // missing or stale marker re-extracts.
                if (!force && File.Exists(markerPath) && File.ReadAllText(markerPath) == fingerprint)
                {
                    return true;
                }

                // The marker is removed before extracting. A crash mid-extraction then leaves no
                // marker, and the next call retries.
                File.Delete(markerPath);

                using (var fileStream = File.OpenRead(extensionPayloadFile))
                using (var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                using (var tarReader = new TarReader(gzipStream))
                {
                    ExtractTarEntries(tarReader, extractPath, _logger);
                }

                var extractedPackageFolder = Path.Combine(extractPath, "package");
                if (!Directory.Exists(extractedPackageFolder))
                {
                    _logger.LogError("Expected extracted subfolder 'package' not found in {extFolder}", extractPath);
                    return false;
                }

                var fullExtractPath = Path.Combine(extractedPackageFolder, "dist");
                var destPath = Path.Combine(extractPath, "dist");

                if (Directory.Exists(fullExtractPath))
                {
                    foreach (var filePath in Directory.GetFiles(fullExtractPath, "*", SearchOption.AllDirectories))
                    {
                        var relativePath = Path.GetRelativePath(fullExtractPath, filePath);
                        var destFilePath = Path.Combine(destPath, relativePath);

                        Directory.CreateDirectory(Path.GetDirectoryName(destFilePath) ?? string.Empty);
                        // Files are moved with overwrite, so a re-extraction replaces older dist
                        // files. Files that exist only in the old dist are kept.
                        File.Move(filePath, destFilePath, overwrite: true);
                    }

                    DeleteDirectoryWithRetry(extractedPackageFolder);
                }

                // The marker is written last, only after the dist files have been moved. A bundle
                // without a dist folder still gets a marker.
                File.WriteAllText(markerPath, fingerprint);
            }

            return true;
        }

        /// <summary>
        /// Verifies a signed extension bundle (.tgz) prior to extraction.
        /// This extracts the bundle into a temporary location, locates the payload (.wasm/.tgz) and metadata,
        /// and validates the bundle's digital signature.
        /// </summary>
        /// <param name="tarPath">Path to the .tgz bundle file produced by the extension packaging workflow.</param>
        /// <returns>True if signature verification succeeds; false otherwise.</returns>
        /// <exception cref="FileNotFoundException">Thrown when <paramref name="tarPath"/> does not exist.</exception>
        private bool VerifyBundle(string tarPath)
        {
            if (!File.Exists(tarPath))
                throw new FileNotFoundException("Bundle not found", tarPath);

            var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                // Extract bundle to temp
                using (var fileStream = File.OpenRead(tarPath))
                using (var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                using (var tarReader = new TarReader(gzipStream))
                {
                    ExtractTarEntries(tarReader, tempDir, _logger);
                }

                var result = VerifyExtensionSignature(tempDir);
                if (result)
                {
                    _logger.LogDebug("Bundle signature verified successfully");
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while verifying bundle {message}", ex.Message);
            }
            finally
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }

            return false;
        }

        /// <summary>
        /// Cache lifetime for a signer certificate chain that built successfully against the system root store.
        /// While a chain is remembered, later bundles signed with that certificate skip the revocation checks.
        /// </summary>
        private static readonly TimeSpan ValidSignerChainLifetime = TimeSpan.FromHours(1);

        /// <summary>
        /// How long the certificate chain build may wait for certificate URL retrieval when revocation checking.
        /// </summary>
        private static readonly TimeSpan ChainUrlRetrievalTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Signer certificates whose chain built successfully, keyed by the certificate SHA-256 thumbprint.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ValidSignerChain> _validSignerChains = new();
        private readonly record struct ValidSignerChain(DateTime TrustedUntilUtc, DateTime ValidFrom, DateTime ValidTo);
        private readonly record struct ChainValidation(bool IsValid, X509ChainStatus[] Status, DateTime ValidFrom, DateTime ValidTo);

        /// <summary>
        /// When set (tests only), replaces the pinned Kvaser signing certificate SPKI pins.
        /// Production reads only <c>ExtensionSignerPins</c> compiled into the binary.
        /// </summary>
        internal static IReadOnlyCollection<string>? SignerSpkiPinsOverride { get; set; }

        /// <summary>
        /// When set (tests only), chain building uses only these roots instead of the system root store
        /// and the compiled-in <c>ExtensionTrustRoots</c>, with revocation checking disabled.
        /// </summary>
        internal static X509Certificate2Collection? CustomTrustRootsOverride { get; set; }

        /// <summary>
        /// When set (tests only), replaces the compiled-in <c>ExtensionLegacyBundles</c> table for the
        /// legacy bundle compensation.
        /// </summary>
        internal static IReadOnlyDictionary<string, string>? LegacyBundleHashesOverride { get; set; }

        /// <summary>
        /// Verifies the PKCS#7/CMS detached signature of a bundle against the extracted extension files.
        /// Computed over the payload (.wasm or .tgz) bytes followed by the ck-ext-info.json bytes,
        /// then validates the signer certificate chain and timestamp. The signer certificate must chain to
        /// a trusted root and be one of the pinned Kvaser signing certificates.
        /// </summary>
        /// <param name="extensionDir">Directory containing `bundle.p7s` (or legacy `bundle.sig`), the payload and the metadata.</param>
        /// <returns><c>true</c> if the signature is cryptographically valid and the signer is trusted; otherwise <c>false</c>.</returns>
        /// <exception cref="Exception">Thrown if the payload or the metadata is missing.</exception>
        private bool VerifyExtensionSignature(string extensionDir)
        {
            // A .wasm payload takes precedence over a .tgz one, and more than one payload of the
            // chosen kind counts as unsigned. This must agree with the payload choice in
            // InstallExtensionCore and GetExtensionInformation, or a different file would be
            // signed than the one cross-checked.
            var wasmFiles = Directory.GetFiles(extensionDir, "*.wasm");
            var payloadFiles = wasmFiles.Length > 0 ? wasmFiles : Directory.GetFiles(extensionDir, "*.tgz");
            if (payloadFiles.Length > 1)
            {
                _logger.LogWarning("Bundle contains more than one payload file; treating it as unsigned");
                return false;
            }
            string? wasmFile = payloadFiles.FirstOrDefault();
            if (wasmFile is null)
                throw new Exception("No payload (.wasm or .tgz) found in bundle.");

            string wasmPath = wasmFile;
            string metaPath = Path.Combine(Path.GetDirectoryName(wasmPath) ?? string.Empty, "ck-ext-info.json");

            if (!File.Exists(metaPath))
                throw new Exception("Bundle metadata (ck-ext-info.json) missing.");

            // bundle.p7s is preferred, and bundle.sig is only read when no .p7s exists. A missing
            // signature is an ordinary unsigned result, not an exception.
            var sigPath = Path.Combine(extensionDir, "bundle.p7s");
            if (!File.Exists(sigPath))
            {
                sigPath = Path.Combine(extensionDir, "bundle.sig");
                if (!File.Exists(sigPath))
                {
                    _logger.LogDebug("Bundle signature file (bundle.p7s) not found");
                    return false;
                }
            }

            var wasmBytes = File.ReadAllBytes(wasmPath);
            var metaBytes = File.ReadAllBytes(metaPath);

            // Payload bytes come first and metadata bytes second. The signer must hash in the same
            // order, and swapping them makes every existing signature fail.
            byte[] dataToVerify = [.. wasmBytes, .. metaBytes];

            return VerifyPkcs7Signature(dataToVerify, sigPath, _logger);
        }

        /// <summary>
        /// Computes the Base64 SHA-256 pin of a certificate's public key
        /// (<c>SHA256(DER(SubjectPublicKeyInfo))</c>), the representation used by
        /// <c>ExtensionSignerPins</c>.
        /// </summary>
        internal static string ComputeSpkiPin(X509Certificate2 certificate)
            => Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

        /// <summary>
        /// Verifies a PKCS#7/CMS detached signature over the given data.
        /// Validates the signer certificate, its chain against trusted roots, and the timestamp.
        /// The signer must be one of the pinned Kvaser signing certificates (SPKI pin) and chain to a trusted root.
        /// </summary>
        /// <param name="data">Data that was signed.</param>
        /// <param name="signaturePath">Path to the signature (DER octets or PEM with base64).</param>
        /// <param name="logger">Logger for diagnostic output.</param>
        /// <returns><c>true</c> if signature is valid; otherwise <c>false</c>.</returns>
        internal static bool VerifyPkcs7Signature(byte[] data, string signaturePath, ILogger logger)
        {
            try
            {
                var signatureData = LoadSignatureData(signaturePath);

                // Normalize the signature data to ensure it has ContentInfo structure
                signatureData = NormalizePkcs7Data(signatureData);

                var contentInfo = new ContentInfo(data);
                var signedCms = new SignedCms(contentInfo, detached: true);

                // Decode the signature
                signedCms.Decode(signatureData);

                // Verify the signature
                signedCms.CheckSignature(verifySignatureOnly: true);

                // Only the first signer is examined. Any further signer infos are not consulted.
                if (signedCms.SignerInfos.Count == 0)
                {
                    logger.LogWarning("Bundle signature has no signer information; rejecting");
                    return false;
                }

                // Get the signer certificate
                var signerInfo = signedCms.SignerInfos[0];
                var signerCert = signerInfo.Certificate;
                if (signerCert is null)
                {
                    logger.LogWarning("Bundle signature has no signer certificate; rejecting");
                    return false;
                }

                // Fail closed: accept only the pinned Kvaser signing certificates, matched by SPKI pin
                // (SHA256 of the subject public key). The chain must still build to a trusted root.
                var pins = SignerSpkiPinsOverride ?? ExtensionSignerPins.Pins;
                var signerPin = ComputeSpkiPin(signerCert);
                // The pin is checked before any chain building. A certificate that chains to a
                // trusted root but carries another public key is rejected without network access.
                if (!pins.Contains(signerPin))
                {
                    logger.LogError(
                        "Bundle signer is not a pinned Kvaser signing certificate (SPKI pin mismatch). Signed by: {Subject}, pin: {Pin}",
                        signerCert.Subject, signerPin);
                    return false;
                }

                var timestampValid = TryGetTrustedSignatureTimestamp(
                    signerInfo, signedCms.Certificates, logger, out var trustedTimestamp);

                // Validate the chain at the trusted timestamp when the signature is timestamped,
                // otherwise at the current time.
                var verificationTime = timestampValid ? trustedTimestamp.LocalDateTime : DateTime.Now;
                // A test override always forces a full chain build, so a remembered production
                // chain can never satisfy a test that uses custom roots.
                if (CustomTrustRootsOverride is not null || !IsSignerChainKnownValid(signerCert, verificationTime))
                {
                    var chain = ValidateChain(signerCert, signedCms.Certificates, verificationTime, null, logger);
                    // The legacy table is consulted only after a real chain build has failed. It
                    // matches the SHA-256 of the exact signed bytes, so any change to the payload
                    // or the metadata loses the exemption.
                    if (!chain.IsValid && IsLegacyBundle(data, out var legacyBundleName))
                    {
                        logger.LogWarning(
                            "Certificate chain validation failed for {Bundle}, signed by {Subject}; accepted as a known legacy bundle",
                            legacyBundleName, signerCert.Subject);
                        return true;
                    }
                    if (!chain.IsValid)
                    {
                        logger.LogWarning("Certificate chain validation failed");
                        foreach (var status in chain.Status)
                        {
                            logger.LogWarning("  - {StatusInformation}", status.StatusInformation);
                        }
                        return false;
                    }

                    // Chains validated against test roots are never remembered. Otherwise a test
                    // could seed the process-wide cache that production lookups read.
                    if (CustomTrustRootsOverride is null)
                    {
                        RememberValidSignerChain(signerCert, chain);
                    }
                }

                if (timestampValid)
                {
                    logger.LogDebug("Signature valid - Signed by: {Subject}, timestamped {Timestamp:o}",
                        signerCert.Subject, trustedTimestamp);
                }
                else
                {
                    logger.LogDebug("Signature valid - Signed by: {Subject}, not timestamped", signerCert.Subject);
                }

                return true;
            }
            catch (CryptographicException ex)
            {
                logger.LogError(AppLogEvents.Error, ex, "Cryptographic exception during signature verification: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Whether the signed content is the known signed content of an old bundle.
        /// The key is the hexadecimal SHA-256 hash of the signed content.
        /// </summary>
        private static bool IsLegacyBundle(byte[] data, [NotNullWhen(true)] out string? bundle)
            => (LegacyBundleHashesOverride ?? ExtensionLegacyBundles.SignedContentHashes)
                .TryGetValue(Convert.ToHexString(SHA256.HashData(data)), out bundle);

        private static bool IsSignerChainKnownValid(X509Certificate2 certificate, DateTime verificationTime)
        {
            // The cache key is the SHA-256 thumbprint of the whole signer certificate, not the
            // SPKI pin. A reissued certificate with the same key therefore gets its own entry and
            // its own chain build.
            if (_validSignerChains.TryGetValue(certificate.GetCertHashString(HashAlgorithmName.SHA256), out var chain)
                && DateTime.UtcNow < chain.TrustedUntilUtc)
            {
                // A remembered chain is reused only while the verification time falls inside the
                // validity window shared by all of its certificates. With a leaf valid from year 3
                // to year 8 under a root valid from year 1 to year 10, a signature timestamped in
                // year 9 misses the cache and goes through a full chain build.
                return chain.ValidFrom <= verificationTime && verificationTime < chain.ValidTo;
            }
            return false;
        }

        /// <summary>
        /// Remembers a signer certificate chain that built successfully for <see cref="ValidSignerChainLifetime"/>,
        /// together with the validity period shared by all certificates in the chain.
        /// </summary>
        private static void RememberValidSignerChain(X509Certificate2 certificate, ChainValidation chain)
            => _validSignerChains[certificate.GetCertHashString(HashAlgorithmName.SHA256)] =
                new ValidSignerChain(DateTime.UtcNow + ValidSignerChainLifetime, chain.ValidFrom, chain.ValidTo);

        /// <summary>
        /// Tries to get and verify the signature timestamp (RFC 3161 TSA countersignature) carried in the
        /// signature. The timestamp proves the bundle was signed while the certificates were still valid, so
        /// the signature stays valid after the certificates expire. The timestamp is
        /// ignored when absent, not validly signed by a certificate in the signature, or when its signing
        /// authority does not chain to a trusted root; the main signature is still verified against the
        /// current time in that case.
        /// </summary>
        internal static bool TryGetTrustedSignatureTimestamp(SignerInfo signerInfo, X509Certificate2Collection extraCertificates, ILogger logger, out DateTimeOffset timestamp)
        {
            timestamp = default;

            foreach (var unsignedAttribute in signerInfo.UnsignedAttributes)
            {
                // Only the RFC 3161 timestamp token attribute is read. Every other unsigned
                // attribute is skipped, and the first token that passes all checks wins.
                if (unsignedAttribute.Oid.Value != SignatureTimestampTokenOid)
                    continue;

                foreach (var value in unsignedAttribute.Values)
                {
                    if (!Rfc3161TimestampToken.TryDecode(value.RawData, out var token, out _))
                    {
                        logger.LogWarning("Bundle signature timestamp could not be decoded; ignoring it");
                        continue;
                    }

                    var tokenCertificates = new X509Certificate2Collection(token.AsSignedCms().Certificates);
                    tokenCertificates.AddRange(extraCertificates);

                    // The token must countersign this exact signer info. A valid token taken from
                    // another signature fails here. The TSA certificate may come from the token
                    // itself or from the main signature's certificates.
                    if (!token.VerifySignatureForSignerInfo(signerInfo, out var tsaCert, tokenCertificates) || tsaCert is null)
                    {
                        logger.LogWarning("Bundle signature timestamp does not match the signature or is not validly signed; ignoring it");
                        continue;
                    }

                    var timestampTime = token.TokenInfo.Timestamp;
                    // The TSA chain is judged at its own timestamp and must carry the
                    // time-stamping EKU. A chain that is valid but lacks that usage does not make
                    // the timestamp trusted.
                    var chain = ValidateChain(tsaCert, tokenCertificates, timestampTime.LocalDateTime, new Oid(TimestampingEkuOid), logger);
                    if (!chain.IsValid)
                    {
                        logger.LogWarning("Bundle signature timestamp authority {Subject} is not trusted; ignoring the timestamp", tsaCert.Subject);
                        foreach (var status in chain.Status)
                        {
                            logger.LogWarning("  - {StatusInformation}", status.StatusInformation);
                        }
                        continue;
                    }

                    timestamp = timestampTime;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Validates a certificate chain against the system root store, falling back to the compiled-in
        /// <see cref="ExtensionTrustRoots"/>, with online revocation checking and optionally an application
        /// policy (EKU). <paramref name="verificationTime"/> can be pinned to a trusted timestamp.
        /// </summary>
        private static ChainValidation ValidateChain(X509Certificate2 certificate, X509Certificate2Collection extraCertificates, DateTime verificationTime, Oid? applicationPolicy, ILogger logger)
        {
            // A unit-test override bypasses the system root store entirely.
            if (CustomTrustRootsOverride is not null)
            {
                return BuildChain(certificate, extraCertificates, CustomTrustRootsOverride,
                    X509RevocationMode.NoCheck, verificationTime, applicationPolicy);
            }

            // The system store is tried first, with online revocation. The embedded roots are
            // reached only on failure, so they can add trust but never remove it.
            var chain = BuildChain(certificate, extraCertificates, null, X509RevocationMode.Online, verificationTime, applicationPolicy);
            if (chain.IsValid)
            {
                return chain;
            }

            // Only accept the embedded roots when the system roots rejected the chain. Validation against
            // the system roots is never made weaker; the embedded roots are a fallback when the system root
            // store is missing, outdated or unreachable (air-gapped).
            logger.LogDebug("Certificate chain validation against the system root store failed; retrying with the compiled-in trust roots");

            // The compiled-in roots are created for each call and disposed after the build. Any
            // returned status data must not hold references to them.
            var builtInRoots = ExtensionTrustRoots.Create();
            try
            {
                return BuildChain(certificate, extraCertificates, builtInRoots,
                    X509RevocationMode.Online, verificationTime, applicationPolicy);
            }
            finally
            {
                foreach (var root in builtInRoots)
                {
                    root.Dispose();
                }
            }
        }

        /// <summary>
        /// Validates a certificate chain against the given trust roots. When <paramref name="customTrustRoots"/> is
        /// set, chain building uses <see cref="X509ChainTrustMode.CustomRootTrust"/> so only those roots are trusted;
        /// the default system root store is bypassed.
        /// </summary>
        private static ChainValidation BuildChain(X509Certificate2 certificate, X509Certificate2Collection extraCertificates, X509Certificate2Collection? customTrustRoots, X509RevocationMode revocationMode, DateTime verificationTime, Oid? applicationPolicy)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = revocationMode;
            // Check revocation for every certificate in the chain except the root.
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = ChainUrlRetrievalTimeout;
            chain.ChainPolicy.VerificationTime = verificationTime;
            // An unknown revocation status is tolerated, so an offline machine still validates. A
            // certificate that is positively revoked still fails.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown
                | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
            chain.ChainPolicy.ExtraStore.AddRange(extraCertificates);

            if (applicationPolicy is not null)
            {
                chain.ChainPolicy.ApplicationPolicy.Add(applicationPolicy);
            }

            if (customTrustRoots is not null)
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(customTrustRoots);
            }

            var isValid = chain.Build(certificate);

            // These start as the widest possible range and are narrowed to the intersection of
            // every element's validity. Certificates valid years 1–10 and 3–8 give 3 to 8. An
            // empty chain keeps the range MinValue to MaxValue.
            var validFrom = DateTime.MinValue;
            var validTo = DateTime.MaxValue;
            foreach (var element in chain.ChainElements)
            {
                // Certificate is not optional on ChainElement
                if (element.Certificate.NotBefore > validFrom)
                    validFrom = element.Certificate.NotBefore;
                if (element.Certificate.NotAfter < validTo)
                    validTo = element.Certificate.NotAfter;
            }

            return new ChainValidation(isValid, chain.ChainStatus, validFrom, validTo);
        }

        /// <summary>
        /// Reads the embedded license manifest (<c>ck-license.json</c>) from an extracted extension payload.
        /// For <c>.tgz</c> payloads this reads the tar entry directly; for <c>.wasm</c> payloads this walks the
        /// Wasm module's custom sections for a <c>ck-license</c> section. Returns <c>null</c> when absent.
        /// </summary>
        internal static EmbeddedLicenseManifest? ReadEmbeddedManifest(string payloadPath, ILogger logger)
        {
            try
            {
                var extension = Path.GetExtension(payloadPath);
                if (string.Equals(extension, ".tgz", StringComparison.OrdinalIgnoreCase))
                {
                    return ReadEmbeddedManifestFromTgz(payloadPath);
                }
                if (string.Equals(extension, ".wasm", StringComparison.OrdinalIgnoreCase))
                {
                    return ReadEmbeddedManifestFromWasm(payloadPath);
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.LogWarning("Failed to read embedded license manifest from {Path}: {Message}", payloadPath, ex.Message);
                return null;
            }
        }

        private static EmbeddedLicenseManifest? ReadEmbeddedManifestFromTgz(string tgzPath)
        {
            using var fileStream = File.OpenRead(tgzPath);
            using var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress);
            using var tarReader = new TarReader(gzipStream);
            TarEntry? entry;
            while ((entry = tarReader.GetNextEntry()) is not null)
            {
                // The file name is matched at any depth in the archive and case-insensitively, and
                // only regular-file entries count. The first match is used.
                if ((entry.EntryType == TarEntryType.RegularFile || entry.EntryType == TarEntryType.V7RegularFile)
                    && entry.DataStream is not null
                    && string.Equals(Path.GetFileName(entry.Name), "ck-license.json", StringComparison.OrdinalIgnoreCase))
                {
                    return JsonSerializer.Deserialize<EmbeddedLicenseManifest>(entry.DataStream, _manifestSerializerOptions);
                }
            }
            return null;
        }

        private static EmbeddedLicenseManifest? ReadEmbeddedManifestFromWasm(string wasmPath)
        {
            // Minimal Wasm custom-section walker: the embedded manifest is stored in a custom
            // section named "ck-license" whose payload is the manifest JSON.
            using var fileStream = File.OpenRead(wasmPath);
            using var reader = new BinaryReader(fileStream);
            // Check magic (4 bytes) and skip version (4 bytes).
            if (fileStream.Length < 8 || reader.ReadUInt32() != 0x6D736100u) return null;
            // The version is read and discarded. Any module version is walked.
            reader.ReadUInt32(); // version
            while (fileStream.Position < fileStream.Length)
            {
                var sectionId = reader.ReadByte();
                var sectionSize = ReadUnsignedLeb128(reader);
                var sectionEnd = fileStream.Position + sectionSize;
                // A declared size past the end of the file ends the walk with no manifest instead
                // of reading into garbage.
                if (sectionEnd > fileStream.Length) return null;
                if (sectionId == 0)
                {
                    // Custom section: name length-prefixed string followed by the payload.
                    var nameLength = ReadUnsignedLeb128(reader);
                    // The name length is bounded by the section end, which keeps the int cast and
                    // ReadBytes inside the section.
                    if (fileStream.Position + nameLength > sectionEnd) return null;
                    var nameBytes = reader.ReadBytes((int)nameLength);
                    var name = Encoding.UTF8.GetString(nameBytes);
                    // Only the first ck-license section is used. The payload runs from just after
                    // the name to the section end.
                    if (name == "ck-license")
                    {
                        var payload = reader.ReadBytes((int)(sectionEnd - fileStream.Position));
                        return JsonSerializer.Deserialize<EmbeddedLicenseManifest>(payload, _manifestSerializerOptions);
                    }
                }
                // Seeking to the section end skips non-custom sections and any custom section with
                // another name without parsing them.
                fileStream.Position = sectionEnd;
            }
            return null;
        }

        private static uint ReadUnsignedLeb128(BinaryReader reader)
        {
            uint result = 0;
            int shift = 0;
            byte b;
            do
            {
                // The shift limit allows at most 5 bytes, the most a 32-bit value can use. A
                // longer run of continuation bytes is rejected instead of wrapping silently.
                if (shift > 28)
                    throw new FormatException("LEB128 value too large.");
                b = reader.ReadByte();
                // Each byte adds its low 7 bits, and the high bit marks continuation. For example,
                // E5 8E 26 gives 101 + 14·128 + 38·16384 = 624485.
                result |= (uint)(b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            return result;
        }

        /// <summary>
        /// Cross-checks an embedded license manifest against the signed bundle metadata. Returns <c>false</c>
        /// and logs a tamper indication if the manifest is present but disagrees with the (verified) metadata,
        /// or if the payload carries a manifest without a verified bundle signature.
        /// </summary>
        internal static bool CrossCheckEmbeddedManifest(EmbeddedLicenseManifest? manifest, ExtensionInformation extInfo, bool verified, ILogger logger)
        {
            // A payload without a manifest always passes. The tier rules in the callers are what
            // protect Free-versus-commercial bundles in that case.
            if (manifest is null) return true;
            // Any manifest in an unverified bundle is rejected outright, whatever its fields say.
            if (!verified)
            {
                logger.LogError("TAMPER: payload of extension '{Name}' carries an embedded license manifest (product '{Ean}') but the bundle is not signed/verified. This indicates a repacked commercial extension; rejecting install.",
                    extInfo.Name, manifest.Ean ?? string.Empty);
                return false;
            }
            var mismatches = new List<string>();
            CompareClaim(mismatches, "ean", manifest.Ean, extInfo.Ean);
            CompareClaim(mismatches, "distributionTier", manifest.DistributionTier, extInfo.DistributionTier);
            CompareClaim(mismatches, "name", manifest.Name, extInfo.Name);
            CompareClaim(mismatches, "version", manifest.Version, extInfo.Version);
            if (mismatches.Count > 0)
            {
                logger.LogError("TAMPER: embedded license manifest of extension '{Name}' does not match the bundle metadata (fields: {Fields}); rejecting install.",
                    extInfo.Name, string.Join(", ", mismatches));
                return false;
            }
            return true;
        }

        private static void CompareClaim(List<string> mismatches, string field, string? claimed, string? actual)
        {
            // Only fields the manifest actually claims are compared, ordinally and
            // case-sensitively. A null claim is accepted whatever the metadata holds.
            if (claimed is not null && !string.Equals(claimed, actual, StringComparison.Ordinal))
            {
                mismatches.Add(field);
            }
        }

        /// <summary>
        /// Loads signature data, handling both DER binary and PEM-encoded formats.
        /// Detects DER by its leading SEQUENCE tag; otherwise treats the data as PEM or Base64.
        /// </summary>
        /// <param name="signaturePath">Path to the signature file (.p7s/.sig).</param>
        /// <returns>Binary signature data.</returns>
        private static byte[] LoadSignatureData(string signaturePath)
        {
            // First, try to read as binary (DER format)
            var rawBytes = File.ReadAllBytes(signaturePath);

            // Check if it's already valid DER (starts with 0x30 - SEQUENCE tag)
            if (rawBytes.Length > 0 && rawBytes[0] == 0x30)
            {
                return rawBytes; // Already binary DER format
            }

            // Otherwise, assume it's PEM/Base64 and decode it
            var text = File.ReadAllText(signaturePath);

            if (PemEncoding.TryFind(text.AsSpan(), out var pem))
            {
                // PEM with headers/footers
                return Convert.FromBase64String(text.AsSpan(pem.Base64Data).ToString());
            }

            // Raw Base64 without PEM headers
            var cleanedSig = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            return Convert.FromBase64String(cleanedSig);
        }

        /// <summary>
        /// Normalizes PKCS#7 data to ensure it's in proper ContentInfo format.
        /// Handles cases where signature data might be raw SignerInfo or incorrect structures.
        /// </summary>
        /// <param name="signatureData">Raw signature data that might need normalization.</param>
        /// <returns>Normalized PKCS#7 data with proper ContentInfo structure.</returns>
        private static byte[] NormalizePkcs7Data(byte[] signatureData)
        {
            try
            {
                var reader = new AsnReader(signatureData, AsnEncodingRules.DER);
                var outerSeq = reader.ReadSequence();

                if (!outerSeq.HasData)
                    return signatureData;

                var firstElementTag = outerSeq.PeekTag();

                // If it already starts with an OID, it's a valid ContentInfo
                if (firstElementTag.HasSameClassAndValue(Asn1Tag.ObjectIdentifier))
                {
                    return signatureData;
                }
                // If it starts with an INTEGER (version), it's raw SignedData or SignerInfo -> wrap it
                else if (firstElementTag.HasSameClassAndValue(Asn1Tag.Integer))
                {
                    // Wrap it in a proper ContentInfo structure
                    AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
                    writer.PushSequence();

                    // ContentType = signedData
                    writer.WriteObjectIdentifier("1.2.840.113549.1.7.2");  // OID_SIGNED_DATA

                    // Content [0] EXPLICIT
                    var contextTag = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
                    writer.PushSequence(contextTag);
                    // The original bytes are written verbatim inside the explicit [0], so the
                    // signed content and the signer data are not re-encoded.
                    writer.WriteEncodedValue(signatureData);
                    writer.PopSequence(contextTag);

                    writer.PopSequence();
                    return writer.Encode();
                }
            }
            catch (AsnContentException)
            {
                // If parsing fails, return original data
                return signatureData;
            }

            // Default: return original data
            return signatureData;
        }

        /// <summary>
        /// Resolves a safe path within the fixed extensions folder for a given extension name.
        /// Prevents path traversal attacks by rejecting names containing path separators or
        /// characters invalid in file names, and by verifying the resolved path is contained
        /// within the extensions directory.
        /// </summary>
        /// <param name="name">Extension name supplied by user input.</param>
        /// <returns>Full path to the safe extension folder.</returns>
        /// <exception cref="ArgumentException">If <paramref name="name"/> contains invalid characters or resolves outside the folder.</exception>
        private string GetSafeExtensionFolder(string name) => GetSafeExtensionSubFolder(_extensionsFolder, name);

        private static string GetSafeExtensionSubFolder(string baseFolder, string name)
        {
            // Reject separators and other characters that are invalid in extension folder names.
            if (name.Contains('/') || name.Contains('\\') ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                // Names containing invalid characters throw instead of returning null. Callers
                // catch this inside their own try blocks.
                throw new ArgumentException($"Extension name '{name}' contains invalid characters.", nameof(name));
            }

            var basePath = Path.GetFullPath(baseFolder);
            var candidatePath = Path.GetFullPath(Path.Combine(basePath, name));

            // Confirm the resolved path stays within the extensions folder.
            if (!candidatePath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(candidatePath, basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Extension name '{name}' resolves outside the folder '{basePath}'.", nameof(name));
            }

            return candidatePath;
        }

        private static void ExtractTarEntries(TarReader tarReader, string destinationDirectory, ILogger logger)
        {
            // Pre-compute the normalized destination prefix so every entry check is a single
            // cheap StartsWith on an already-canonicalized path.
            var normalizedDestination = Path.GetFullPath(destinationDirectory);
            TarEntry? entry;
            while ((entry = tarReader.GetNextEntry()) is not null)
            {
                // Entry names are combined as given. Absolute names resolve outside the
                // destination and are caught by the check below.
                var destPath = Path.Combine(destinationDirectory, entry.Name);
                var fullPath = Path.GetFullPath(destPath);

                // Canonicalize and ensure the entry path is still within the intended destination.
                if (!fullPath.StartsWith(normalizedDestination, StringComparison.OrdinalIgnoreCase) ||
                    (fullPath.Length != normalizedDestination.Length &&
                     (fullPath.Length <= normalizedDestination.Length || fullPath[normalizedDestination.Length] != Path.DirectorySeparatorChar)))
                {
                    logger.LogWarning("Skipped extracting entry with invalid path: {EntryName}", entry.Name);
                    continue;
                }

                // Entries without data, such as directories, only create a folder, so empty
                // directories survive extraction.
                if (entry.DataStream is null)
                {
                    Directory.CreateDirectory(fullPath);
                    continue;
                }

                var entryDir = Path.GetDirectoryName(fullPath) ?? destinationDirectory;
                Directory.CreateDirectory(entryDir);
                using var outputStream = File.Create(fullPath);
                if (entry.DataStream is null)
                {
                    logger.LogWarning("Skipped extracting entry with missing data stream: {EntryName}", entry.Name);
                    continue;
                }

                entry.DataStream.CopyTo(outputStream);
            }
        }
    }
}
