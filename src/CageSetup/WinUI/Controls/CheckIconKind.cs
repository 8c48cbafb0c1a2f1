namespace CageSetup.WinUI.Controls;

/// <summary>
/// Icon choices for check rows; the order carries no meaning.
/// </summary>
public enum CheckIconKind
{
    Pc,
    Shield,
    Chip,
    Layers,
    Disk,
    Folder,
    Android,
    Installer
}
