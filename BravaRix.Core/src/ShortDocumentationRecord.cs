/*
 * An import record that passes SourceId to its base; group values map a character key to an
 * optional integer.
 */
using System.Collections.Generic;

namespace BravaRix.Core;

public sealed record ShortDocumentationRecord(
    string SourceId,
    int AdvisoryOfficeNumber,
    int CaseYear,
    int CaseNumber,
    int ClientNumber,
    string Gender,
    int AreaCode,
    int AdvisoryType,
    IReadOnlyDictionary<char, int?> GroupValues) : ImportRecord(SourceId);
