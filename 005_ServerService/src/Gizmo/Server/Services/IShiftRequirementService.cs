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
    /// Returns the operator id together with a shift id, which may be null.
    /// </summary>
    Task<(int operatorId, int? shiftId)> ShiftEnsureAsync(CancellationToken cancellationToken = default);
}
