/*
 * Lists the seven COM interfaces exposed for the CheckRow type, each as an interface ID paired
 * with its native entry table. The override interfaces for UIElement, FrameworkElement and Control
 * carry the virtual hooks a native caller can reach. The three Composition interfaces are listed
 * among them, and IComponentConnector comes last. A new array is built on every call.
 */
namespace WinRT.TheCageSetupVtableClasses
{
    internal sealed class CageSetup_WinUI_Controls_CheckRowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              // Each IID sits with the Vtable from the same Methods class, so each request for an
              // interface ID is answered by that interface's own table.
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
              // Control overrides are the deepest override set in this list. There is no
              // IPageOverrides entry, which is the one difference from Step3Page's list.
              IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              // IComponentConnector is also the only entry MainWindow exposes, and Step3Page lists
              // these same seven plus IPageOverrides.
              IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            }
            };
        }
    }
}
