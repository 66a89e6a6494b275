using System.Text.Json.Serialization;

namespace FenroRen;

/// <summary>
/// OfflineAudio/&lt;bookId&gt;/audio.json: the audio links found in one book, written and read by
/// the reader itself.
/// </summary>
public class AudioManifest
{
    /// <summary>
    /// Initialized empty so a file without "items" yields an empty list, not null.
    /// </summary>
    [JsonPropertyName("items")] public List<AudioManifestItem> Items { get; set; } = new();
}

/// <summary>
/// One audio link: the URL as found in the book, the URL it finally resolved to, and the local
/// file it was saved as once downloaded.
/// </summary>
public class AudioManifestItem
{
    [JsonPropertyName("fileName")] public string FileName { get; set; } = "";
    [JsonPropertyName("downloaded")] public bool Downloaded { get; set; }
    [JsonPropertyName("originalUrl")] public string OriginalUrl { get; set; } = "";
    [JsonPropertyName("resolvedUrl")] public string? ResolvedUrl { get; set; }
}
