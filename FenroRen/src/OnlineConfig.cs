/*
 * Holds JSON-bound settings for finding an online catalog.
 */
using System.Text.Json.Serialization;

namespace FenroRen;

/// <summary>
/// Supports baseUrl, catalogPath, or catalogUrl.
/// </summary>
public class OnlineConfig
{
    [JsonPropertyName("baseUrl")] public string BaseUrl { get; set; } = "";
    /// <summary>
    /// CatalogPath has a relative default, while BaseUrl and CatalogUrl start as empty strings
    /// rather than null.
    /// </summary>
    [JsonPropertyName("catalogPath")] public string CatalogPath { get; set; } = "catalog/catalog.json";
    [JsonPropertyName("catalogUrl")] public string CatalogUrl { get; set; } = "";
}
