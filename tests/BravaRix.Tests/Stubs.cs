/*
 * Resolves the repository root from the test binary folder and hands out new temporary folders,
 * each named by a fresh GUID, so every test works on its own database copy or export file.
 */
using BravaRix.Core;

namespace BravaRix.Tests;

/// <summary>
/// The stand-ins in stubs/ and fresh temporary copies of the stub database folder.
/// </summary>
internal static class Stubs
{
    // The tests run from tests/BravaRix.Tests/bin/Debug/net48/.
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

    public static string ExportFile => Path.Combine(Root, "stubs", "PELTENIX-Export.txt");

    public static string NewTempFolder()
    {
        // The "N" format gives 32 hex digits with no hyphens.
        var folder = Path.Combine(Path.GetTempPath(), "BravaRixTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string CopyDatabase()
    {
        var folder = NewTempFolder();
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs", "Peltenix")))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        return folder;
    }

    public static string WriteExport(params string[] lines)
    {
        var path = Path.Combine(NewTempFolder(), "export.txt");
        // WriteAllLines writes UTF-8 without a byte order mark, matching the UTF-8 read in
        // PeltenixImportParser.
        File.WriteAllLines(path, lines);
        return path;
    }

    public static List<Dictionary<string, object?>> Rows(string folder, string table)
    {
        using var dbf = DbfTable.Open(Path.Combine(folder, table + ".DBF"), readOnly: true);
        // ToList reads every row before the using declaration disposes the table.
        return dbf.Rows.Select(x => x.Values).ToList();
    }

    public static DateOnly Date(string value) => DateOnly.ParseExact(value, "dd.MM.yyyy", null);
}
