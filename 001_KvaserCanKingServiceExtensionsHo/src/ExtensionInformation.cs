using System;

namespace Kvaser.CanKing.ServiceExtensionsHost
{
    /// <summary>
    /// Immutable managed copy of an extension's metadata, so callers can keep it after the native
    /// info handle has been released.
    /// </summary>
    public sealed class ExtensionInformation
    {
        public ExtensionInformation(string name, string displayName, string description, string version, string author, ExtensionType extensionType, string defaultConfig)
        {
            Name = name;
            DisplayName = displayName;
            Description = description;
            Version = version;
            Author = author;
            ExtensionType = extensionType;
            DefaultConfig = defaultConfig;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public string Version { get; }
        public string Author { get; }
        public ExtensionType ExtensionType { get; }
        public string DefaultConfig { get; }
    }
}
