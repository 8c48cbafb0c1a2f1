/*
 * Three ConflictResolution values; Cancel is zero and therefore the default.
 */
namespace CageSetup.WinUI.Core;

public enum ConflictResolution
{
    Cancel,
    Continue,
    PortsChanged
}
