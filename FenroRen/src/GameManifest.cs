/*
 * Binds a book's games manifest from JSON by key name.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenroRen;

public class GameManifest
{
    [JsonPropertyName("bookId")] public string BookId { get; set; } = "";
    [JsonPropertyName("bookTitle")] public string? BookTitle { get; set; }
    [JsonPropertyName("format")] public string? Format { get; set; }
    /// <summary>
    /// Starts as an empty list, so a manifest with no games key gives zero items rather than null.
    /// </summary>
    [JsonPropertyName("games")] public List<GameItem> Games { get; set; } = new();
}
