/*
 * Runs a sandbox import of the stub export and checks that the copy sits directly under the root
 * and holds three bookings, while the source folder keeps its file names and bytes.
 */
using BravaRix.Core;

namespace BravaRix.Tests;

public class SandboxTestServiceTests
{
    [Fact]
    public void Run_ImportsIntoACopyUnderTheRoot_AndLeavesTheOriginalAsItWas()
    {
        var database = Stubs.CopyDatabase();
        var root = Stubs.NewTempFolder();
        var before = Directory.GetFiles(database).ToDictionary(x => x, File.ReadAllBytes);

        var run = new SandboxTestService().Run(Stubs.ExportFile, database, root);

        Assert.Equal(root, Path.GetDirectoryName(run.SandboxPath));
        Assert.True(run.EnvironmentStatus.DatabaseExclusiveLockAvailable);
        Assert.Equal(3, run.ImportResult.Verification.BookingCount);
        Assert.Equal(3, Stubs.Rows(run.SandboxPath, "BUCHUNG").Count);
        // Sorted names show that no file was added to or removed from the source folder.
        Assert.Equal(before.Keys.OrderBy(x => x), Directory.GetFiles(database).OrderBy(x => x));
        Assert.All(before, file => Assert.Equal(file.Value, File.ReadAllBytes(file.Key)));
    }
}
