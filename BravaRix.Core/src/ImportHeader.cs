/*
 * Immutable header with value equality; FromDate is nullable, so a header may carry no date.
 */
namespace BravaRix.Core
{
    public sealed record ImportHeader(
        string Program,
        string Version,
        string Encryption,
        HeaderFunction Function,
        DateOnly? FromDate);
}
