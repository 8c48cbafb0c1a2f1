/*
 * Declares IComponentConnector as the only COM interface exposed for MainWindow, the window that
 * App creates and activates in OnLaunched.
 */
namespace WinRT.TheCageSetupVtableClasses
{
    internal sealed class CageSetup_WinUI_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              // Unlike CheckRow and Step3Page, no UIElement, FrameworkElement or Composition
              // interfaces are listed for it.
              IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            }
            };
        }
    }
}
