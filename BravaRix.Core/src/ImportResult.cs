/*
 * Immutable record that groups an import's statistics, verification, Traeger string and details.
 */
namespace BravaRix.Core;

public sealed record ImportResult(
    ImportStatistics Statistics,
    ImportVerification Verification,
    string Traeger,
    ImportDetails Details);
