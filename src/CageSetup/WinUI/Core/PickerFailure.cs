using System;
using System.Linq;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Explains a picker that failed. A picker that Windows refuses comes back
/// E_FAIL before anything is shown; for an elevated process the way out is
/// to paste the path or restart without elevation.
/// </summary>
public static class PickerFailure
{
    private const int EFail = unchecked((int)0x80004005);

    private static bool? _elevated;

    /// <summary>
    /// Whether this process holds a full administrator token, so the advice
    /// knows which branch it is on.
    /// </summary>
    public static bool IsElevated()
    {
        // Elevation is computed once and cached for the life of the process.
        if (_elevated.HasValue)
        {
            return _elevated.Value;
        }
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            _elevated = principal.IsInRole(
                System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // If the token can't be queried, the process is treated as not elevated, which gives
            // the general advice.
            _elevated = false;
        }
        return _elevated.Value;
    }

    /// <summary>
    /// A sentence that says what happened and what to do about it. For an
    /// E_FAIL refusal the exception's own message is never used alone, since
    /// it names no cause.
    /// </summary>
    public static string Explain(Exception failure, string what)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var detail = Failure.Describe(failure);

        // E_FAIL is matched on the exception itself, its direct inner exception, or any inner
        // exception of a flattened aggregate.
        var refusal = failure.HResult == EFail
            || failure.InnerException?.HResult == EFail
            || (failure is AggregateException agg
                && agg.Flatten().InnerExceptions.Any(inner => inner.HResult == EFail));

        if (refusal && IsElevated())
        {
            return "Windows did not open the " + what + " window (" + detail + "). "
                + "The Cage Setup is running as administrator and Windows refused it. "
                + "Choose the folder in File Explorer and paste its path, or restart "
                + "the app without “Run as administrator”.";
        }

        if (refusal)
        {
            return "Windows did not open the " + what + " window (" + detail + "). "
                + "Try again, and if it repeats send the diagnostics report.";
        }

        // Other failures are passed through as Failure.Describe phrases them.
        return detail;
    }

    /// <summary>
    /// Whether the game files' folder has a path that is not plain ASCII.
    /// </summary>
    public static bool BuildNeedsAnAsciiFolder() =>
        BuildWorkdir.IsNotAscii(GameFiles.Root);
}
