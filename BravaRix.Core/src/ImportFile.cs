/*
 * Pairs one parsed header with its read-only list of import records.
 */
using System.Collections.Generic;

namespace BravaRix.Core;

public sealed record ImportFile(
    ImportHeader Header,
    IReadOnlyList<ImportRecord> Records);
