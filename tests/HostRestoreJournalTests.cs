/*
 * Saves a record with a few fields set into a throwaway XDG_DATA_HOME and reads it back. It then
 * saves an empty record and expects Load to return null and no file to remain under that
 * directory. The environment variable is process-wide, so its earlier value is restored at the
 * end.
 */
using DorreRel.Platform.Windows.Networking;

namespace DorreRel.Tests;

public class HostRestoreJournalTests
{
    [Fact]
    public void SavedRecordLoadsBack_AndAnEmptyRecordLeavesNothingPending()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), "dorrerel-journal-" + Guid.NewGuid().ToString("N"));
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

        HostRestoreJournal.Save(new HostRestoreRecord
        {
            IcsActive = true,
            IcsPriorPublicGuid = "{public}",
            HostPreviousSsid = "Mock Home",
            Fl5ApProfile = "Ralvalin5",
        });
        var loaded = HostRestoreJournal.Load();
        Assert.NotNull(loaded);
        // The fields left unset, the private GUID and the added profile, must come back null.
        Assert.Equal((true, "{public}", null, "Mock Home", null, "Ralvalin5"),
            (loaded.IcsActive, loaded.IcsPriorPublicGuid, loaded.IcsPriorPrivateGuid, loaded.HostPreviousSsid, loaded.HostAddedProfile, loaded.Fl5ApProfile));

        HostRestoreJournal.Save(new HostRestoreRecord());
        Assert.Null(HostRestoreJournal.Load());
        Assert.Empty(Directory.GetFiles(dataHome, "*", SearchOption.AllDirectories));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(dataHome, recursive: true);
    }
}
