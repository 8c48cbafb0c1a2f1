/*
 * One async method takes an action, profile, text progress sink and cancellation token.
 */
namespace CageSetup.WinUI.Core;

public interface IReconcileOperations
{
    Task<ReconcileOutcome> RunAsync(ReconcileAction action, InstallProfile profile, IProgress<string> progress, CancellationToken ct);
}
