/*
 * Holds an identifier string that passed the shared operation-ID rules; the constructor throws on
 * invalid input, while TryCreate returns false instead.
 */
namespace EternalOS.Core.Safety;

public sealed record DiagnosticToolId
{
    public DiagnosticToolId(string value)
    {
        Value = OperationIdentifierRules.Validate(value, nameof(value));
    }

    public string Value { get; }

    public static bool TryCreate(
        string value,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DiagnosticToolId? id)
    {
        // Checked first, so the constructor below cannot throw on this path.
        if (!OperationIdentifierRules.IsValid(value))
        {
            id = null;
            return false;
        }

        id = new DiagnosticToolId(value);
        return true;
    }

    public override string ToString() => Value;
}
