namespace BravaRix.Core;

/// <summary>
/// The export header's function code: I inserts, U replaces bookings from the from date on, D
/// clears cases, bookings, clients and short documentation first.
/// </summary>
public enum HeaderFunction
{
    Insert,
    Update,
    Delete
}
