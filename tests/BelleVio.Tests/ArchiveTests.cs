using BelleVio.Own;
using BelleVio.Own.Network;

namespace BelleVio.Tests;

public class ArchiveTests : TempFolder
{
    [Fact]
    public void SavedFightReadsBackAndATamperedRateIsRejected()
    {
        var view = CombatPcap.Read(Wire.Pcap(Path.Combine(Folder, "fight.pcap"), Wire.Fight())).Combat;
        var archive = Path.Combine(Folder, "archive");

        CombatArchive.Save(archive, view);

        var read = Assert.Single(CombatArchive.Enumerate(archive));
        Assert.Equal((view.Damage, view.Dps, view.Elapsed, view.Notice), (read.Damage, read.Dps, read.Elapsed, read.Notice));
        Assert.Equal(view.Participants.Select(p => (p.Key, p.Name, p.Damage, p.Share)), read.Participants.Select(p => (p.Key, p.Name, p.Damage, p.Share)));
        Assert.Equal(view.Encounter!.Targets[0].Killed, read.Encounter!.Targets[0].Killed);
        var path = Directory.GetFiles(archive, "fight-*.json").Single();
        // The stored dps must match damage over elapsed (5400 over 3 s is 1800). At 1900 the file
        // is skipped and the reason goes to the callback.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"dps\": 1800", "\"dps\": 1900"));
        var unreadable = new List<string>();
        Assert.Empty(CombatArchive.Enumerate(archive, unreadable.Add));
        Assert.Contains("DPS не совпадает", Assert.Single(unreadable));
    }

    [Fact]
    public void TheHistoryKeepsTheNewestFightsOnly()
    {
        var archive = Path.Combine(Folder, "archive");
        // This runs RetainLimit + 1 saves, each fight an hour later than the last. Only the hour-0
        // fight can be dropped.
        for (var hour = 0; hour <= CombatArchive.RetainLimit; hour++)
            CombatArchive.Save(archive, CombatPcap.Read(Wire.Pcap(Path.Combine(Folder, $"{hour}.pcap"),
                Wire.Fight().Select(segment => (segment.At + hour * 3600, segment.Bytes)))).Combat);

        var kept = CombatArchive.Enumerate(archive).Select(fight => fight.Started!.Value).ToArray();
        Assert.Equal(CombatArchive.RetainLimit, kept.Length);
        Assert.True(kept.Min() > Wire.Start.AddHours(1));
    }
}
