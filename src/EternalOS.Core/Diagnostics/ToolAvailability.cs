/*
 * Says whether a tool can run, with an optional resource key for the reason; Available is one
 * shared instance with CanRun true and no key.
 */
namespace EternalOS.Core.Diagnostics;

public sealed record ToolAvailability(
    bool CanRun,
    string? ReasonResourceKey = null)
{
    public static ToolAvailability Available { get; } = new(CanRun: true);
}
