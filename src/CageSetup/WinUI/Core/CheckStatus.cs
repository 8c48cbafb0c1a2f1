/*
 * Seven CheckStatus values; Ok is zero, so an unset value reads Ok.
 */
namespace CageSetup.WinUI.Core;

public enum CheckStatus
{
    Ok,
    Warn,
    Error,
    Unknown,
    NotApplicable,
    Missing,
    Info
}
