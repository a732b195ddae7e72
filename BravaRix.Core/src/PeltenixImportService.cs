/*
 * Imports a parsed exchange file into a folder of DBF tables, scoping every row by the TRAEGER
 * value read from BERSYS.DBF. Import opens the tables, applies the header's update or delete mode,
 * then walks the records in file order: it upserts offices, advisors and advisor extras, appends
 * bookings and replaces short documentation for clients. Cases touched by dropped bookings, new
 * bookings or short documentation are collected as CaseKey values. After all records are applied,
 * each collected case gets its FALL row rebuilt from the BUCHUNG, KLIENT and DOKUDAT rows present
 * at that point. Counters, up to five sample lines per category and the final row count of each
 * table are returned, and the private helpers normalise loosely typed field values for matching
 * and totals.
 */
namespace BravaRix.Core;

public sealed class PeltenixImportService
{
    public ImportResult Import(ImportRequest request)
    {
        // The header is checked before any table is opened, so a U header without a from date
        // fails without touching the database.
        var importFile = PeltenixImportParser.ParseFile(request.ImportFilePath);
        if (importFile.Header.Function == HeaderFunction.Update && importFile.Header.FromDate is null)
        {
            throw new InvalidOperationException("Header function U requires a from date.");
        }

        var statistics = new ImportStatistics();
        var details = new ImportDetails();

        using var bersys = DbfTable.Open(Path.Combine(request.DatabaseFolderPath, "BERSYS.DBF"), false);
        // Single() throws unless BERSYS.DBF holds exactly one row; a null or blank BUNDKEY falls
        // through to the empty string and is rejected below.
        var traeger = bersys.Rows.Single().Values["BUNDKEY"]?.ToString()?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(traeger))
        {
            throw new InvalidOperationException("Could not determine TRAEGER from BERSYS.DBF.");
        }

        // These using declarations keep every table open until Import returns, so the case rebuild
        // at the end still sees the rows appended or marked deleted by earlier steps.
        using var advisoryOffices = DbfTable.Open(Path.Combine(request.DatabaseFolderPath, "BERSTELL.DBF"), false);
        using var advisors = DbfTable.Open(Path.Combine(request.DatabaseFolderPath, "BERATER.DBF"), false);
        using var advisorExtras = DbfTable.Open(Path.Combine(request.DatabaseFolderPath, "BERATERZ.DBF"), false);
        using var cases = DbfTable.Open(Path.Combine(request.DatabaseFolderPath, "FALL.DBF"), false);
        using var bookings = DbfTable.Open(Path.Combine(request.DatabaseFolderPath, "BUCHUNG.DBF"), false);
        using var clients = DbfTable.Open(Path.Combine(request.DatabaseFolderPath, "KLIENT.DBF"), false);
        using var shortDocumentation = DbfTable.Open(Path.Combine(request.DatabaseFolderPath, "DOKUDAT.DBF"), false);

        // CaseKey is a record struct with value equality, so a case hit by many bookings or
        // records is rebuilt only once.
        var affectedCases = new HashSet<CaseKey>();

        // Update mode drops every booking on or after the header's from date before appending the
        // new ones. Bookings with no date or an earlier date stay. The cases of the dropped bookings
        // are recalculated too, even when the file holds no records for them.
        if (importFile.Header.Function == HeaderFunction.Update)
        {
            var fromDate = importFile.Header.FromDate!.Value;
            // One predicate serves both the scan and the deletion, so the keys gathered come from
            // exactly the rows that MarkDeleted then removes.
            Func<Dictionary<string, object?>, bool> replaced = values =>
                values["DATUM"] is DateOnly date && date >= fromDate;
            foreach (var booking in bookings.FindRows(replaced))
            {
                // A dropped booking with a BERATSTELL that cannot be read as an int, or with no
                // JAHR or LFDNR, is still deleted but adds no case.
                if (ToNullableInt(booking.Values["BERATSTELL"]) is int advisoryOfficeNumber
                    && TryCreateCaseKey(traeger, advisoryOfficeNumber, ToNullableInt(booking.Values["JAHR"]), ToNullableInt(booking.Values["LFDNR"]), out var key))
                {
                    affectedCases.Add(key);
                }
            }

            bookings.MarkDeleted(replaced);
        }

