/*
 * Runs PeltenixImportService on fresh copies of the stub database and checks the statistics, the
 * verification counts and the rows read back through Stubs.Rows. Most tests first import the stub
 * export, then a second file built with WriteExport, to see how an Insert, Update or Delete header
 * acts on existing data.
 */
using BravaRix.Core;

namespace BravaRix.Tests;

public class PeltenixImportServiceTests
{
    /// <summary>
    /// The {0} placeholder fills both the booking date and field 25, giving a 27-field BUCHUNG
    /// line.
    /// </summary>
    private const string Booking = "BUCHUNG;JM;{0};9,30;11,15;1;2025;17;N;10;101;1;;;;;;;;;52,00;40,00;;;E;{0};08:15";

    private static ImportResult Import(string exportFile, string folder)
        => new PeltenixImportService().Import(new ImportRequest(exportFile, folder));

    [Fact]
    public void Import_StubExport_WritesEveryTableAndRecomputesTheCase()
    {
        var folder = Stubs.CopyDatabase();

        var result = Import(Stubs.ExportFile, folder);

        Assert.Equal("BV4711", result.Traeger);
        var s = result.Statistics;
        Assert.Equal((2, 2, 2, 3, 1, 2, 4), (s.AdvisoryOfficesInserted, s.AdvisorsInserted, s.AdvisorExtrasInserted, s.BookingsAppended, s.CasesInserted, s.ClientsInserted, s.ShortDocumentationRowsInserted));
        Assert.Equal(new ImportVerification(1, 2, 2, 2, 3, 2, 4), result.Verification);

        var office = Stubs.Rows(folder, "BERSTELL")[1];
        Assert.Equal(("BV4711", 2, "Beratungsstelle Süd", 12), (office["TRAEGER"], office["NR"], office["BEZEICHN"], office["GEBIET"]));
        var advisor = Stubs.Rows(folder, "BERATER")[0];
        Assert.Equal(("Müller", Stubs.Date("15.04.1970"), false), (advisor["FAMNAME"], advisor["GEBDATUM"], advisor["AKTIV"]));
        Assert.Equal(new object[] { 1, 2, 3, 4, 5 }, new[] { "BERUFSGRP", "BERUFSGRP2", "BERUFSGRP3", "BERUFSGRP4", "BERUFSGRP5" }.Select(x => advisor[x]));
        var booking = Stubs.Rows(folder, "BUCHUNG")[0];
        Assert.Equal((1.75m, 91.00m, 70.00m, 2, 1), (booking["STUNDEN"], booking["BETRAG"], booking["BETRAGBUND"], booking["KLIENT"], booking["BERATUNG"]));
        var fall = Stubs.Rows(folder, "FALL").Single();
        // 2.75 hours and 143.00 are sums over the case's bookings; the first booking checked above
        // contributes 1.75 and 91.00.
        Assert.Equal((2025, 17, 101, 1, 2, 2.75m, 143.00m), (fall["AUFNJAHR"], fall["LFDNR"], fall["BERATER"], fall["BERATART"], fall["ANZKLIENT"], fall["GESSTUNDEN"], fall["GESBETRAG"]));
        Assert.Equal((Stubs.Date("03.11.2025"), Stubs.Date("10.11.2025"), null), (fall["BERATBEGIN"], fall["LETZTBERAT"], fall["BERATENDE"]));
        var documentation = Stubs.Rows(folder, "DOKUDAT").Where(x => Equals(x["KLIENT"], 1)).Select(x => (x["GRUPPE"], x["FELD"]));
        // Client 1 ends up with rows for groups A and C only, in that order.
        Assert.Equal(new[] { ((object?)"A", (object?)3), ("C", 5) }, documentation);
    }

    [Fact]
    public void Import_SameFileTwice_UpdatesOfficesAdvisorsAndExtras()
    {
        var folder = Stubs.CopyDatabase();
        Import(Stubs.ExportFile, folder);

        var s = Import(Stubs.ExportFile, folder).Statistics;

        // The second run finds offices, advisors, extras and the case already present, so they are
        // updated and none inserted.
        Assert.Equal((0, 2, 0, 2, 0, 2, 0, 1), (s.AdvisoryOfficesInserted, s.AdvisoryOfficesUpdated, s.AdvisorsInserted, s.AdvisorsUpdated, s.AdvisorExtrasInserted, s.AdvisorExtrasUpdated, s.CasesInserted, s.CasesUpdated));
        // All four documentation rows are replaced and inserted again, which leaves DOKUDAT at
        // four rows below.
        Assert.Equal((2, 4, 4), (s.ClientsUpdated, s.ShortDocumentationRowsReplaced, s.ShortDocumentationRowsInserted));
        Assert.Equal(2, Stubs.Rows(folder, "BERSTELL").Count);
        Assert.Equal(4, Stubs.Rows(folder, "DOKUDAT").Count);
    }

