namespace CanKingService.Services;

using System.Text.Json.Serialization;

/// <summary>
/// Represents the <c>package.json</c> file.
/// </summary>
internal class PackageJson {
    /// <summary>
    /// Extension ID.
    /// </summary>
    [JsonPropertyName("name")]
    public string? name { get; set; }

    /// <summary>
    /// Semantic versioning (for example "1.0.0").
    /// </summary>
    [JsonPropertyName("version")]
    public string? version { get; set; }

    /// <summary>
    /// Extension description.
    /// </summary>
    [JsonPropertyName("description")]
    public string? description { get; set; }

    /// <summary>
    /// Extension author.
    /// </summary>
    [JsonPropertyName("author")]
    public string? author { get; set; }

    /// <summary>
    /// CanKing metadata.
    /// </summary>
    [JsonPropertyName("canking")]
    public CanKingMetadata? canking { get; set; }
}

/// <summary>
/// Represents the "canking" property of the <c>package.json</c> file.
/// </summary>
internal class CanKingMetadata {
    /// <summary>
    /// The name of the view in the CANKing workspace.
    /// </summary>
    [JsonPropertyName("workspaceViewName")]
    public string? workspaceViewName { get; set; }

    /// <summary>
    /// Types related to the extension.
    /// </summary>
    [JsonPropertyName("types")]
    public string[]? types { get; set; }

    /// <summary>
    /// Extension type.
    /// </summary>
    [JsonPropertyName("type")]
    public string? type { get; set; }
}
