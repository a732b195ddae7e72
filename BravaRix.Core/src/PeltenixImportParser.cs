/*
 * Turns a PELTENIX export file into one header and a list of typed records. ParseFile walks the
 * lines in order and checks each line's kind, field count and position. It passes the first line
 * to ParseHeader and every later one to ParseRecord, which converts fields at fixed positions
 * through ParsingHelpers. A format, operation or overflow error on a line is rethrown as a
 * FormatException that names that line.
 */
using System.Globalization;
using System.Text;

namespace BravaRix.Core;

/// <summary>
/// Reads a PELTENIX export: one record a line, fields separated by ';', the first field naming the
/// kind. The first non-blank line is the KOPF header; each record's SourceId is its line number.
/// </summary>
public static class PeltenixImportParser
{
    // Fields of each kind, the kind itself included. DOKUDAT carries any number of group values
    // after these.
    private static readonly Dictionary<string, int> FieldCounts = new()
    {
        ["KOPF"] = 6,
        ["BERSTELL"] = 11,
        ["BERATER"] = 26,
        ["BERATERZ"] = 8,
        ["BUCHUNG"] = 27,
        ["DOKUDAT"] = 8
    };

    public static ImportFile ParseFile(string path)
    {
        ImportHeader? header = null;
        var records = new List<ImportRecord>();
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        for (var index = 0; index < lines.Length; index++)
        {
            if (string.IsNullOrWhiteSpace(lines[index]))
            {
                continue;
            }

            var lineNumber = index + 1;
            // Split always yields at least one element, so fields[0] exists even on a line without
            // ';'; trimming turns ' 12 ' into '12'.
            var fields = lines[index].Split(';').Select(x => x.Trim()).ToArray();
            try
            {
                if (!FieldCounts.TryGetValue(fields[0], out var count))
                {
                    throw new FormatException($"Unbekannte Satzart '{fields[0]}'.");
                }

                // Only too few fields fail; extra ones are kept, which DOKUDAT needs for its group
                // values. BERATERZ;101 has 2 of 8 fields and fails.
                if (fields.Length < count)
                {
                    throw new FormatException($"Satzart {fields[0]} braucht {count} Felder, gefunden {fields.Length}.");
                }

                // Before the header only KOPF passes, and after it only other kinds, so a data
                // line first or a second KOPF fails; an unknown kind is caught by the check above.
                if ((header is null) != (fields[0] == "KOPF"))
                {
                    throw new FormatException("Die Datei muss mit genau einem KOPF-Satz beginnen.");
                }

                if (header is null)
                {
                    header = ParseHeader(fields);
                }
                else
                {
                    records.Add(ParseRecord(lineNumber.ToString(CultureInfo.InvariantCulture), fields));
                }
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException or OverflowException)
            {
                throw new FormatException($"Importdatei Zeile {lineNumber}: {ex.Message}", ex);
            }
        }

        // An empty or all-blank file leaves header null and fails here, with no line number.
        return new ImportFile(header ?? throw new FormatException("Die Importdatei enthält keinen KOPF-Satz."), records);
    }

    private static ImportHeader ParseHeader(string[] f)
    {
        var function = f[4] switch
        {
            "I" => HeaderFunction.Insert,
            "U" => HeaderFunction.Update,
            "D" => HeaderFunction.Delete,
            _ => throw new FormatException($"Unbekannte Funktion '{f[4]}' im KOPF-Satz.")
        };
        // A sixth field that ParsingHelpers.IsDate rejects gives a null from date rather than an
        // error.
        return new ImportHeader(f[1], f[2], f[3], function, ParsingHelpers.IsDate(f[5]) ? ParsingHelpers.ParseDate(f[5]) : null);
    }

    /// <summary>
    /// The highest index used for each kind is one below its FieldCounts entry, so the length check
    /// in ParseFile keeps every access in range.
    /// </summary>
    private static ImportRecord ParseRecord(string sourceId, string[] f) => f[0] switch
    {
        "BERSTELL" => new AdvisoryOfficeRecord(
            sourceId, ParsingHelpers.ParseInt(f[1]), f[2], f[3], f[4], ParsingHelpers.ParseIntOrNull(f[5]),
            f[6], f[7], f[8], f[9], ParsingHelpers.ParseInt(f[10])),
        "BERATER" => new AdvisorRecord(
            sourceId, ParsingHelpers.ParseInt(f[1]), f[2], f[3], f[4], ParsingHelpers.ParseDate(f[5]), f[6],
            ParsingHelpers.ParseInt(f[7]), f[8], f[9], f[10], ParsingHelpers.ParseBool(f[11]), f[12], f[13],
            ParsingHelpers.ParseIntOrNull(f[14]), f[15], ParseInts(f, 16, 5), ParsingHelpers.ParseIntOrNull(f[21]),
            f[22], f[23], f[24], f[25]),
        "BERATERZ" => new AdvisorExtraRecord(
            sourceId, ParsingHelpers.ParseInt(f[1]), ParsingHelpers.ParseDate(f[2]), ParsingHelpers.ParseDate(f[3]),
            ParsingHelpers.ParseDateOrNull(f[4]), f[5], ParsingHelpers.ParseBool(f[6]), ParsingHelpers.ParseBool(f[7])),
        "BUCHUNG" => new BookingRecord(
            sourceId, f[1], ParsingHelpers.ParseDate(f[2]), ParsingHelpers.ParseDecimal(f[3]),
            ParsingHelpers.ParseDecimal(f[4]), ParsingHelpers.ParseInt(f[5]), ParsingHelpers.ParseIntOrNull(f[6]),
            ParsingHelpers.ParseIntOrNull(f[7]), ParsingHelpers.ParseBool(f[8]), ParsingHelpers.ParseInt(f[9]),
            ParsingHelpers.ParseInt(f[10]), ParseInts(f, 11, 9), ParsingHelpers.ParseDecimal(f[20]),
            ParsingHelpers.ParseDecimal(f[21]), ParsingHelpers.ParseDecimalOrNull(f[22]),
            ParsingHelpers.ParseDecimalOrNull(f[23]), f[24], ParsingHelpers.ParseDate(f[25]), f[26]),
        "DOKUDAT" => new ShortDocumentationRecord(
            sourceId, ParsingHelpers.ParseInt(f[1]), ParsingHelpers.ParseInt(f[2]), ParsingHelpers.ParseInt(f[3]),
            ParsingHelpers.ParseInt(f[4]), f[5], ParsingHelpers.ParseInt(f[6]), ParsingHelpers.ParseInt(f[7]),
            // Every field after the advisory type is the value of the next group letter, from A.
            f.Skip(8).Select((value, i) => (Group: (char)('A' + i), Value: ParsingHelpers.ParseIntOrNull(value)))
                .ToDictionary(x => x.Group, x => x.Value)),
        _ => throw new FormatException($"Unbekannte Satzart '{f[0]}'.")
    };

    /// <summary>
    /// Returns exactly count values, because the length check guarantees the fields exist; BERATER
    /// takes fields 16 to 20, BUCHUNG fields 11 to 19.
    /// </summary>
    private static int?[] ParseInts(string[] f, int start, int count)
        => f.Skip(start).Take(count).Select(ParsingHelpers.ParseIntOrNull).ToArray();
}
