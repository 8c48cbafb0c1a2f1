namespace CageSetup.WinUI.Core;

/// <summary>
/// Fixed marks a problem the doctor repaired itself, separate from Ok.
/// </summary>
public enum DoctorSeverity
{
    Ok,
    Fixed,
    Attention
}
