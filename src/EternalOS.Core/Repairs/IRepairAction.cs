/*
 * Contract for repair actions: the non-generic metadata interface carries only the descriptor,
 * which lets actions with different request types be held through one type.
 */
namespace EternalOS.Core.Repairs;

public interface IRepairActionMetadata
{
    RepairActionDescriptor Descriptor { get; }
}

/// <summary>
/// Every step takes the same request and context: check preconditions, preview, execute, verify and
/// roll back; TRequest is contravariant, so an action for a base request type also serves a derived
/// one.
/// </summary>
public interface IRepairAction<in TRequest> : IRepairActionMetadata where TRequest : class
{
    ValueTask<RepairPreconditionResult> CheckPreconditionsAsync(TRequest request, RepairContext context, CancellationToken cancellationToken);

    ValueTask<RepairPreview> CreatePreviewAsync(TRequest request, RepairContext context, CancellationToken cancellationToken);

    Task<RepairExecutionResult> ExecuteAsync(TRequest request, RepairContext context, CancellationToken cancellationToken);

    Task<RepairVerificationResult> VerifyAsync(TRequest request, RepairContext context, CancellationToken cancellationToken);

    /// <summary>
    /// Rollback also needs a previous-state token string.
    /// </summary>
    Task<RepairRollbackResult> RollbackAsync(TRequest request, RepairContext context, string previousStateToken, CancellationToken cancellationToken);
}
