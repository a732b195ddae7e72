/*
 * Immutable record carrying three paths: the import file, the database folder and the test
 * environment root.
 */
namespace BravaRix.App;

public sealed record ImporterAppSettings(string ImportFilePath, string DatabaseFolderPath, string TestEnvironmentRootPath)
{
    /// <summary>
    /// These explicit properties replace the generated positional ones and take their values from
    /// the matching constructor parameters.
    /// </summary>
    public string ImportFilePath { get; init; } = ImportFilePath;
    public string DatabaseFolderPath { get; init; } = DatabaseFolderPath;
    public string TestEnvironmentRootPath { get; init; } = TestEnvironmentRootPath;
}
