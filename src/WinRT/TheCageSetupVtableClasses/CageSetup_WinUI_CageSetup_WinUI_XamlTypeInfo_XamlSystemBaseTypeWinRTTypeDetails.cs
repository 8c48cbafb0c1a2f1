/*
 * Declares IXamlType as the one COM interface exposed for the XamlTypeInfo XamlSystemBaseType
 * type.
 */
namespace WinRT.TheCageSetupVtableClasses
{
    internal sealed class CageSetup_WinUI_CageSetup_WinUI_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              // A request for the IXamlType ID receives this table. No other interface is listed,
              // so a query for any other ID finds no entry in this list.
              IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
            }
            };
        }
    }
}
