using System.Text.Json.Serialization;

namespace Jaltedex.Model;

// A reference to a media file, recorded by path rather than copied into the
// project. It can point at the media through a file bookmark, a bundled
// catalog asset, a path relative to the project bundle, a Windows file path,
// or the last known absolute path.
public class MediaReference
{
    [JsonPropertyName("bookmark")]
    public string? Bookmark { get; set; }                         // base64 file bookmark

    [JsonPropertyName("lastKnownPath")]
    public string LastKnownPath { get; set; } = "";               // absolute file path

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";                    // display only

    // Set only for references to assets bundled with the app.
    [JsonPropertyName("catalogID")]
    public string? CatalogId { get; set; }

    // Set only on references to media stored inside the project bundle.
    [JsonPropertyName("bundleRelativePath")]
    public string? BundleRelativePath { get; set; }

    [JsonPropertyName("windowsFilePath")]
    public string? WindowsFilePath { get; set; }

    // Bundled assets carry an empty path; the catalog id is the stable key and
    // the fallback display name.
    public static MediaReference Catalog(string id, string name = "") =>
        new() { LastKnownPath = "", FileName = string.IsNullOrEmpty(name) ? id : name, CatalogId = id };

    [JsonIgnore]
    public bool IsCatalogAsset => CatalogId != null;
}
