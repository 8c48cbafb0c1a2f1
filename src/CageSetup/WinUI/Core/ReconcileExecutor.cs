namespace CageSetup.WinUI.Core;

/// <summary>One action and how it ended. Detail carries the diagnosis when it did not.</summary>
public sealed record ReconcileOutcome(ReconcileAction Action, bool Success, string Detail);

/// <summary>
/// Either every action ran, or the first one failed. The remaining actions depend on what the
/// first produced, and the failure names itself, so there is nothing honest to keep going with.
/// </summary>
public sealed class ApplyReport
{
    private ApplyReport(ApplyStatus status, IReadOnlyList<ReconcileOutcome> outcomes, ReconcileAction? failed)
    {
        Status = status;
        Outcomes = outcomes;
        Failed = failed;
    }

    public ApplyStatus Status { get; }
    public IReadOnlyList<ReconcileOutcome> Outcomes { get; }
    public ReconcileAction? Failed { get; }
    public bool Success => Status == ApplyStatus.Completed;

    public static ApplyReport Completed(IReadOnlyList<ReconcileOutcome> outcomes) =>
        new(ApplyStatus.Completed, outcomes, null);

    public static ApplyReport FailedAt(IReadOnlyList<ReconcileOutcome> outcomes, ReconcileAction action) =>
        new(ApplyStatus.Failed, outcomes, action);

    public static ApplyReport Cancelled(IReadOnlyList<ReconcileOutcome> outcomes) =>
        new(ApplyStatus.Cancelled, outcomes, null);

    public string Summary()
    {
        // With no outcomes, a failure cannot happen (a failure always records its outcome), so
        // only cancellation or an empty plan reach here.
        if (Outcomes.Count == 0)
            return Status == ApplyStatus.Cancelled ? "Cancelled before the first action." : "Nothing to do.";

        // Only the actions that succeeded count, so a failure at the second action reads "1 action
        // completed".
        var done = Outcomes.Count(outcome => outcome.Success);
        var completed = done == 1 ? "1 action completed" : $"{done} actions completed";

        return Status switch
        {
            ApplyStatus.Completed => completed + ".",
            ApplyStatus.Cancelled => "Cancelled after " + completed.ToLowerInvariant() + ".",
            _ => "Failed at \"" + Failed?.Title + "\" after " + completed.ToLowerInvariant() + ".",
        };
    }
}

public static class ReconcileExecutor
{
    /// <summary>
    /// Runs the plan's actions in order through the operations facade and stops at the first
    /// action that fails or at cancellation.
    /// </summary>
    public static async Task<ApplyReport> ApplyAsync(
        ReconcilePlan plan,
        InstallProfile profile,
        IReconcileOperations operations,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var outcomes = new List<ReconcileOutcome>();

        foreach (var action in plan.Actions)
        {
            // Cancellation is only checked between actions; an action already running stops only
            // if the operation itself observes the token.
            if (ct.IsCancellationRequested)
                return ApplyReport.Cancelled(outcomes);

            progress?.Report(action.Title);

            ReconcileOutcome outcome;
            try
            {
                outcome = await operations.RunAsync(action, profile, progress, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return ApplyReport.Cancelled(outcomes);
            }
            catch (Exception error)
            {
                // A thrown exception is turned into a failed outcome so that it ends the run the
                // same way as a reported failure.
                outcome = new ReconcileOutcome(action, false, error.Message);
            }

            outcomes.Add(outcome);
            if (!outcome.Success)
                return ApplyReport.FailedAt(outcomes, action);
        }

        return ApplyReport.Completed(outcomes);
    }
}
