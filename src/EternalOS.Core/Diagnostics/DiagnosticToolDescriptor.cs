using EternalOS.Core.Safety;

namespace EternalOS.Core.Diagnostics;

/// <summary>
/// RiskLevel must be ReadOnly for the registry to accept the tool.
/// </summary>
public sealed record DiagnosticToolDescriptor(
    DiagnosticToolId Id,
    string NameResourceKey,
    string DescriptionResourceKey,
    string Category,
    RiskLevel RiskLevel);
