using System;
using System.Text.Json.Serialization;

namespace Kvaser.CanKing.ServiceExtensionsHost
{
    /// <summary>
    /// Immutable managed copy of an extension's metadata, so callers can keep it after the native
    /// info handle has been released. It is also read from an installed extension's <c>ck-ext-info.json</c>.
    /// </summary>
    public sealed class ExtensionInformation
    {
        public ExtensionInformation(string name, string displayName, string description, string version, string author, string extensionType, string data)
        {
            Name = name;
            DisplayName = displayName;
            Description = description;
            Version = version;
            Author = author;
            ExtensionType = extensionType;
            Data = data;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public string Version { get; }
        public string Author { get; }
        public string ExtensionType { get; }

        /// <summary>The extension's default configuration (JSON).</summary>
        public string Data { get; }

        /// <summary>Product EAN of a licensed extension.</summary>
        public string? Ean { get; init; }

        /// <summary>Distribution tier: Free, Verified or Licensed.</summary>
        public string? DistributionTier { get; init; }

        /// <summary>Whether the bundle's signature was verified; set by the service, never read from the bundle.</summary>
        [JsonIgnore]
        public bool? IsVerified { get; set; }
    }
}
