/*
 * Abstract base record, so every derived record inherits the SourceId string.
 */
namespace BravaRix.Core
{
    public abstract record ImportRecord(string SourceId);
}
