/*
 * Binds a book's JSON manifest to these properties by key name through System.Text.Json
 * attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenroRen;

public class BookManifest
{
    /// <summary>
    /// BookId and BookTitle start as empty strings, so they stay non-null when those keys are
    /// missing; the other fields stay null when absent.
    /// </summary>
    [JsonPropertyName("bookId")] public string BookId { get; set; } = "";
    [JsonPropertyName("bookTitle")] public string BookTitle { get; set; } = "";
    [JsonPropertyName("format")] public string? Format { get; set; }
    [JsonPropertyName("entitlementId")] public string? EntitlementId { get; set; }
    [JsonPropertyName("subjectTitle")] public string? SubjectTitle { get; set; }
    [JsonPropertyName("subjectId")] public string? SubjectId { get; set; }
    [JsonPropertyName("bookType")] public string? BookType { get; set; }

    // Optional metadata
    [JsonPropertyName("payloadSha256")] public string? PayloadSha256 { get; set; }
    [JsonPropertyName("coverUrl")] public string? CoverUrl { get; set; }
    [JsonPropertyName("coverPath")] public string? CoverPath { get; set; }
    [JsonPropertyName("cover")] public string? Cover { get; set; }
    [JsonPropertyName("imageUrl")] public string? ImageUrl { get; set; }
    [JsonPropertyName("imagePath")] public string? ImagePath { get; set; }
    /// <summary>
    /// Marked to be ignored by the serializer, so File and HasGames are never read from or written
    /// to the JSON and can only be set in code.
    /// </summary>
    [JsonIgnore]
    public string? File { get; set; }

    [JsonIgnore]
    public bool HasGames { get; set; }
}
