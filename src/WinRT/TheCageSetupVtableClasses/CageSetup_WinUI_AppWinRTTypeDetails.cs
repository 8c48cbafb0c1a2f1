/*
 * Lists the COM interfaces a native caller can obtain from an App object, each as an interface ID
 * paired with its table of entry points. App names this class in its WinRTExposedType attribute.
 */
namespace WinRT.TheCageSetupVtableClasses
{
    internal sealed class CageSetup_WinUI_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              // App overrides OnLaunched, which is reached through IApplicationOverrides, and its
              // GetXamlType and GetXmlnsDefinitions answer through IXamlMetadataProvider, the
              // second entry.
              IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
            }
            };
        }
    }
}
