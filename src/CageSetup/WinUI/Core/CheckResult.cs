namespace CageSetup.WinUI.Core;

/// <summary>A readiness check: what it found and what the user should do about it.</summary>
public sealed class CheckResult
{
    /// <summary>What the check is.</summary>
    public string Title { get; }

    /// <summary>What it found.</summary>
    public string Value { get; }

    /// <summary>What to do about it.</summary>
    public string Detail { get; }

    /// <summary>Done, in progress, or still needed.</summary>
    public CheckStatus Status { get; }

    /// <summary>
    /// Constructs a result: used by the checks and by the tests.
    /// </summary>
    public CheckResult(string title, string value, string detail, CheckStatus status)
    {
        // Values are stored as given; no argument is checked for null.
        Title = title;
        Value = value;
        Detail = detail;
        Status = status;
    }
}
