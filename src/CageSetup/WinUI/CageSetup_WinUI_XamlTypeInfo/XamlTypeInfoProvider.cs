using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace CageSetup.WinUI.CageSetup_WinUI_XamlTypeInfo
{
    /// <summary>
    /// The type information native XAML asks for while it loads the program's markup. The
    /// program's own types (the windows, the pages, the controls, and the rows a list binds to) are
    /// described from the types themselves; WinUI's types are handed to the controls' own provider,
    /// and a framework type that provider does not serve is named as a system type, which native
    /// XAML knows itself.
    /// </summary>
    internal partial class XamlTypeInfoProvider
    {
        /// <summary>
        /// One lock guards both caches, which are always written together under it.
        /// </summary>
        private readonly object _gate = new();
        private readonly Dictionary<Type, IXamlType> _byType = new();
        private readonly Dictionary<string, IXamlType> _byName = new(StringComparer.Ordinal);
        private readonly IXamlMetadataProvider _controls = new Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();

        private static readonly Assembly Own = typeof(XamlTypeInfoProvider).Assembly;

        // Native XAML names the primitives by their WinRT names.
        private static readonly Dictionary<Type, string> Primitives = new()
        {
            [typeof(object)] = "Object", [typeof(string)] = "String", [typeof(bool)] = "Boolean",
            [typeof(int)] = "Int32", [typeof(long)] = "Int64", [typeof(double)] = "Double",
        };

        public IXamlType GetXamlTypeByType(Type type)
        {
            // A null type is answered with null rather than an exception.
            if (type is null) return null!;
            lock (_gate)
            {
                if (_byType.TryGetValue(type, out var known)) return known;
                // The program's own types are described by reflection. Anything else goes to the
                // controls' provider first. If that provider has no entry, the type is named as a
                // system type, using its WinRT name where one is listed (typeof(int) becomes
                // "Int32") and its full name otherwise.
                IXamlType? created = type.Assembly == Own
                    ? new XamlUserType(this, type)
                    : _controls.GetXamlType(type)
                      ?? new XamlSystemBaseType(Primitives.TryGetValue(type, out var primitive) ? primitive : type.FullName ?? type.Name, type);
                _byType[type] = created;
                // Stored under its name too, so a later lookup by name skips reflection and the
                // controls' provider.
                _byName[created.FullName] = created;
                return created;
            }
        }

        public IXamlType GetXamlTypeByName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null!;
            lock (_gate)
            {
                // The lock is left here; the lookups below take it again only to store what they
                // find.
                if (_byName.TryGetValue(fullName, out var known)) return known;
            }
            // The primitive table is searched backwards, so "Boolean" gives typeof(bool). With no
            // match, FirstOrDefault gives a default pair whose Key is null.
            var type = Own.GetType(fullName) ?? Primitives.FirstOrDefault(pair => pair.Value == fullName).Key;
            if (type != null) return GetXamlTypeByType(type);
            var other = _controls.GetXamlType(fullName);
            if (other != null)
            {
                // Stored by name only, since no Type object is known for it here.
                lock (_gate) _byName[fullName] = other;
            }
            // Null when neither this assembly nor the controls' provider knows the name.
            return other!;
        }

        /// <summary>
        /// A settable public property declared by one of the program's own types; framework members
        /// (Margin, Grid.Row, ...) are resolved by native XAML through the system base type.
        /// </summary>
        internal IXamlMember? GetMember(XamlUserType owner, string name)
        {
            // The walk stops at the first base type outside this assembly, so framework members
            // are never found here and null is returned for them.
            for (var type = owner.UnderlyingType; type != null && type.Assembly == Own; type = type.BaseType)
            {
                // DeclaredOnly checks each level once, and the most derived declaration wins.
                var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null) return new XamlMember(this, owner, property);
            }
            return null;
        }
    }

    /// <summary>A framework or primitive type: native XAML knows its members, so only its name and type are given.</summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IXamlType")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.TheCageSetupVtableClasses.CageSetup_WinUI_CageSetup_WinUI_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails))]
    internal partial class XamlSystemBaseType : IXamlType
    {
        private readonly string _fullName;
        private readonly Type _underlyingType;

        public XamlSystemBaseType(string fullName, Type underlyingType)
        {
            _fullName = fullName;
            _underlyingType = underlyingType;
        }

        public string FullName => _fullName;
        public Type UnderlyingType => _underlyingType;

        /// <summary>
        /// Only FullName and UnderlyingType are answered for a system type; every other member
        /// throws unless a derived type overrides it.
        /// </summary>
        public virtual IXamlType BaseType => throw new NotImplementedException();
        public virtual IXamlMember ContentProperty => throw new NotImplementedException();
        public virtual IXamlMember GetMember(string name) => throw new NotImplementedException();
        public virtual bool IsArray => throw new NotImplementedException();
        public virtual bool IsCollection => throw new NotImplementedException();
        public virtual bool IsConstructible => throw new NotImplementedException();
        public virtual bool IsDictionary => throw new NotImplementedException();
        public virtual bool IsMarkupExtension => throw new NotImplementedException();
        public virtual bool IsBindable => throw new NotImplementedException();
        public virtual IXamlType ItemType => throw new NotImplementedException();
        public virtual IXamlType KeyType => throw new NotImplementedException();
        public virtual IXamlType BoxedType => throw new NotImplementedException();
        public virtual object ActivateInstance() => throw new NotImplementedException();
        public virtual void AddToMap(object instance, object key, object item) => throw new NotImplementedException();
        public virtual void AddToVector(object instance, object item) => throw new NotImplementedException();
        public virtual void RunInitializer() => throw new NotImplementedException();
        public virtual object CreateFromString(string input) => throw new NotImplementedException();
    }

    /// <summary>One of the program's own types, described from the type itself.</summary>
    internal partial class XamlUserType : XamlSystemBaseType
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly Dictionary<string, IXamlMember?> _members = new(StringComparer.Ordinal);

        /// <summary>
        /// Types without a FullName, such as generic parameters, fall back to their short name.
        /// </summary>
        public XamlUserType(XamlTypeInfoProvider provider, Type type) : base(type.FullName ?? type.Name, type)
        {
            _provider = provider;
        }

        /// <summary>
        /// The base goes through the provider, so a page's framework base is the controls' entry.
        /// Only typeof(object) has no base and yields null.
        /// </summary>
        public override IXamlType BaseType => UnderlyingType.BaseType is { } baseType ? _provider.GetXamlTypeByType(baseType) : null!;
        public override IXamlMember ContentProperty => null!;
        public override bool IsArray => false;
        public override bool IsCollection => false;
        /// <summary>
        /// Matches ActivateInstance, which needs a public parameterless constructor.
        /// </summary>
        public override bool IsConstructible => !UnderlyingType.IsAbstract && UnderlyingType.GetConstructor(Type.EmptyTypes) != null;
        public override bool IsDictionary => false;
        public override bool IsMarkupExtension => false;
        /// <summary>Rows shown through {Binding} carry [Bindable].</summary>
        public override bool IsBindable => UnderlyingType.GetCustomAttribute<Microsoft.UI.Xaml.Data.BindableAttribute>() != null;
        public override IXamlType ItemType => null!;
        public override IXamlType KeyType => null!;
        public override IXamlType BoxedType => null!;

        public override object ActivateInstance() => Activator.CreateInstance(UnderlyingType)!;

        public override IXamlMember GetMember(string name)
        {
            // Misses are cached as null too, so an unknown member name is looked up only once per
            // type.
            lock (_members)
            {
                if (!_members.TryGetValue(name, out var member))
                    _members[name] = member = _provider.GetMember(this, name);
                return member!;
            }
        }

        /// <summary>
        /// Runs the static constructor so static DependencyProperty fields exist before native XAML
        /// uses them; a second call does nothing.
        /// </summary>
        public override void RunInitializer() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(UnderlyingType.TypeHandle);

        /// <summary>
        /// Only enums are made from text: Enum.Parse is case-sensitive and throws on an unknown
        /// name. Every other type throws NotSupportedException.
        /// </summary>
        public override object CreateFromString(string input)
            => UnderlyingType.IsEnum ? Enum.Parse(UnderlyingType, input) : throw new NotSupportedException(FullName + " is not created from text.");
    }

    /// <summary>A property of one of the program's own types, read and written through reflection.</summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IXamlMember")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.TheCageSetupVtableClasses.CageSetup_WinUI_CageSetup_WinUI_XamlTypeInfo_XamlMemberWinRTTypeDetails))]
    internal partial class XamlMember : IXamlMember
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly XamlUserType _owner;
        private readonly PropertyInfo _property;

        public XamlMember(XamlTypeInfoProvider provider, XamlUserType owner, PropertyInfo property)
        {
            _provider = provider;
            _owner = owner;
            _property = property;
        }

        public string Name => _property.Name;
        public IXamlType TargetType => _owner;
        /// <summary>
        /// Resolved on each call through the provider's cache.
        /// </summary>
        public IXamlType Type => _provider.GetXamlTypeByType(_property.PropertyType);
        public bool IsAttachable => false;
        /// <summary>A property backed by a static NameProperty field of type DependencyProperty.</summary>
        public bool IsDependencyProperty
            => _property.DeclaringType?.GetField(Name + "Property", BindingFlags.Public | BindingFlags.Static)?.FieldType == typeof(DependencyProperty);
        public bool IsReadOnly => !_property.CanWrite;

        public object GetValue(object instance) => _property.GetValue(instance)!;

        public void SetValue(object instance, object value) => _property.SetValue(instance, value);
    }
}
