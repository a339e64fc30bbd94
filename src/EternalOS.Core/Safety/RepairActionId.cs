/*
 * Repair action ID checked by the shared operation-ID rules; record equality compares Value, so
 * equal strings give equal IDs.
 */
namespace EternalOS.Core.Safety;

public sealed record RepairActionId
{
    public RepairActionId(string value)
    {
        Value = OperationIdentifierRules.Validate(value, nameof(value));
    }

    public string Value { get; }

    public static bool TryCreate(
        string value,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out RepairActionId? id)
    {
        // Invalid input yields null and false instead of an exception.
        if (!OperationIdentifierRules.IsValid(value))
        {
            id = null;
            return false;
        }

        id = new RepairActionId(value);
        return true;
    }

    public override string ToString() => Value;
}
