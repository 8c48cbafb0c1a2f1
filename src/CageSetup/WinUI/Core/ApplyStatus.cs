/*
 * Declares the three ApplyStatus values: Completed, Failed and Cancelled.
 */
namespace CageSetup.WinUI.Core;

public enum ApplyStatus
{
    Completed,
    Failed,
    Cancelled
}
