using System.Text.Json;

namespace DorreRel.Platform.Windows.Networking;

/// <summary>The captured host state a pending restore must undo after an unclean exit.</summary>
public sealed class HostRestoreRecord
{
    public bool IcsActive { get; set; }
    public string? IcsPriorPublicGuid { get; set; }
    public string? IcsPriorPrivateGuid { get; set; }
    public string? HostPreviousSsid { get; set; }
    public string? HostAddedProfile { get; set; }
    public string? Fl5ApProfile { get; set; }

    /// <summary>True when none of the captured state is present — nothing to restore.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => !IcsActive && HostPreviousSsid == null && HostAddedProfile == null && Fl5ApProfile == null;
}

/// <summary>
/// Records the host wifi state the share window mutates (ICS sharing config, the SSID the
/// host was on, the connection/profile created) so a hard process kill can still be undone.
/// Local-only; holds no secrets.
/// </summary>
public static class HostRestoreJournal
{
    public const string RestoreArgument = "--restore-pending";

    private static readonly object Gate = new();
    private static string RecordPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorreRel", "pending-restore.json");

    /// <summary>The captured record, or null when there is nothing pending.</summary>
    public static HostRestoreRecord? Load()
    {
        try
        {
            if (!File.Exists(RecordPath)) return null;
            var record = JsonSerializer.Deserialize<HostRestoreRecord>(File.ReadAllText(RecordPath));
            // A JSON null or an empty record counts as nothing pending, the same as a missing
            // file.
            return record is { IsEmpty: false } ? record : null;
        }
        catch
        {
            // An unreadable or corrupt file also yields null, so no restore is attempted from it.
            return null;
        }
    }

    /// <summary>
    /// Persist the record, or delete the file when it is empty (nothing to restore). Local-only;
    /// holds no secrets. An empty record means "nothing pending", so clearing is just delete.
    /// </summary>
    public static void Save(HostRestoreRecord record)
    {
        // All saves share one temporary file name, so the lock keeps two saves in this process
        // from writing it at once.
        lock (Gate)
        {
            try
            {
                if (record.IsEmpty)
                {
                    // Deleting the file is how "nothing pending" is recorded; Load then returns
                    // null.
                    if (File.Exists(RecordPath)) File.Delete(RecordPath);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
                var temp = RecordPath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(record));
                // Writing to a temporary file and then moving it over the record means a kill
                // mid-write leaves the previous record whole instead of a truncated file.
                File.Move(temp, RecordPath, overwrite: true);
            }
            catch
            {
                // Journal persistence is best-effort; a failure must not throw out of the
                // mutation path.
            }
        }
    }
}
