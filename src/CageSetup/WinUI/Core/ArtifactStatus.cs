/*
 * Six ArtifactStatus values; Unknown is zero, so it is the default.
 */
namespace CageSetup.WinUI.Core;

public enum ArtifactStatus
{
    Unknown,
    Missing,
    Partial,
    Complete,
    Stale,
    Conflict
}
