/*
 * Checks PeltenixEnvironmentProbe on one database copy in three states: free, with BERSYS.DBF held
 * open through DbfTable, and with a process from a stub shell script running. Each state is judged
 * by its flags and the start of its warning.
 */
using System.Diagnostics;
using BravaRix.Core;

namespace BravaRix.Tests;

public class EnvironmentProbeTests
{
    [Fact]
    public void Check_SeesFreeDatabase_OpenTable_AndRunningPeltenix()
    {
        var folder = Stubs.CopyDatabase();

        var free = PeltenixEnvironmentProbe.Check(folder);
        Assert.True(free.DatabaseExclusiveLockAvailable);
        Assert.False(free.PeltenixProcessRunning);
        Assert.StartsWith("Keine laufende PELTENIX-Instanz", free.WarningMessage);

        // The table stays open only inside this block, so the later check finds the lock free
        // again.
        using (DbfTable.Open(Path.Combine(folder, "BERSYS.DBF")))
        {
            var blocked = PeltenixEnvironmentProbe.Check(folder);
            Assert.False(blocked.DatabaseExclusiveLockAvailable);
            Assert.StartsWith("Die Datenbankdateien sind nicht exklusiv verfügbar", blocked.WarningMessage);
        }

        var script = Process.Start(new ProcessStartInfo("sh", Path.Combine(Stubs.Root, "stubs", "peltenix.sh"))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        // The script's first output line is read as a process ID; that process is the one killed
        // afterwards.
        var peltenix = Process.GetProcessById(int.Parse(script.StandardOutput.ReadLine()!));
        try
        {
            var running = PeltenixEnvironmentProbe.Check(folder);
            Assert.True(running.PeltenixProcessRunning);
            Assert.True(running.DatabaseExclusiveLockAvailable);
            Assert.StartsWith("Eine PELTENIX-Instanz wurde gefunden", running.WarningMessage);
        }
        finally
        {
            peltenix.Kill();
        }
    }
}
