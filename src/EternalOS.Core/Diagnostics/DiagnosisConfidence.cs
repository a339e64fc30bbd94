/*
 * Ranks how sure a diagnosis is, from Unknown (0) up to Confirmed (4).
 */
namespace EternalOS.Core.Diagnostics;

public enum DiagnosisConfidence
{
    Unknown = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Confirmed = 4,
}
