/*
 * Builds an immutable lookup of diagnostic tools keyed by descriptor ID and checks each tool while
 * it enumerates the input once. Null tools and duplicate IDs throw, so a constructed registry
 * holds only unique, read-only tools.
 */
using System.Collections.ObjectModel;
using EternalOS.Core.Safety;

namespace EternalOS.Core.Diagnostics;

/// <summary>
/// Holds tools by ID and accepts only tools whose descriptor risk level is ReadOnly.
/// </summary>
public sealed class DiagnosticToolRegistry
{
    /// <summary>
    /// Both fields are read-only views built at construction, so registrations cannot change
    /// afterward.
    /// </summary>
    private readonly IReadOnlyDictionary<DiagnosticToolId, IDiagnosticTool> _tools;
    private readonly IReadOnlyCollection<IDiagnosticTool> _allTools;

    public DiagnosticToolRegistry(IEnumerable<IDiagnosticTool> tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        var dictionary = new Dictionary<DiagnosticToolId, IDiagnosticTool>();
        foreach (var tool in tools)
        {
            ArgumentNullException.ThrowIfNull(tool);
            // Any risk level other than ReadOnly rejects the whole registration, not just that tool.
            if (tool.Descriptor.RiskLevel != RiskLevel.ReadOnly)
            {
                throw new ArgumentException(
                    $"Diagnostic tool '{tool.Descriptor.Id}' must be read-only.", nameof(tools));
            }

            // A repeated ID throws even when the second entry is the same tool instance.
            if (!dictionary.TryAdd(tool.Descriptor.Id, tool))
            {
                throw new ArgumentException(
                    $"Diagnostic tool ID '{tool.Descriptor.Id}' is registered more than once.",
                    nameof(tools));
            }
        }

        _tools = new ReadOnlyDictionary<DiagnosticToolId, IDiagnosticTool>(dictionary);
        _allTools = Array.AsReadOnly(dictionary.Values.ToArray());
    }

    public IReadOnlyCollection<IDiagnosticTool> Tools => _allTools;

    /// <summary>
    /// On a miss the out value is null despite its non-nullable type.
    /// </summary>
    public bool TryGet(DiagnosticToolId id, out IDiagnosticTool tool)
    {
        ArgumentNullException.ThrowIfNull(id);
        return _tools.TryGetValue(id, out tool!);
    }

    /// <summary>
    /// The runner resolves plans through this method; an unknown ID throws KeyNotFoundException
    /// instead of returning null.
    /// </summary>
    public IDiagnosticTool GetRequired(DiagnosticToolId id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return _tools.TryGetValue(id, out var tool)
            ? tool
            : throw new KeyNotFoundException($"Diagnostic tool '{id}' is not registered.");
    }
}
