namespace EternalOS.Core.Safety;

/// <summary>
/// Validates compact lower-case identifiers used as stable registry keys.
/// </summary>
/// <remarks>
/// Identifiers intentionally exclude paths, commands, whitespace and locale
/// text. User-visible names belong in resources.
/// </remarks>
internal static class OperationIdentifierRules
{
    /// <summary>
    /// Inputs longer than this are rejected outright rather than truncated.
    /// </summary>
    private const int MaximumLength = 128;

    /// <summary>
    /// Validates an operation identifier and throws for an invalid registry key.
    /// </summary>
    public static string Validate(string value, string parameterName)
    {
        if (!IsValid(value))
        {
            // Null and empty input also land here, because IsValid returns false for them.
            throw new ArgumentException(
                $"Operation IDs must contain 1-{MaximumLength} lower-case ASCII letters or digits, separated by single " +
                "'.', '_' or '-' characters.",
                parameterName);
        }

        return value;
    }

    public static bool IsValid([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaximumLength)
        {
            return false;
        }

        // Starting as true rejects a leading separator, so ".a" fails while "a.b" passes.
        var previousWasSeparator = true;
        foreach (var character in value)
        {
            var isLowerCaseLetter = character is >= 'a' and <= 'z';
            var isDigit = character is >= '0' and <= '9';
            var isSeparator = character is '.' or '_' or '-';

            if (!isLowerCaseLetter && !isDigit && !isSeparator)
            {
                return false;
            }

            // Two separators in a row fail, including mixed pairs such as "a._b".
            if (isSeparator && previousWasSeparator)
            {
                return false;
            }

            previousWasSeparator = isSeparator;
        }

        // Rejects a trailing separator, so "a-" fails while "a-1" passes.
        return !previousWasSeparator;
    }
}
