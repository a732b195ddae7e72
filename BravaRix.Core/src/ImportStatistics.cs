/*
 * Mutable counters, each starting at zero, that are tallied for each entity kind.
 */
namespace BravaRix.Core;

public sealed class ImportStatistics
{
    public int CasesInserted { get; set; }
    public int CasesUpdated { get; set; }
    public int AdvisoryOfficesInserted { get; set; }
    public int AdvisoryOfficesUpdated { get; set; }
    public int AdvisorsInserted { get; set; }
    public int AdvisorsUpdated { get; set; }
    public int AdvisorExtrasInserted { get; set; }
    public int AdvisorExtrasUpdated { get; set; }
    /// <summary>
    /// Bookings only have an appended count, with no updated counterpart.
    /// </summary>
    public int BookingsAppended { get; set; }
    public int ClientsInserted { get; set; }
    public int ClientsUpdated { get; set; }
    /// <summary>
    /// Short documentation rows are counted as replaced or inserted, never updated.
    /// </summary>
    public int ShortDocumentationRowsReplaced { get; set; }
    public int ShortDocumentationRowsInserted { get; set; }
}
