/*
 * Reads and edits a dBASE-style table file in place, with text in code page 1252. Open reads the
 * 32-byte-based header and field descriptors, then loads every record into memory as a DbfRow,
 * keeping both the raw bytes and the parsed values. Update, Append and MarkDeleted write their
 * changes straight to the open stream and flush. Each of them then refreshes the header's
 * last-update date, so the in-memory rows and the file stay in step while the table is open.
 */
using System.Globalization;
using System.Text;

namespace BravaRix.Core;

/// <summary>
/// Describes one column. Offset is the column's first byte within a record, counted from the
/// deletion-flag byte at 0.
/// </summary>
public sealed class DbfField
{
    public required string Name { get; init; }
    public required char Type { get; init; }
    public required int Length { get; init; }
    public required int DecimalCount { get; init; }
    public required int Offset { get; init; }
}

/// <summary>
/// One record as loaded. FileOffset points at its deletion-flag byte, and RawRecord holds the whole
/// record including that flag.
/// </summary>
public sealed class DbfRow
{
    public required int Index { get; init; }
    public required long FileOffset { get; init; }
    public required byte[] RawRecord { get; set; }
    public required Dictionary<string, object?> Values { get; init; }
    public bool Deleted { get; set; }
}

public sealed class DbfTable : IDisposable
{
    /// <summary>
    /// Registering the code-pages provider lets Encoding.GetEncoding(1252) work on .NET Core. The
    /// static constructor runs before the instance field initializer that asks for it.
    /// </summary>
    static DbfTable()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
    private readonly Encoding _encoding = Encoding.GetEncoding(1252);
    private readonly FileStream _stream;
    private readonly List<DbfRow> _rows = new();

    private DbfTable(string path, FileStream stream, byte version, int headerLength, int recordLength, IReadOnlyList<DbfField> fields)
    {
        Path = path;
        _stream = stream;
        Version = version;
        HeaderLength = headerLength;
        RecordLength = recordLength;
        Fields = fields;
    }

    public string Path { get; }
    public byte Version { get; }
    public int HeaderLength { get; }
    public int RecordLength { get; }
    public int RecordCount { get; private set; }
    public IReadOnlyList<DbfField> Fields { get; }
    /// <summary>
    /// Builds a new filtered list on each access, so callers get a snapshot without deleted rows.
    /// </summary>
    public IReadOnlyList<DbfRow> Rows => _rows.Where(x => !x.Deleted).ToList();

