/*
 * Tunable limits on how many tools run in parallel and how long each may take.
 */
namespace EternalOS.Core.Diagnostics;

public sealed record DiagnosticRunOptions
{
    public int MaximumConcurrency { get; init; } = 2;

    public TimeSpan PerToolTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The runner's constructor calls this; it accepts concurrency from 1 to 16 and a timeout above
    /// zero up to five minutes.
    /// </summary>
    internal void Validate()
    {
        if (MaximumConcurrency is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumConcurrency));
        }

        if (PerToolTimeout <= TimeSpan.Zero || PerToolTimeout > TimeSpan.FromMinutes(5))
        {
            throw new ArgumentOutOfRangeException(nameof(PerToolTimeout));
        }
    }
}
