/*
 * Immutable positional record holding one advisor's employment fields; SourceId is passed to the
 * ImportRecord base.
 */
namespace BravaRix.Core;

public sealed record AdvisorExtraRecord(
    string SourceId,
    int AdvisorNumber,
    DateOnly ValidFrom,
    DateOnly EntryDate,
    DateOnly? ExitDate,
    string EmploymentType,
    bool Disabled,
    bool NeverMarginallyEmployed
) : ImportRecord(SourceId);
