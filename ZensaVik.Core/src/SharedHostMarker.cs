/*
 * Saves and loads the setup marker as JSON of its three fields. Read treats a missing, unreadable
 * or malformed file as no marker and returns null rather than throwing. Delete swallows the same
 * file errors, so of these methods only Write lets a failure through.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVik.Core;

/// <summary>
/// The marker file written when a device is set up. It records which organisation and practice the device was set
/// up for, and when.
/// </summary>
public sealed record SharedHostMarker(Guid OrganisationId, string Practice, DateTimeOffset SetUpAt)
{
    public static SharedHostMarker? Read(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<SharedHostMarker>(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // WriteAllText replaces any existing marker at the path.
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }

    /// <summary>Remove the marker. A file that can't be deleted is left where it is.</summary>
    public static void Delete(string path)
    { try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
}
