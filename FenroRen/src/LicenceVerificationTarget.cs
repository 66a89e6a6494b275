using System.Text.Json.Serialization;

namespace FenroRen;

/// <summary>
/// One licence the online check verifies: TargetId is the id the licence is held under (the
/// entitlement or the book), BookId the installed book it was found for.
/// </summary>
public sealed class LicenceVerificationTarget
{
    [JsonPropertyName("targetId")] public string TargetId { get; set; } = "";
    [JsonPropertyName("bookId")] public string BookId { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("active")] public bool Active { get; set; }
    /// <summary>
    /// Why the local licence is not active, when it is not.
    /// </summary>
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    /// <summary>
    /// ISO 8601 text, passed on to the page as it is.
    /// </summary>
    [JsonPropertyName("expiresAt")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("hasLicence")] public bool HasLicence { get; set; }
}