    [Fact]
    public void Import_UpdateHeader_ReplacesBookingsFromTheFromDateOnly()
    {
        var folder = Stubs.CopyDatabase();
        Import(Stubs.ExportFile, folder);

        // With from date 10.11.2025, bookings on or after it give way to the file's one booking of
        // 20.11.2025, while 03.11.2025 stays.
        Import(Stubs.WriteExport("KOPF;PELTENIX;5.2;N;U;10.11.2025", string.Format(Booking, "20.11.2025")), folder);

        var dates = Stubs.Rows(folder, "BUCHUNG").Select(x => x["DATUM"]);
        Assert.Equal(new object[] { Stubs.Date("03.11.2025"), Stubs.Date("20.11.2025") }, dates);
        // 3.5 hours is the 1.75 left on 03.11.2025, as the next test shows, plus 1.75 from the new
        // booking.
        Assert.Equal(3.5m, Stubs.Rows(folder, "FALL").Single()["GESSTUNDEN"]);
    }

    [Fact]
    public void Import_UpdateHeaderWithNoRecordsForACase_RecomputesItFromTheBookingsLeft()
    {
        var folder = Stubs.CopyDatabase();
        Import(Stubs.ExportFile, folder);

        // A header with no records still removes bookings from the from date on, and the case is
        // summed again from what remains.
        Import(Stubs.WriteExport("KOPF;PELTENIX;5.2;N;U;10.11.2025"), folder);

        var fall = Stubs.Rows(folder, "FALL").Single();
        Assert.Equal((1.75m, 91.00m, Stubs.Date("03.11.2025")), (fall["GESSTUNDEN"], fall["GESBETRAG"], fall["LETZTBERAT"]));
    }

    [Fact]
    public void Import_UpdateHeaderWithoutFromDate_ThrowsAndWritesNothing()
    {
        var folder = Stubs.CopyDatabase();
        Import(Stubs.ExportFile, folder);
        // Every file's bytes are kept so that any partial write shows up in the comparison below.
        var before = Directory.GetFiles(folder).ToDictionary(x => x, File.ReadAllBytes);

        // An Update header with an empty from date makes Import throw before any file changes.
        var export = Stubs.WriteExport("KOPF;PELTENIX;5.2;N;U;", string.Format(Booking, "20.11.2025"));
        Assert.Throws<InvalidOperationException>(() => Import(export, folder));

        Assert.All(before, file => Assert.Equal(file.Value, File.ReadAllBytes(file.Key)));
    }

    [Fact]
    public void Import_DeleteHeader_ClearsCaseDataButKeepsOfficesAndAdvisors()
    {
        var folder = Stubs.CopyDatabase();
        Import(Stubs.ExportFile, folder);

        var verification = Import(Stubs.WriteExport("KOPF;PELTENIX;5.2;N;D;"), folder).Verification;

        // Offices, advisors and extras keep their two rows; the four other counts drop to zero.
        Assert.Equal(new ImportVerification(0, 2, 2, 2, 0, 0, 0), verification);
        Assert.Empty(Stubs.Rows(folder, "BUCHUNG"));
    }

    [Fact]
    public void DbfTable_AppendedUpdatedAndDeletedRows_StaySoAfterReopening()
    {
        var folder = Stubs.CopyDatabase();
        var path = Path.Combine(folder, "KLIENT.DBF");
        using (var table = DbfTable.Open(path))
        {
            var first = table.Append(new Dictionary<string, object?> { ["KLIENTNR"] = 1, ["GESCHLECHT"] = "W" });
            table.Append(new Dictionary<string, object?> { ["KLIENTNR"] = 2 });
            table.Append(new Dictionary<string, object?> { ["KLIENTNR"] = 3 });
            table.Update(first, new Dictionary<string, object?> { ["GESCHLECHT"] = "M" });
            // Row 2 is marked deleted and no longer shows up once the file is reopened below.
            table.MarkDeleted(x => Equals(x["KLIENTNR"], 2));
            // KLIENTNR is three digits wide; cutting 1234 would store 123.
            Assert.Throws<InvalidOperationException>(() => table.Append(new Dictionary<string, object?> { ["KLIENTNR"] = 1234 }));
        }

        var rows = Stubs.Rows(folder, "KLIENT");
        Assert.Equal(new object[] { 1, 3 }, rows.Select(x => x["KLIENTNR"]));
        Assert.Equal("M", rows[0]["GESCHLECHT"]);
    }

    [Theory]
    [InlineData("BERATERZ;101;01.01.2024;01.03.2010;;F;N;J", 1)]
    [InlineData("KOPF;PELTENIX;5.2;N;X;", 1)]
    [InlineData("KOPF;PELTENIX;5.2;N;I;\nBERSTELL;1;Nord;;;;;;;;elf", 2)]
    [InlineData("KOPF;PELTENIX;5.2;N;I;\n\nFALL;1", 3)]
    [InlineData("KOPF;PELTENIX;5.2;N;I;\nBERATERZ;101", 2)]
    public void ParseFile_InvalidLine_FailsWithItsLineNumber(string text, int lineNumber)
    {
        // Splitting on '\n' writes each case as separate lines, empty ones included.
        var export = Stubs.WriteExport(text.Split('\n'));

        var error = Assert.Throws<FormatException>(() => PeltenixImportParser.ParseFile(export));

        Assert.StartsWith($"Importdatei Zeile {lineNumber}:", error.Message);
    }
}
