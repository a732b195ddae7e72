namespace BravaRix.Core;

/// <summary>
/// Imports into a fresh copy of the database folder under the test root; the original folder is
/// only read.
/// </summary>
public sealed class SandboxTestService
{
    private readonly PeltenixImportService _importService = new();

    public SandboxRunResult Run(string importFilePath, string databaseFolderPath, string testRootPath)
    {
        // The status describes the original folder as it was before the copy.
        var status = PeltenixEnvironmentProbe.Check(databaseFolderPath);
        // Named by the time of the run, down to the millisecond, so every run gets its own copy.
        var sandboxPath = Path.Combine(testRootPath, $"Testlauf_{DateTime.Now:yyyyMMdd_HHmmss_fff}");
        Directory.CreateDirectory(sandboxPath);
        foreach (var file in Directory.GetFiles(databaseFolderPath))
        {
            File.Copy(file, Path.Combine(sandboxPath, Path.GetFileName(file)));
        }

        var result = _importService.Import(new ImportRequest(importFilePath, sandboxPath));
        return new SandboxRunResult(sandboxPath, result, status);
    }
}
