using System.Text.Json.Serialization;

namespace FenroRen;

/// <summary>
/// One game of a .ppgames manifest. Every key may be missing: a game is named by the first of
/// GameId, Id and Title that is present, and located by Folder and EntryExe under the book's
/// GameRuntime folder.
/// </summary>
public class GameItem
{
    [JsonPropertyName("gameId")] public string? GameId { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("folder")] public string? Folder { get; set; }
    [JsonPropertyName("entryExe")] public string? EntryExe { get; set; }
}
