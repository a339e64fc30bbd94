/*
 * Immutable records describe one diagnostic tool run: evidence, metric and error records are plain
 * values, and DiagnosticResult gathers them with findings, status, timing and a privacy
 * classification.
 */
using System.Collections.Immutable;
using EternalOS.Core.Safety;

namespace EternalOS.Core.Diagnostics;

public sealed record DiagnosticEvidence(
    string Id,
    string Kind,
    string LabelResourceKey,
    string Value,
    PrivacyClassification PrivacyClassification);

public sealed record DiagnosticMetric(string Name, double Value, string Unit);

public sealed record DiagnosticError(string Code, string SanitizedMessage, bool IsTransient);

public sealed record DiagnosticResult
{
    /// <summary>
    /// Every object initializer must set each required member, or the compiler rejects the
    /// construction.
    /// </summary>
    public required DiagnosticToolId ToolId { get; init; }
    public required DiagnosticStatus Status { get; init; }
    /// <summary>
    /// Empty-array defaults keep unset collections from being default ImmutableArray values, whose
    /// members would throw.
    /// </summary>
    public ImmutableArray<DiagnosticFinding> Findings { get; init; } = [];
    public ImmutableArray<DiagnosticEvidence> Evidence { get; init; } = [];
    public ImmutableArray<DiagnosticMetric> Metrics { get; init; } = [];
    public ImmutableArray<DiagnosticError> Errors { get; init; } = [];
    public required TimeSpan Duration { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    public required PrivacyClassification PrivacyClassification { get; init; }
}