        // Delete mode empties FALL, BUCHUNG, KLIENT and DOKUDAT before any record is applied,
        // while the office, advisor and advisor extra tables keep their rows and are only
        // upserted. Only cases reached by the file's records get a FALL row back.
        if (importFile.Header.Function == HeaderFunction.Delete)
        {
            cases.MarkDeleted(_ => true);
            bookings.MarkDeleted(_ => true);
            clients.MarkDeleted(_ => true);
            shortDocumentation.MarkDeleted(_ => true);
        }

        // Records are applied in file order, so a later record for the same office or advisor
        // overwrites an earlier one. A record type the switch does not list is skipped.
        foreach (var record in importFile.Records)
        {
            switch (record)
            {
                case AdvisoryOfficeRecord advisoryOffice:
                    if (UpsertAdvisoryOffice(advisoryOffices, advisoryOffice, traeger))
                    {
                        statistics.AdvisoryOfficesInserted++;
                        AddSample(details.AdvisoryOfficeSamples, $"Neu Beratungsstelle {advisoryOffice.Number}: {advisoryOffice.Name}");
                    }
                    else
                    {
                        statistics.AdvisoryOfficesUpdated++;
                        AddSample(details.AdvisoryOfficeSamples, $"Aktualisiert Beratungsstelle {advisoryOffice.Number}: {advisoryOffice.Name}");
                    }

                    break;
                case AdvisorRecord advisor:
                    if (UpsertAdvisor(advisors, advisor, traeger))
                    {
                        statistics.AdvisorsInserted++;
                        AddSample(details.AdvisorSamples, $"Neu Berater {advisor.Number}: {advisor.LastName}, {advisor.FirstName}");
                    }
                    else
                    {
                        statistics.AdvisorsUpdated++;
                        AddSample(details.AdvisorSamples, $"Aktualisiert Berater {advisor.Number}: {advisor.LastName}, {advisor.FirstName}");
                    }

                    break;
                case AdvisorExtraRecord advisorExtra:
                    if (UpsertAdvisorExtra(advisorExtras, advisorExtra, traeger))
                    {
                        statistics.AdvisorExtrasInserted++;
                        AddSample(details.AdvisorExtraSamples, $"Neu Zusatzdaten Berater {advisorExtra.AdvisorNumber} ab {advisorExtra.ValidFrom:dd.MM.yyyy}");
                    }
                    else
                    {
                        statistics.AdvisorExtrasUpdated++;
                        AddSample(details.AdvisorExtraSamples, $"Aktualisiert Zusatzdaten Berater {advisorExtra.AdvisorNumber} ab {advisorExtra.ValidFrom:dd.MM.yyyy}");
                    }

                    break;
                case BookingRecord booking:
                    AppendBooking(bookings, booking, traeger);
                    statistics.BookingsAppended++;
                    AddSample(details.BookingSamples, $"Buchung {booking.ActivityDate:dd.MM.yyyy} BS {booking.AdvisoryOfficeNumber} Fall {booking.CaseYear?.ToString() ?? "-"}/{booking.CaseNumber?.ToString() ?? "-"} Berater {booking.AdvisorNumber}");
                    // A booking without both a case year and a case number is stored but does not
                    // trigger a case rebuild.
                    if (TryCreateCaseKey(traeger, booking.AdvisoryOfficeNumber, booking.CaseYear, booking.CaseNumber, out var key))
                    {
                        affectedCases.Add(key);
                    }

                    break;
                case ShortDocumentationRecord shortDocumentationRecord:
                    // The local name replaced here holds the tuple from ReplaceShortDocumentation
                    // and is unrelated to the update-mode predicate above.
                    var replaced = ReplaceShortDocumentation(clients, shortDocumentation, shortDocumentationRecord, traeger);
                    statistics.ClientsInserted += replaced.ClientsInserted;
                    statistics.ClientsUpdated += replaced.ClientsUpdated;
                    statistics.ShortDocumentationRowsReplaced += replaced.Deleted;
                    statistics.ShortDocumentationRowsInserted += replaced.Inserted;
                    AddSample(details.ClientSamples, $"{(replaced.ClientsInserted > 0 ? "Neu" : "Aktualisiert")} Klient Fall {shortDocumentationRecord.CaseYear}/{shortDocumentationRecord.CaseNumber} Klient {shortDocumentationRecord.ClientNumber}");
                    AddSample(details.ShortDocumentationSamples, $"Kurzdoku Fall {shortDocumentationRecord.CaseYear}/{shortDocumentationRecord.CaseNumber} Klient {shortDocumentationRecord.ClientNumber}: gelöscht {replaced.Deleted}, eingefügt {replaced.Inserted}");
                    // Short documentation records carry the case year and number directly, so
                    // their case is always added without going through TryCreateCaseKey.
                    affectedCases.Add(new CaseKey(traeger, shortDocumentationRecord.AdvisoryOfficeNumber, shortDocumentationRecord.CaseYear, shortDocumentationRecord.CaseNumber));
                    break;
            }
        }

