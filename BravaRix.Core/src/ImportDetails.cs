/*
 * Holds one list of sample strings for each imported entity kind. The properties are getter-only,
 * so each list instance stays fixed while callers add items to it.
 */
using System.Collections.Generic;

namespace BravaRix.Core;

public sealed class ImportDetails
{
    public List<string> CaseSamples { get; } = new();
    public List<string> AdvisoryOfficeSamples { get; } = new();
    public List<string> AdvisorSamples { get; } = new();
    public List<string> AdvisorExtraSamples { get; } = new();
    public List<string> BookingSamples { get; } = new();
    public List<string> ClientSamples { get; } = new();
    public List<string> ShortDocumentationSamples { get; } = new();
}
