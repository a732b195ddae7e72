/*
 * Immutable snapshot of two environment check flags plus a warning text.
 */
namespace BravaRix.Core;

public sealed record EnvironmentStatus(
    bool PeltenixProcessRunning,
    bool DatabaseExclusiveLockAvailable,
    string WarningMessage);
