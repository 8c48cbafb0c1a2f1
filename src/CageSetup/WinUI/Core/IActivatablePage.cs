/*
 * Implementers supply RefreshOnActivateAsync, an awaitable call with no arguments or result.
 */
namespace CageSetup.WinUI.Core;

public interface IActivatablePage
{
    Task RefreshOnActivateAsync();
}
