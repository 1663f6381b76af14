namespace Gizmo.Server.Services;

/// <summary>
/// Resolves the current operator and register shift for operations that need one.
/// </summary>
public interface IShiftRequirementService
{
    int ShiftOperatorEnsure();

    Task<int?> ShiftRegisterCurrentAsync(CancellationToken cancellationToken = default);

    Task<int> ShiftRegisterCurrentEnsureAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current register id together with a shift id, which may be null.
    /// </summary>
    Task<(int RegisterId, int? ShiftId)> ShiftEnsureAsync(CancellationToken cancellationToken = default);
}
