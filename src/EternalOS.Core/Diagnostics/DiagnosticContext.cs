/*
 * Holds the checked inputs of one diagnostic session and the shape of a single finding. The
 * constructor rejects an empty session ID, a blank query or locale, and an over-long query before
 * any property is set. Because the properties are get-only, a with-expression cannot swap in
 * unchecked values. A finding points at its evidence through an immutable list of IDs.
 */
using System.Collections.Immutable;

namespace EternalOS.Core.Diagnostics;

public sealed record DiagnosticContext
{
    public const int MaximumUserQueryLength = 2000;

    public DiagnosticContext(Guid sessionId, string userQuery, string locale)
    {
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException("A diagnostic session ID cannot be empty.", nameof(sessionId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(userQuery);
        // Length counts UTF-16 chars, so a 2000-char query passes and a 2001-char one throws.
        if (userQuery.Length > MaximumUserQueryLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(userQuery),
                userQuery.Length,
                $"A user query cannot exceed {MaximumUserQueryLength} characters.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(locale);

        SessionId = sessionId;
        UserQuery = userQuery;
        Locale = locale;
    }

    public Guid SessionId { get; }

    public string UserQuery { get; }

    public string Locale { get; }
}

public sealed record DiagnosticFinding(
    string Code,
    string MessageResourceKey,
    FindingSeverity Severity,
    ImmutableArray<string> EvidenceIds);
