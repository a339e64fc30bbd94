/*
 * Result records for the three repair stages: running a repair, checking it, and rolling it back.
 * Each carries a message resource key and, where failure is possible, an optional error code.
 */
namespace EternalOS.Core.Repairs;

public sealed record RepairExecutionResult(
    RepairExecutionStatus Status,
    string MessageResourceKey,
    string? SanitizedErrorCode,
    string? PreviousStateToken);

public sealed record RepairVerificationResult(
    bool IsVerified,
    string MessageResourceKey);

public sealed record RepairRollbackResult(
    bool Succeeded,
    string MessageResourceKey,
    string? SanitizedErrorCode);