        // Sorting by year, then number, then office fixes the order of rebuilds, which decides
        // which cases show up among the five samples.
        foreach (var caseKey in affectedCases.OrderBy(x => x.CaseYear).ThenBy(x => x.CaseNumber).ThenBy(x => x.AdvisoryOfficeNumber))
        {
            if (UpsertCase(cases, bookings, clients, shortDocumentation, caseKey))
            {
                statistics.CasesInserted++;
                AddSample(details.CaseSamples, $"Neu Fall {caseKey.CaseYear}/{caseKey.CaseNumber} BS {caseKey.AdvisoryOfficeNumber}");
            }
            else
            {
                statistics.CasesUpdated++;
                AddSample(details.CaseSamples, $"Aktualisiert Fall {caseKey.CaseYear}/{caseKey.CaseNumber} BS {caseKey.AdvisoryOfficeNumber}");
            }
        }

        // The verification counts are read after every change, so they reflect the tables as the
        // import leaves them.
        var verification = new ImportVerification(
            cases.Rows.Count,
            advisoryOffices.Rows.Count,
            advisors.Rows.Count,
            advisorExtras.Rows.Count,
            bookings.Rows.Count,
            clients.Rows.Count,
            shortDocumentation.Rows.Count);

        return new ImportResult(statistics, verification, traeger, details);
    }

    /// <summary>
    /// Identifies one case by TRAEGER, office, year and running number, the same four fields
    /// UpsertCase uses to locate FALL, BUCHUNG, KLIENT and DOKUDAT rows.
    /// </summary>
    private readonly record struct CaseKey(string Traeger, int AdvisoryOfficeNumber, int CaseYear, int CaseNumber);

    /// <summary>
    /// Returns true when a new row was appended and false when the row with the same NR under this
    /// TRAEGER was overwritten. Every listed column is written in both cases.
    /// </summary>
    private static bool UpsertAdvisoryOffice(DbfTable table, AdvisoryOfficeRecord record, string traeger)
    {
        var values = new Dictionary<string, object?>
        {
            ["TRAEGER"] = traeger,
            ["NR"] = record.Number,
            ["BEZEICHN"] = record.Name,
            ["BEZEICHN2"] = record.Address,
            ["BEZEICHN3"] = record.PostalCodeAndCity,
            ["BLZ"] = record.BankCode,
            ["BANK"] = record.BankName,
            ["BANKKTONR"] = record.BankAccount,
            ["GEBIET"] = record.AreaCode,
            ["BIC"] = record.Bic,
            ["IBAN"] = record.Iban
        };

        var existing = table.FindRow(x => EqualsInt(x["NR"], record.Number) && StringEquals(x["TRAEGER"], traeger));
        if (existing is null)
        {
            table.Append(values);
            return true;
        }

        table.Update(existing, values);
        return false;
    }

    /// <summary>
    /// Matches on NR and TRAEGER like the office upsert, but always writes AKTIV as false, on
    /// insert and on update alike.
    /// </summary>
    private static bool UpsertAdvisor(DbfTable table, AdvisorRecord record, string traeger)
    {
        var values = new Dictionary<string, object?>
        {
            ["NR"] = record.Number,
            ["TRAEGER"] = traeger,
            ["AKTIV"] = false,
            ["TITEL"] = record.Title,
            ["VORNAME"] = record.FirstName,
            ["FAMNAME"] = record.LastName,
            ["GEBDATUM"] = record.BirthDate,
            ["STRASSE"] = record.Street,
            ["PLZ"] = record.PostalCode,
            ["ORT"] = record.City,
            ["TELEFON1"] = record.Phone1,
            ["TELEFON2"] = record.Phone2,
            ["PRAKTIKANT"] = record.Trainee,
            ["FAHRT_BUND"] = record.TravelExpenseMode,
            ["MW_PFLICHT"] = record.VatMode,
            ["SOZVERSNR"] = record.SocialInsuranceNumber,
            ["GESCHLECHT"] = record.Gender,
            ["BERUFSGRP"] = record.OccupationGroups.ElementAtOrDefault(0),
            ["BERUFSGRP2"] = record.OccupationGroups.ElementAtOrDefault(1),
            ["BERUFSGRP3"] = record.OccupationGroups.ElementAtOrDefault(2),
            ["BERUFSGRP4"] = record.OccupationGroups.ElementAtOrDefault(3),
            ["BERUFSGRP5"] = record.OccupationGroups.ElementAtOrDefault(4),
            ["BLZ"] = record.BankCode,
            ["BIC"] = record.Bic,
            ["BANK"] = record.BankName,
            ["BANKKTONR"] = record.BankAccount,
            ["IBAN"] = record.Iban
        };

        var existing = table.FindRow(x => EqualsInt(x["NR"], record.Number) && StringEquals(x["TRAEGER"], traeger));
        if (existing is null)
        {
            table.Append(values);
            return true;
        }

        table.Update(existing, values);
        return false;
    }

    /// <summary>
    /// DATUM_VON is part of the match, so each ValidFrom date of an advisor becomes a separate row,
    /// and only a record with the same date overwrites an existing one.
    /// </summary>
    private static bool UpsertAdvisorExtra(DbfTable table, AdvisorExtraRecord record, string traeger)
    {
        var values = new Dictionary<string, object?>
        {
            ["TRAEGER"] = traeger,
            ["BERATER"] = record.AdvisorNumber,
            ["DATUM_VON"] = record.ValidFrom,
            ["EINTRITT"] = record.EntryDate,
            ["AUSTRITT"] = record.ExitDate,
            ["AART"] = record.EmploymentType,
            ["BEHINDERUN"] = record.Disabled,
            ["NIE_GERING"] = record.NeverMarginallyEmployed
        };

        var existing = table.FindRow(x => EqualsInt(x["BERATER"], record.AdvisorNumber) && StringEquals(x["TRAEGER"], traeger) && EqualsDate(x["DATUM_VON"], record.ValidFrom));
        if (existing is null)
        {
            table.Append(values);
            return true;
        }

        table.Update(existing, values);
        return false;
    }

    /// <summary>
    /// Derives the computed booking columns and appends one BUCHUNG row; bookings are never matched
    /// against existing rows, so importing a booking twice stores it twice.
    /// </summary>
    private static void AppendBooking(DbfTable table, BookingRecord record, string traeger)
    {
        // Missing topics count as 0, and KLIENT counts only the topics above zero. For example,
        // topics [3, null, 0, 5] become [3, 0, 0, 5], giving KLIENT 2 and BERATUNG 1.
        var clientTopics = record.ClientTopics.Select(x => x ?? 0).ToArray();
        var clientCount = clientTopics.Count(x => x > 0);
        // Only the first character of the setting is stored; the blank check comes first, so the
        // range never runs on an empty string.
        var clientSetting = string.IsNullOrWhiteSpace(record.ClientSetting) ? string.Empty : record.ClientSetting[..1];
        var hours = CalculateHours(record.TimeFrom, record.TimeTo);
        // For example, 1.75 hours at an internal rate of 40 gives BETRAG 70. The federal amount
        // uses the same hours with the federal rate.
        var internalAmount = hours * record.InternalRate;
        var federalAmount = hours * record.FederalRate;

        var values = new Dictionary<string, object?>
        {
            ["TRAEGER"] = traeger,
            ["PERSONAL"] = record.PersonalCode,
            ["DATUM"] = record.ActivityDate,
            ["BERATSTELL"] = record.AdvisoryOfficeNumber,
            ["ZEITVON"] = record.TimeFrom,
            ["ZEITBIS"] = record.TimeTo,
            ["STUNDEN"] = hours,
            ["KLIENT"] = clientCount,
            ["BERATUNG"] = clientCount > 0 ? 1 : 0,
            ["TAETIGKEIT"] = record.ActivityNumber,
            ["JAHR"] = record.CaseYear,
            ["LFDNR"] = record.CaseNumber,
            ["BERATER"] = record.AdvisorNumber,
            ["FAHRTSPES"] = record.TravelExpenseExempt ?? 0,
            ["FSP_SVPFLI"] = record.TravelExpenseTaxable ?? 0,
            ["STDSATZ"] = record.InternalRate,
            ["BETRAG"] = internalAmount,
            ["STDSATZBND"] = record.FederalRate,
            ["BETRAGBUND"] = federalAmount,
            ["BUNDVERR"] = "J",
            ["MWST"] = 0,
            ["BUCHDATUM"] = record.BookingDate,
            ["BUCHZEIT"] = record.BookingTime,
            ["EXT_K_SETT"] = clientSetting,
            ["K1_PROBLEM"] = clientTopics.ElementAtOrDefault(0),
            ["K2_PROBLEM"] = clientTopics.ElementAtOrDefault(1),
            ["K3_PROBLEM"] = clientTopics.ElementAtOrDefault(2),
            ["K4_PROBLEM"] = clientTopics.ElementAtOrDefault(3),
            ["K5_PROBLEM"] = clientTopics.ElementAtOrDefault(4),
            ["K6_PROBLEM"] = clientTopics.ElementAtOrDefault(5),
            ["K7_PROBLEM"] = clientTopics.ElementAtOrDefault(6),
            ["K8_PROBLEM"] = clientTopics.ElementAtOrDefault(7),
            ["K9_PROBLEM"] = clientTopics.ElementAtOrDefault(8)
        };

        table.Append(values);
    }

    /// <summary>
    /// Upserts one KLIENT row and rebuilds that client's DOKUDAT rows for one advisory type. The
    /// tuple reports client inserts and updates as 0 or 1, plus the DOKUDAT rows removed and added.
    /// </summary>
    private static (int ClientsInserted, int ClientsUpdated, int Deleted, int Inserted) ReplaceShortDocumentation(
        DbfTable klient,
        DbfTable dokudat,
        ShortDocumentationRecord record,
        string traeger)
    {
        var clientsInserted = 0;
        var clientsUpdated = 0;

        var klientValues = new Dictionary<string, object?>
        {
            ["TRAEGER"] = traeger,
            ["BERATSTELL"] = record.AdvisoryOfficeNumber,
            ["AUFNJAHR"] = record.CaseYear,
            ["LFDNR"] = record.CaseNumber,
            ["KLIENTNR"] = record.ClientNumber,
            ["GESCHLECHT"] = record.Gender,
            ["GEBIET"] = record.AreaCode
        };

        // A client is identified by TRAEGER, office, case year, case number and client number; any
        // other column from the record only refreshes the matched row.
        var existingClient = klient.FindRow(x =>
            StringEquals(x["TRAEGER"], traeger)
            && EqualsInt(x["BERATSTELL"], record.AdvisoryOfficeNumber)
            && EqualsInt(x["AUFNJAHR"], record.CaseYear)
            && EqualsInt(x["LFDNR"], record.CaseNumber)
            && EqualsInt(x["KLIENTNR"], record.ClientNumber));
        if (existingClient is null)
        {
            klient.Append(klientValues);
            clientsInserted = 1;
        }
        else
        {
            klient.Update(existingClient, klientValues);
            clientsUpdated = 1;
        }

        // Only rows with the same BERATART are removed, so short documentation of the same client
        // under another advisory type stays. The count MarkDeleted returns goes into the
        // statistics.
        var deleted = dokudat.MarkDeleted(x =>
            StringEquals(x["TRAEGER"], traeger)
            && EqualsInt(x["BERATSTELL"], record.AdvisoryOfficeNumber)
            && EqualsInt(x["AUFNJAHR"], record.CaseYear)
            && EqualsInt(x["LFDNR"], record.CaseNumber)
            && EqualsInt(x["KLIENT"], record.ClientNumber)
            && EqualsInt(x["BERATART"], record.AdvisoryType));

        var inserted = 0;
        // Each group with a value becomes one DOKUDAT row whose GRUPPE holds the key's text form;
        // null values add nothing, so a record with no values only deletes.
        foreach (var group in record.GroupValues.Where(x => x.Value is not null))
        {
            dokudat.Append(new Dictionary<string, object?>
            {
                ["TRAEGER"] = traeger,
                ["BERATSTELL"] = record.AdvisoryOfficeNumber,
                ["AUFNJAHR"] = record.CaseYear,
                ["LFDNR"] = record.CaseNumber,
                ["KLIENT"] = record.ClientNumber,
                ["BERATART"] = record.AdvisoryType,
                ["GRUPPE"] = group.Key.ToString(),
                ["FELD"] = group.Value
            });
            inserted++;
        }

        return (clientsInserted, clientsUpdated, deleted, inserted);
    }

    /// <summary>
    /// Recomputes a case's FALL row from all BUCHUNG, KLIENT and DOKUDAT rows that share its four
    /// key fields, including rows written earlier in this import. Returns true when the FALL row
    /// was appended.
    /// </summary>
    private static bool UpsertCase(
        DbfTable fall,
        DbfTable buchung,
        DbfTable klient,
        DbfTable dokudat,
        CaseKey caseKey)
    {
        var caseBookings = buchung.FindRows(x =>
                StringEquals(x["TRAEGER"], caseKey.Traeger)
                && EqualsInt(x["BERATSTELL"], caseKey.AdvisoryOfficeNumber)
                && EqualsInt(x["JAHR"], caseKey.CaseYear)
                && EqualsInt(x["LFDNR"], caseKey.CaseNumber))
            .ToList();
        var caseClients = klient.FindRows(x =>
                StringEquals(x["TRAEGER"], caseKey.Traeger)
                && EqualsInt(x["BERATSTELL"], caseKey.AdvisoryOfficeNumber)
                && EqualsInt(x["AUFNJAHR"], caseKey.CaseYear)
                && EqualsInt(x["LFDNR"], caseKey.CaseNumber))
            .ToList();
        // BERATART comes from the first DOKUDAT row of the case that has a readable value, in the
        // order FindRows yields them, and is 0 when there is none.
        var adviceType = dokudat.FindRows(x =>
                StringEquals(x["TRAEGER"], caseKey.Traeger)
                && EqualsInt(x["BERATSTELL"], caseKey.AdvisoryOfficeNumber)
                && EqualsInt(x["AUFNJAHR"], caseKey.CaseYear)
                && EqualsInt(x["LFDNR"], caseKey.CaseNumber))
            .Select(x => ToNullableInt(x.Values["BERATART"]))
            .Where(x => x is not null)
            .Select(x => x!.Value)
            .FirstOrDefault();

        // With no dated booking, DefaultIfEmpty supplies default(DateOnly), the year 1 date, which
        // the values dictionary below turns back into null.
        var firstContact = caseBookings
            .Select(x => ToDateOnly(x.Values["DATUM"]))
            .Where(x => x is not null)
            .Select(x => x!.Value)
            .DefaultIfEmpty()
            .Min();
        var lastContact = caseBookings
            .Select(x => ToDateOnly(x.Values["DATUM"]))
            .Where(x => x is not null)
            .Select(x => x!.Value)
            .DefaultIfEmpty()
            .Max();
        // The first advisor is taken from the earliest booking by date, with undated bookings
        // last, then by BUCHZEIT compared as text. Bookings without a BERATER are skipped, and 0
        // is used when none is left.
        var firstAdvisor = caseBookings
            .OrderBy(x => ToDateOnly(x.Values["DATUM"]) ?? DateOnly.MaxValue)
            .ThenBy(x => ToNullableString(x.Values["BUCHZEIT"]) ?? string.Empty)
            .Select(x => ToNullableInt(x.Values["BERATER"]))
            .Where(x => x is not null)
            .Select(x => x!.Value)
            .FirstOrDefault();
        // A single booking with BUNDVERR N (trimmed, any case) makes the last contact date the end
        // of the case; otherwise BERATENDE is null.
        var caseEnds = caseBookings.Any(x =>
                ToNullableString(x.Values["BUNDVERR"])?.Equals("N", StringComparison.OrdinalIgnoreCase) == true)
            ? lastContact
            : (DateOnly?)null;
        // Only distinct client numbers count, so two KLIENT rows with client number 1 give
        // ANZKLIENT 1.
        var clientCount = caseClients
            .Select(x => ToNullableInt(x.Values["KLIENTNR"]))
            .Where(x => x is not null)
            .Select(x => x!.Value)
            .Distinct()
            .Count();
        // ToDecimal maps a missing or unreadable field to 0, so such a booking adds nothing to the
        // totals.
        var totalHours = caseBookings.Sum(x => ToDecimal(x.Values["STUNDEN"]));
        var totalAmount = caseBookings.Sum(x => ToDecimal(x.Values["BETRAG"]));

        var values = new Dictionary<string, object?>
        {
            ["TRAEGER"] = caseKey.Traeger,
            ["BERATSTELL"] = caseKey.AdvisoryOfficeNumber,
            ["AUFNJAHR"] = caseKey.CaseYear,
            ["LFDNR"] = caseKey.CaseNumber,
            ["BERATER"] = firstAdvisor,
            ["BERATART"] = adviceType,
            ["BERATBEGIN"] = firstContact == default ? null : firstContact,
            ["LETZTBERAT"] = lastContact == default ? null : lastContact,
            ["BERATENDE"] = caseEnds,
            ["F_STATUS"] = string.Empty,
            ["ANZKLIENT"] = clientCount,
            ["GESSTUNDEN"] = totalHours,
            ["GESBETRAG"] = totalAmount
        };

        var existing = fall.FindRow(x =>
            StringEquals(x["TRAEGER"], caseKey.Traeger)
            && EqualsInt(x["BERATSTELL"], caseKey.AdvisoryOfficeNumber)
            && EqualsInt(x["AUFNJAHR"], caseKey.CaseYear)
            && EqualsInt(x["LFDNR"], caseKey.CaseNumber));
        if (existing is null)
        {
            fall.Append(values);
            return true;
        }

        fall.Update(existing, values);
        return false;
    }

    /// <summary>
    /// Caps each sample list at five entries; later entries are dropped while the counters keep
    /// counting.
    /// </summary>
    private static void AddSample(List<string> target, string value)
    {
        if (target.Count < 5)
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Times are given as hours.minutes in a decimal, and negative spans clamp to 0. For example,
    /// 8.30 to 10.15 gives 510 and 615 minutes, a 105 minute span and 1.75 hours.
    /// </summary>
    private static decimal CalculateHours(decimal from, decimal to)
    {
        static int ToMinutes(decimal value)
        {
            var hours = (int)Math.Truncate(value);
            // The fractional part times 100 is the minute count, rounded so that a value like
            // 0.299999 still gives 30 minutes.
            var minutes = (int)Math.Round((value - hours) * 100, MidpointRounding.AwayFromZero);
            return (hours * 60) + minutes;
        }

        var minutesDiff = ToMinutes(to) - ToMinutes(from);
        if (minutesDiff < 0)
        {
            minutesDiff = 0;
        }

        // Rounded to two decimals; 100 minutes gives 1.666… and is stored as 1.67.
        return Math.Round(minutesDiff / 60m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Decimals are cut to their integer part by decimal.ToInt32, so 5.9 matches 5. Null, text and
    /// short values never match, even where ToNullableInt would read them.
    /// </summary>
    private static bool EqualsInt(object? value, int expected)
    {
        return value switch
        {
            int intValue => intValue == expected,
            decimal decimalValue => decimal.ToInt32(decimalValue) == expected,
            long longValue => longValue == expected,
            _ => false
        };
    }

    /// <summary>
    /// A DateTime matches on its date part only, so a midnight or afternoon value for the same day
    /// both match.
    /// </summary>
    private static bool EqualsDate(object? value, DateOnly expected)
    {
        return value switch
        {
            DateOnly dateOnlyValue => dateOnlyValue == expected,
            DateTime dateTimeValue => DateOnly.FromDateTime(dateTimeValue) == expected,
            _ => false
        };
    }

    /// <summary>
    /// Builds a key only when both the case year and the case number are present; otherwise it
    /// returns false with a default key that callers ignore.
    /// </summary>
    private static bool TryCreateCaseKey(
        string traeger,
        int advisoryOfficeNumber,
        int? caseYear,
        int? caseNumber,
        out CaseKey caseKey)
    {
        if (caseYear is not null && caseNumber is not null)
        {
            caseKey = new CaseKey(traeger, advisoryOfficeNumber, caseYear.Value, caseNumber.Value);
            return true;
        }

        caseKey = default;
        return false;
    }

    /// <summary>
    /// Reads int, decimal, long, short or trimmed numeric text; decimals truncate toward zero, and
    /// anything else, including null and non-numeric text, gives null.
    /// </summary>
    private static int? ToNullableInt(object? value)
    {
        return value switch
        {
            int intValue => intValue,
            decimal decimalValue => decimal.ToInt32(decimalValue),
            long longValue => (int)longValue,
            short shortValue => shortValue,
            string stringValue when int.TryParse(stringValue.Trim(), out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// Text is parsed with DateOnly.TryParse under the current culture; any other type or
    /// unparseable text gives null.
    /// </summary>
    private static DateOnly? ToDateOnly(object? value)
    {
        return value switch
        {
            DateOnly dateOnlyValue => dateOnlyValue,
            DateTime dateTimeValue => DateOnly.FromDateTime(dateTimeValue),
            string stringValue when DateOnly.TryParse(stringValue, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// Falls back to 0 for null, unknown types and unparseable text, so sums skip such fields
    /// instead of failing.
    /// </summary>
    private static decimal ToDecimal(object? value)
    {
        return value switch
        {
            decimal decimalValue => decimalValue,
            int intValue => intValue,
            long longValue => longValue,
            double doubleValue => (decimal)doubleValue,
            float floatValue => (decimal)floatValue,
            string stringValue when decimal.TryParse(stringValue, out var parsed) => parsed,
            _ => 0m
        };
    }

    /// <summary>
    /// Trims the value's text form and turns an empty or blank result into null, so callers can use
    /// ?? and ?. on missing fields.
    /// </summary>
    private static string? ToNullableString(object? value)
    {
        var text = value?.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Null counts as the empty string, both sides are trimmed, and case is ignored, so " ab "
    /// matches "AB".
    /// </summary>
    private static bool StringEquals(object? value, string expected)
    {
        return string.Equals((value?.ToString() ?? string.Empty).Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
