namespace CageSetup.WinUI.Core;

/// <summary>How wrong a finding is, and how it is worded in the report.</summary>
public enum DoctorSeverity
{
    /// <summary>Expected state for this user, or purely informational.</summary>
    Ok,
    /// <summary>Off, but the client can be played as it is.</summary>
    Note,
    /// <summary>Needs the member's attention.</summary>
    Attention,
}

/// <param name="Id">Stable identifier of the finding.</param>
/// <param name="Title">One line, plain language.</param>
/// <param name="Detail">What was observed, with the facts the member can check themselves.</param>
/// <param name="Severity">How serious the finding is.</param>
/// <param name="Action">What is done about it.</param>
/// <param name="Advice">Why it matters, in everyday words.</param>
/// <param name="RepairStep">The repair step whose success should clear the finding, when there is one.</param>
public sealed record DoctorFinding(
    string Id,
    string Title,
    string Detail,
    DoctorSeverity Severity,
    string Action,
    string Advice,
    int? RepairStep = null);

/// <summary>A repair the doctor attempted.</summary>
/// <param name="Id">The id of the finding it repaired.</param>
/// <param name="Title">Same title as the finding.</param>
/// <param name="Applied">False when the repair could not be done.</param>
/// <param name="Detail">What was done, or why it could not be.</param>
public sealed record DoctorOutcome(string Id, string Title, bool Applied, string Detail);

/// <summary>The doctor's complete answer: what is off, and which repairs were applied.</summary>
public sealed class DoctorReport
{
    public DoctorReport(IReadOnlyList<DoctorFinding> findings, IReadOnlyList<DoctorOutcome> outcomes)
    {
        Findings = findings;
        Outcomes = outcomes;
    }

    public IReadOnlyList<DoctorFinding> Findings { get; }
    public IReadOnlyList<DoctorOutcome> Outcomes { get; }
    public bool NothingFound => Findings.Count == 0;
    /// <summary>
    /// Only Attention findings count here; Note and Ok findings leave this false.
    /// </summary>
    public bool HasAttention => Findings.Any(f => f.Severity == DoctorSeverity.Attention);

    /// <summary>
    /// The repair step of the first finding that needs attention and names one; null when none does.
    /// </summary>
    public int? RepairStep => Findings
        .Where(f => f.Severity == DoctorSeverity.Attention && f.RepairStep.HasValue)
        .Select(f => (int?)f.RepairStep)
        .FirstOrDefault();

    /// <summary>Whether the member can open Fix from the result (there is something to repair).</summary>
    public bool CanOpenRepair => RepairStep.HasValue;

    /// <summary>One-line summary of the findings and repairs.</summary>
    public string Summary()
    {
        if (Findings.Count == 0) return "Everything is in order.";
        // Only Attention findings count as still needing the member; Notes stay out of the
        // sentence.
        var remaining = Findings.Count(f => f.Severity == DoctorSeverity.Attention);
        var fixedCount = Outcomes.Count(o => o.Applied);
        var failedCount = Outcomes.Count(o => !o.Applied);
        // The "when" guard sends zero fixes with some failures to the general arm. With 0 fixed
        // and 2 failed the text reads "0 problems fixed. 2 fixes failed."
        var text = fixedCount switch
        {
            0 when failedCount == 0 => "Nothing needed a local fix.",
            1 => "1 problem fixed.",
            _ => fixedCount + " problems fixed.",
        };
        // Failures and remaining items are appended in this order, so 1 fixed, 1 failed and 2
        // remaining reads "1 problem fixed. 1 fix failed. 2 items need your attention."
        if (failedCount > 0) text += " " + failedCount + (failedCount == 1 ? " fix failed." : " fixes failed.");
        if (remaining > 0) text += " " + remaining + (remaining == 1 ? " item needs" : " items need") + " your attention.";
        return text;
    }
}
