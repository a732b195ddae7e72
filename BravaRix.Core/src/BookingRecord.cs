/*
 * Immutable positional record holding one imported booking; SourceId is passed to the ImportRecord
 * base constructor.
 */
namespace BravaRix.Core;

/// <summary>
/// Generated record equality compares ClientTopics by list reference, not element by element, so
/// two bookings whose topic lists have the same contents count as equal only if they share one list
/// instance.
/// </summary>
public sealed record BookingRecord(
    string SourceId,
    string PersonalCode,
    DateOnly ActivityDate,
    decimal TimeFrom,
    decimal TimeTo,
    int AdvisoryOfficeNumber,
    int? CaseYear,
    int? CaseNumber,
    bool CloseCase,
    int ActivityNumber,
    int AdvisorNumber,
    IReadOnlyList<int?> ClientTopics,
    decimal InternalRate,
    decimal FederalRate,
    decimal? TravelExpenseExempt,
    decimal? TravelExpenseTaxable,
    string ClientSetting,
    DateOnly BookingDate,
    string BookingTime
) : ImportRecord(SourceId);
