/*
 * Immutable record pairing a cause identifier and title resource key with a confidence and two
 * separate lists of evidence identifiers.
 */
using System.Collections.Immutable;

namespace EternalOS.Core.Diagnostics;

public sealed record Diagnosis(
    string CauseId,
    string TitleResourceKey,
    DiagnosisConfidence Confidence,
    ImmutableArray<string> EvidenceIds,
    ImmutableArray<string> ContradictingEvidenceIds);
