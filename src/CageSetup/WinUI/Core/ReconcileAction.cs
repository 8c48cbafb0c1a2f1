/*
 * Describes one reconcile step: its id, step order, kind, display text, optional byte estimate and
 * confirmation flag. IsInstallation singles out the kinds that download, extract, patch, build or
 * install.
 */
namespace CageSetup.WinUI.Core {
    public sealed record ReconcileAction(
        string Id,
        int Step,
        ReconcileKind Kind,
        string Title,
        string Detail,
        long EstimatedBytes = 0,
        bool RequiresConfirmation = false) {
        public bool IsInstallation => Kind is
            ReconcileKind.Download or
            ReconcileKind.Extract or
            ReconcileKind.PatchMaster or
            ReconcileKind.BuildClient or
            ReconcileKind.InstallEmulator or
            ReconcileKind.InstallPackage;
    }
}