    public static DbfTable Open(string path, bool readOnly = false)
    {
        var access = readOnly ? FileAccess.Read : FileAccess.ReadWrite;
        // Read-write opens let other processes read but not write. Read-only opens tolerate other
        // writers.
        var share = readOnly ? FileShare.ReadWrite : FileShare.Read;
        var stream = new FileStream(path, FileMode.Open, access, share);
        // The stream is closed again when the header or a row can't be read, so a bad file is not
        // left open and locked.
        try
        {
            using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
            stream.Position = 0;
            var version = reader.ReadByte();
            // Header layout read here: a record count as Int32 at byte 4, then header length and
            // record length as Int16 at bytes 8 and 10.
            stream.Position = 4;
            var recordCount = reader.ReadInt32();
            var headerLength = reader.ReadInt16();
            var recordLength = reader.ReadInt16();
            stream.Position = 32;
            var fields = new List<DbfField>();
            // Starts at 1 because byte 0 of each record is the deletion flag. With field lengths
            // 10 and 8, the offsets come out as 1 and 11.
            var offset = 1;
            while (true)
            {
                // A 0x0D byte ends the descriptor list. At end of file ReadByte returns -1, so
                // ReadExactly throws and the catch closes the stream.
                var first = stream.ReadByte();
                if (first == 0x0D)
                {
                    break;
                }
                var rest = new byte[31];
                stream.ReadExactly(rest, 0, rest.Length);
                var full = new byte[11];
                full[0] = (byte)first;
                // The 11-byte name is the first byte plus rest[0..9]. The type is descriptor byte
                // 11, the length byte 16 and the decimal count byte 17.
                Array.Copy(rest, 0, full, 1, 10);
                var name = Encoding.ASCII.GetString(full).TrimEnd('\0', ' ');
                var type = (char)rest[10];
                var len = rest[15];
                var dec = rest[16];
                fields.Add(new DbfField { Name = name, Type = type, Length = len, DecimalCount = dec, Offset = offset });
                offset += len;
            }
            var table = new DbfTable(path, stream, version, headerLength, recordLength, fields) { RecordCount = recordCount };
            table.ReadRows();
            return table;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public void Dispose() => _stream.Dispose();

    public DbfRow? FindRow(Func<Dictionary<string, object?>, bool> predicate)
        => _rows.FirstOrDefault(x => !x.Deleted && predicate(x.Values));

    /// <summary>
    /// Lazy: the predicate and the deleted check run only when the result is enumerated.
    /// </summary>
    public IEnumerable<DbfRow> FindRows(Func<Dictionary<string, object?>, bool> predicate)
        => _rows.Where(x => !x.Deleted && predicate(x.Values));

    public void Update(DbfRow row, IReadOnlyDictionary<string, object?> values)
    {
        // The change is built on copies so RawRecord and Values are replaced only after the write
        // to disk.
        var updated = (byte[])row.RawRecord.Clone();
        var updatedValues = new Dictionary<string, object?>();
        foreach (var pair in values)
        {
            // Matches by exact, case-sensitive name and throws InvalidOperationException for an
            // unknown key, before anything is written.
            var field = Fields.First(x => x.Name == pair.Key);
            WriteField(updated, field, pair.Value);
            // Stored values are normalized so the in-memory Values look like what ReadValues would
            // give for the same bytes.
            updatedValues[pair.Key] = NormalizeValue(field, pair.Value);
        }

        _stream.Position = row.FileOffset;
        _stream.Write(updated, 0, updated.Length);
        _stream.Flush();
        row.RawRecord = updated;
        foreach (var pair in updatedValues)
        {
            row.Values[pair.Key] = pair.Value;
        }
        UpdateHeaderDate();
    }

    public DbfRow Append(IReadOnlyDictionary<string, object?> values)
    {
        var raw = new byte[RecordLength];
        // Filling every byte with spaces leaves the deletion flag unset and blanks any column not
        // set by a field.
        raw[0] = 0x20;
        for (var i = 1; i < raw.Length; i++) raw[i] = 0x20;
        foreach (var field in Fields)
        {
            values.TryGetValue(field.Name, out var value);
            WriteField(raw, field, value);
        }

        // A new record goes right after the last one. With header 97, 3 records of length 20, it
        // lands at 157.
        var offset = HeaderLength + ((long)RecordCount * RecordLength);
        _stream.Position = offset;
        _stream.Write(raw, 0, raw.Length);
        // A 0x1A byte follows the new record. The next Append writes over it.
        _stream.WriteByte(0x1A);
        _stream.Flush();
        RecordCount += 1;
        // The count is written only after the record bytes are on disk.
        WriteRecordCount();
        UpdateHeaderDate();
        var row = new DbfRow { Index = RecordCount - 1, FileOffset = offset, RawRecord = raw, Values = ReadValues(raw), Deleted = false };
        _rows.Add(row);
        return row;
    }

    public int MarkDeleted(Func<Dictionary<string, object?>, bool> predicate)
    {
        var deleted = 0;
        // Writes '*' into each matching record's flag byte. RawRecord is left as it was.
        foreach (var row in _rows.Where(x => !x.Deleted && predicate(x.Values)))
        {
            _stream.Position = row.FileOffset;
            _stream.WriteByte((byte)'*');
            row.Deleted = true;
            deleted++;
        }
        _stream.Flush();
        if (deleted > 0)
        {
            UpdateHeaderDate();
        }
        return deleted;
    }

    private void ReadRows()
    {
        for (var i = 0; i < RecordCount; i++)
        {
            var raw = new byte[RecordLength];
            var offset = HeaderLength + ((long)i * RecordLength);
            _stream.Position = offset;
            _stream.ReadExactly(raw, 0, raw.Length);
            // Only '*' counts as deleted. Deleted rows are still loaded so their Index and
            // FileOffset stay valid.
            var deleted = raw[0] == (byte)'*';
            _rows.Add(new DbfRow
            {
                Index = i,
                FileOffset = offset,
                RawRecord = raw,
                Values = ReadValues(raw),
                Deleted = deleted
            });
        }
    }

    private Dictionary<string, object?> ReadValues(byte[] raw)
    {
        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in Fields)
        {
            var data = new byte[field.Length];
            Array.Copy(raw, field.Offset, data, 0, data.Length);
            dict[field.Name] = ReadField(field, data);
        }
        return dict;
    }

    private object? ReadField(DbfField field, byte[] data)
    {
        var text = _encoding.GetString(data);
        return field.Type switch
        {
            'C' => text.TrimEnd(),
            'N' => ParseNumeric(text),
            'D' => ParseDate(text),
            'L' => ParseLogical(text),
            'M' => null,
            _ => text.TrimEnd()
        };
    }

    private static object? ParseNumeric(string text)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // "12.50" becomes decimal 12.50 and "42" becomes int 42. "9999999999" overflows int and
        // falls through to decimal. Non-numeric text makes decimal.Parse throw FormatException.
        if (trimmed.Contains('.')) return decimal.Parse(trimmed, CultureInfo.InvariantCulture);
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
        return decimal.Parse(trimmed, CultureInfo.InvariantCulture);
    }

