/*
 * Declares ten ArtifactId values, Emulator through DisplayOptions, with default numbering.
 */
namespace CageSetup.WinUI.Core;

public enum ArtifactId
{
    Emulator,
    EmulatorEngine,
    ServerFiles,
    MasterData,
    GameAssets,
    Client,
    Package,
    ServerProcess,
    EmulatorProcess,
    DisplayOptions
}
