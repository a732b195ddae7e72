/*
 * Groups a sandbox path with its import result and environment status.
 */
namespace BravaRix.Core;

/// <summary>
/// Positional record, so instances compare equal when all three values match.
/// </summary>
public sealed record SandboxRunResult(
    string SandboxPath,
    ImportResult ImportResult,
    EnvironmentStatus EnvironmentStatus);