    private static object? ParseDate(string text)
    {
        var trimmed = text.Trim();
        // Blank or short text gives null. Eight characters not in yyyyMMdd form make ParseExact
        // throw FormatException.
        if (trimmed.Length != 8) return null;
        return DateOnly.ParseExact(trimmed, "yyyyMMdd", CultureInfo.InvariantCulture);
    }

    private static object? ParseLogical(string text)
    {
        var upper = text.Trim().ToUpperInvariant();
        return upper switch
        {
            "Y" or "J" or "T" => true,
            "N" or "F" => false,
            _ => null
        };
    }

    private void WriteField(byte[] raw, DbfField field, object? value)
    {
        var span = raw.AsSpan(field.Offset, field.Length);
        span.Fill((byte)' ');
        var text = FormatField(field, value);
        var bytes = _encoding.GetBytes(text);
        // CopyTo throws ArgumentException if the encoded text is longer than the column. This can
        // happen for an 8-character date in a narrower D field.
        bytes.CopyTo(span);
    }

    private string FormatField(DbfField field, object? value)
    {
        if (field.Type == 'M')
        {
            return string.Empty.PadLeft(field.Length);
        }
        if (value is null)
        {
            // A null logical is written as '?', which ParseLogical reads back as null.
            return field.Type == 'L' ? "?" : string.Empty.PadLeft(field.Length);
        }

        return field.Type switch
        {
            'C' => Fit(value.ToString() ?? string.Empty, field.Length, leftAlign: true),
            'N' => Fit(FormatNumeric(field, value), field.Length, leftAlign: false),
            'D' => value switch
            {
                DateOnly d => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                DateTime dt => DateOnly.FromDateTime(dt).ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                _ => string.Empty.PadLeft(field.Length)
            },
            'L' => (bool)value ? "T" : "F",
            _ => Fit(value.ToString() ?? string.Empty, field.Length, leftAlign: true)
        };
    }

    private static string FormatNumeric(DbfField field, object value)
    {
        // With DecimalCount 2, decimal 3.14159 becomes "3.14". Fit then pads it left, so a width
        // of 8 gives "    3.14".
        var format = $"F{field.DecimalCount}";
        return value switch
        {
            decimal m => m.ToString(format, CultureInfo.InvariantCulture),
            double d => d.ToString(format, CultureInfo.InvariantCulture),
            float f => f.ToString(format, CultureInfo.InvariantCulture),
            int i => field.DecimalCount > 0
                ? i.ToString(format, CultureInfo.InvariantCulture)
                : i.ToString(CultureInfo.InvariantCulture),
            long l => field.DecimalCount > 0
                ? l.ToString(format, CultureInfo.InvariantCulture)
                : l.ToString(CultureInfo.InvariantCulture),
            _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(format, CultureInfo.InvariantCulture)
        };
    }

    private static string Fit(string value, int length, bool leftAlign)
    {
        // Too-long text is cut from the right. A too-long number throws instead, since cutting
        // 12345 to "123" in a 3-wide N field would store another value.
        if (!leftAlign && value.Length > length)
        {
            throw new InvalidOperationException($"Der Wert {value} passt nicht in ein Zahlenfeld mit {length} Stellen.");
        }
        var trimmed = value.Length > length ? value[..length] : value;
        return leftAlign ? trimmed.PadRight(length) : trimmed.PadLeft(length);
    }

    private object? NormalizeValue(DbfField field, object? value)
        => value is DateTime dt && field.Type == 'D' ? DateOnly.FromDateTime(dt) : value;

    private void WriteRecordCount()
    {
        _stream.Position = 4;
        // Writes the Int32 count back to header byte 4, where Open read it. The caller flushes
        // through UpdateHeaderDate.
        var bytes = BitConverter.GetBytes(RecordCount);
        _stream.Write(bytes, 0, bytes.Length);
    }

    private void UpdateHeaderDate()
    {
        var now = DateTime.Now;
        _stream.Position = 1;
        // The date is stored as three bytes: the year minus 1900, then the month and the day.
        _stream.WriteByte((byte)(now.Year - 1900));
        _stream.WriteByte((byte)now.Month);
        _stream.WriteByte((byte)now.Day);
        _stream.Flush();
    }
}
