/*
 * Lists the eight COM interfaces exposed for the Step3Page type, each as an interface ID paired
 * with its native entry table. These are the UIElement, FrameworkElement, Control and Page
 * override sets, the three Composition interfaces, and IComponentConnector. The list matches
 * CheckRow's, with IPageOverrides added after IControlOverrides. A new array is built on every
 * call, so callers that keep one never share it.
 */
namespace WinRT.TheCageSetupVtableClasses
{
    internal sealed class CageSetup_WinUI_Pages_Step3PageWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              // Each IID is taken from the same Methods class as its Vtable, so a request for one
              // interface ID is answered with that interface's table.
              IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
              Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              // IPageOverrides is the one entry CheckRow does not have, and it exposes the
              // Page-level virtual hooks to native callers.
              IID = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              // The final entry, IComponentConnector, is the only interface shared by MainWindow,
              // CheckRow and Step3Page.
              IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            }
            };
        }
    }
}
