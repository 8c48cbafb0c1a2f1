/*
 * Ten ReconcileKind values, InstallEmulator through ApplyOptions; InstallEmulator is zero, the
 * default.
 */
namespace CageSetup.WinUI.Core;

public enum ReconcileKind
{
    InstallEmulator,
    Download,
    Extract,
    BuildClient,
    PatchMaster,
    InstallPackage,
    StartEmulator,
    StartServer,
    ResolveConflict,
    ApplyOptions
}
