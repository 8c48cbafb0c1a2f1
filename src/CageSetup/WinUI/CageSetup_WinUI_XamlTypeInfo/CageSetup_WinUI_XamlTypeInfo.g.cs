using System;
using CageSetup.WinUI;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation.Metadata;
using Microsoft.UI.Xaml.Media.Animation;
namespace CageSetup.WinUI.CageSetup_WinUI_XamlTypeInfo
{
    /// <summary>
    /// XamlMetaDataProvider
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
    [WinRT.WinRTExposedType(typeof(WinRT.TheCageSetupVtableClasses.CageSetup_WinUI_CageSetup_WinUI_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
    public sealed partial class XamlMetaDataProvider : IXamlMetadataProvider
    {
        private XamlTypeInfoProvider _provider;

        private XamlTypeInfoProvider Provider
        {
            get
            {
                if (_provider is null) {
                     _provider = new XamlTypeInfoProvider();
                }
                return _provider;
            }
        }

        [DefaultOverload]
        public IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        public XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return Array.Empty<XmlnsDefinition>();
        }
    }
}
