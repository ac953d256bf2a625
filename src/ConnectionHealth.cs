/*
 * Judges a connection from seconds of silence, round-trip milliseconds and seconds spent slow,
 * with lower thresholds for blocking than for dropping.
 */
namespace FateDiagnostics;

internal static class ConnectionHealth
{
    internal const double StallSeconds = 2.0;
    internal const double DropSeconds = 5.0;
    internal const double SlowSeconds = 10.0;
    internal const double SlowRoundTripMs = 1000.0;

    internal static bool Block(double silence, double roundTrip, double slowFor)
    {
        // Example: a round trip of 1200 ms with slowFor 3 blocks, but Drop stays false until
        // slowFor reaches 10.
        return silence >= StallSeconds
            || (roundTrip >= SlowRoundTripMs && slowFor >= StallSeconds);
    }

    internal static bool Drop(double silence, double roundTrip, double slowFor)
    {
        return silence >= DropSeconds
            || (roundTrip >= SlowRoundTripMs && slowFor >= SlowSeconds);
    }
}
