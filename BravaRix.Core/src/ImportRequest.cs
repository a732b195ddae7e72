/*
 * Immutable pair of paths: the import file and the database folder.
 */
namespace BravaRix.Core;

public sealed record ImportRequest(
    string ImportFilePath,
    string DatabaseFolderPath);
