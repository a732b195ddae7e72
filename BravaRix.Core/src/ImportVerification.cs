/*
 * Immutable row counts, one integer for each of seven entity kinds.
 */
namespace BravaRix.Core;

public sealed record ImportVerification(
    int CaseCount,
    int AdvisoryOfficeCount,
    int AdvisorCount,
    int AdvisorExtraCount,
    int BookingCount,
    int ClientCount,
    int ShortDocumentationCount);
