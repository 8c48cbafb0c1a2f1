/*
 * Declares IXamlMember as the one COM interface exposed for the XamlTypeInfo XamlMember type.
 */
namespace WinRT.TheCageSetupVtableClasses
{
    internal sealed class CageSetup_WinUI_CageSetup_WinUI_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              // A new one-entry array is built on each call. The IID and Vtable come from the same
              // Methods class, so a request for that ID receives that interface's table.
              IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
              Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
            }
            };
        }
    }
}
