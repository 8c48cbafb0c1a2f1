/*
 * Opens the Windows common open and save dialogs through COM and returns one chosen file-system
 * path, or null. PickFolder, PickFile and PickAnyFile all pass into Pick. Pick creates an open
 * dialog, adds option flags to the dialog's own options, installs at most one filter, and sets the
 * title and starting folder. It then shows the dialog against the owner window and reads the
 * chosen item's path. PickSave follows the same steps on a save dialog, adding an overwrite
 * prompt, a default extension and a suggested name. Each dialog and shell item is released in a
 * finally block.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Windows' own file, folder and save pickers, opened directly through COM.
/// </summary>
public static class NativePicker
{
    /// <summary>
    /// These are the shell's FOS_ flag bits. They are OR-ed onto whatever GetOptions reports, so
    /// options the dialog already has are kept.
    /// </summary>
    private const uint FosPickFolders      = 0x00000020;
    private const uint FosForceFileSystem  = 0x00000040;
    private const uint FosNoChangeDir      = 0x00000008;
    private const uint FosPathMustExist    = 0x00000800;
    private const uint FosFileMustExist    = 0x00001000;
    private const uint FosAllowMultiSelect = 0x00000200;
    private const uint FosOverwritePrompt  = 0x00000002;

    /// <summary>
    /// SIGDN_FILESYSPATH makes GetDisplayName return a plain file-system path. ErrorCancelled is
    /// the HRESULT form of ERROR_CANCELLED, which Show returns when the user dismisses the dialog.
    /// </summary>
    private const int SigdnFileSysPath = unchecked((int)0x80058000);
    private const int ErrorCancelled = unchecked((int)0x800704C7);
    private const uint ClsCtxInProcServer = 0x1;

    /// <summary>
    /// Class IDs passed to Create; CoCreateInstance turns each one into a dialog object.
    /// </summary>
    private static readonly Guid ClsidFileOpenDialog =
        new("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7");
    private static readonly Guid ClsidFileSaveDialog =
        new("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B");

    /// <summary>
    /// Returns an HRESULT and a raw interface pointer for the requested IID; Create wraps and
    /// releases that pointer.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(
        ref Guid clsid,
        nint outer,
        uint context,
        ref Guid iid,
        out nint instance);

    /// <summary>
    /// Turns a folder path into an IShellItem for TrySetFolder; zero means success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path,
        nint bindContext,
        ref Guid riid,
        out IShellItem shellItem);

    /// <summary>
    /// Folder mode never installs a filter, because Pick skips filters whenever pickFolders is
    /// true.
    /// </summary>
    public static string? PickFolder(nint owner, string? startIn, string title) =>
        Pick(owner, title, startIn, pickFolders: true, extension: null);

    /// <summary>
    /// An extension such as ".cfg" becomes the single filter "*.cfg" labelled "Files"; a null or
    /// empty extension means no filter.
    /// </summary>
    public static string? PickFile(nint owner, string? startIn, string title, string? extension) =>
        Pick(owner, title, startIn, pickFolders: false, extension);

    /// <summary>
    /// A typed COM object: created in-process and handed back through its
    /// runtime-callable wrapper.
    /// </summary>
    private static T Create<T>(Guid clsid) where T : class
    {
        // The IID comes from the interface's [Guid] attribute, so T must be one of the ComImport
        // interfaces below.
        var iid = typeof(T).GUID;
        var rc = CoCreateInstance(ref clsid, 0, ClsCtxInProcServer, ref iid, out var reference);
        // Any non-zero HRESULT is turned into an exception before the pointer is used.
        if (rc != 0)
        {
            Marshal.ThrowExceptionForHR(rc);
        }
        try
        {
            // The runtime-callable wrapper takes its own reference. The raw reference from
            // CoCreateInstance is released here, and the object lives until ReleaseComObject.
            return (T)Marshal.GetObjectForIUnknown(reference);
        }
        finally
        {
            Marshal.Release(reference);
        }
    }

    /// <summary>One file of any of the named kinds.</summary>
    public static string? PickAnyFile(
        nint owner, string? startIn, string title, string[] extensions, string? typeName)
    {
        // Extensions [".png", ".jpg"] become "*.png;*.jpg" as one filter entry named typeName, or
        // "Files" when typeName is null.
        var spec = string.Join(";", extensions.Select(e => "*" + e));
        return Pick(owner, title, startIn, pickFolders: false, extension: null,
                    filterSpec: spec, filterName: typeName);
    }

    /// <summary>
    /// A save dialog - the common Save As box.
    /// </summary>
    public static string? PickSave(
        nint owner, string? startIn, string title,
        string suggestedName, string? extension, string? typeName)
    {
        var dialog = Create<IFileSaveDialog>(ClsidFileSaveDialog);
        try
        {
            // If reading the current options fails, the flags are built from zero instead of an
            // undefined value.
            if (dialog.GetOptions(out var options) != 0)
            {
                options = 0;
            }
            // NoChangeDir leaves the process's current directory alone. ForceFileSystem limits the
            // choice to file-system items, so a SIGDN_FILESYSPATH name can be read afterwards.
            options |= FosForceFileSystem | FosPathMustExist | FosNoChangeDir | FosOverwritePrompt;
            dialog.SetOptions(options);

            // A filter is installed only when a type name is given. For example, "Profile" with
            // ".json" gives one entry matching "*.json".
            if (!string.IsNullOrEmpty(typeName))
            {
                // Both buffers stay allocated until this block ends, after SetFileTypes and
                // SetFileTypeIndex have run.
                using var nameBuffer = new CoTaskMemString(typeName);
                using var specBuffer = new CoTaskMemString("*" + extension);
                var filters = new[]
                {
                    new COMDLG_FILTERSPEC
                    {
                        pszName = nameBuffer.Pointer,
                        pszSpec = specBuffer.Pointer
                    }
                };
                dialog.SetFileTypes((uint)filters.Length, filters);
                // The file type index is one-based, so 1 selects the only entry.
                dialog.SetFileTypeIndex(1);
            }

            if (!string.IsNullOrEmpty(extension))
            {
                dialog.SetDefaultExtension(extension);
            }
            if (!string.IsNullOrEmpty(suggestedName))
            {
                dialog.SetFileName(suggestedName);
            }
            if (!string.IsNullOrEmpty(title))
            {
                dialog.SetTitle(title);
            }
            if (!string.IsNullOrEmpty(startIn))
            {
                // TrySetFolder returns quietly if the folder is missing, so the dialog opens at
                // its own default location.
                TrySetFolder(dialog, startIn);
            }

            // Show keeps its HRESULT (PreserveSig). Cancelling returns null, any other failure
            // throws, and success continues to GetResult.
            var rc = dialog.Show(owner);
            if (rc == ErrorCancelled)
            {
                return null;
            }
            Marshal.ThrowExceptionForHR(rc);

            // If no result item comes back, the caller gets null, the same as a cancel.
            if (dialog.GetResult(out var item) != 0)
            {
                return null;
            }
            try
            {
                // GetDisplayName is not PreserveSig, so a failure throws here; a blank path
                // becomes null.
                item.GetDisplayName(SigdnFileSysPath, out var path);
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            finally
            {
                // The item is released before the dialog's finally runs, so neither wrapper holds
                // its COM object afterwards.
                Marshal.ReleaseComObject(item);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// Shared body of the three open-dialog pickers; filterSpec and filterName are set only by
    /// PickAnyFile.
    /// </summary>
    private static string? Pick(
        nint owner,
        string title,
        string? startIn,
        bool pickFolders,
        string? extension,
        string? filterSpec = null,
        string? filterName = null)
    {
        var dialog = Create<IFileOpenDialog>(ClsidFileOpenDialog);
        try
        {
            if (dialog.GetOptions(out var options) != 0)
            {
                options = 0;
            }
            options |= FosForceFileSystem | FosPathMustExist | FosNoChangeDir;

            // Both branches clear multi-select, so GetResult always refers to a single item. Files
            // must also already exist.
            if (pickFolders)
            {
                options |= FosPickFolders;
                options &= ~FosAllowMultiSelect;
            }
            else
            {
                options |= FosFileMustExist;
                options &= ~FosAllowMultiSelect;
            }
            dialog.SetOptions(options);

            // filterSpec takes precedence. Otherwise an extension such as ".log" gives "*.log",
            // and an empty extension gives null, which means no filter.
            var spec = filterSpec ?? (string.IsNullOrEmpty(extension) ? null : "*" + extension);
            if (!pickFolders && spec != null)
            {
                // The label shown in the type drop-down is "Files" when the caller names no type.
                using var nameBuffer = new CoTaskMemString(filterName ?? "Files");
                using var specBuffer = new CoTaskMemString(spec);
                var filters = new[]
                {
                    new COMDLG_FILTERSPEC
                    {
                        pszName = nameBuffer.Pointer,
                        pszSpec = specBuffer.Pointer
                    }
                };
                dialog.SetFileTypes((uint)filters.Length, filters);
                dialog.SetFileTypeIndex(1);
            }

            if (!string.IsNullOrEmpty(title))
            {
                dialog.SetTitle(title);
            }

            if (!string.IsNullOrEmpty(startIn))
            {
                TrySetFolder(dialog, startIn);
            }

            // The same result handling as PickSave: cancelling gives null, and any other failure
            // HRESULT throws.
            var rc = dialog.Show(owner);
            if (rc == ErrorCancelled)
            {
                return null;
            }
            Marshal.ThrowExceptionForHR(rc);

            if (dialog.GetResult(out var item) != 0)
            {
                return null;
            }
            try
            {
                item.GetDisplayName(SigdnFileSysPath, out var path);
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// Generic so that one helper serves both dialog kinds. Invalid or missing folders are skipped
    /// before any shell call.
    /// </summary>
    private static void TrySetFolder<T>(T dialog, string folder) where T : class
    {
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
        {
            return;
        }

        var iid = typeof(IShellItem).GUID;
        // If the path cannot be parsed into a shell item, the start folder is left unset and
        // nothing is raised.
        if (SHCreateItemFromParsingName(folder, 0, ref iid, out var item) != 0)
        {
            return;
        }
        try
        {
            // Each type test queries the wrapper for that COM interface. The first interface the
            // object answers to is used, and IFileDialog is tried first. SetFolder's HRESULT is
            // ignored.
            switch (dialog)
            {
                case IFileDialog direct:
                    direct.SetFolder(item);
                    break;
                case IFileOpenDialog open:
                    open.SetFolder(item);
                    break;
                case IFileSaveDialog save:
                    save.SetFolder(item);
                    break;
            }
        }
        finally
        {
            Marshal.ReleaseComObject(item);
        }
    }

    /// <summary>
    /// Holds a UTF-16 copy of a string in COM task memory, for the raw pointers a COMDLG_FILTERSPEC
    /// needs.
    /// </summary>
    private sealed class CoTaskMemString : IDisposable
    {
        public CoTaskMemString(string value)
        {
            Pointer = Marshal.StringToCoTaskMemUni(value);
        }

        public nint Pointer { get; private set; }

        public void Dispose()
        {
            // Dispose zeroes the pointer after freeing it, so a second Dispose does nothing.
            if (Pointer != 0)
            {
                Marshal.FreeCoTaskMem(Pointer);
                Pointer = 0;
            }
        }
    }

    /// <summary>
    /// Two string pointers, the display name and the pattern, laid out in the same order as the
    /// native filter structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct COMDLG_FILTERSPEC
    {
        public nint pszName;
        public nint pszSpec;
    }

    /// <summary>
    /// Methods must follow the native vtable order exactly after the implied IUnknown slots.
    /// Reordering or removing a member shifts every later call to the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig members return the raw HRESULT; all other members throw on failure.
        /// </summary>
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(
            uint count,
            [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        [PreserveSig] int GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        [PreserveSig] int SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem selection);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        [PreserveSig] int GetResult(out IShellItem item);
        void AddPlace(IShellItem place, int allowed);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
        /// <summary>
        /// These two members come after the shared dialog members in the vtable, and only this
        /// interface declares them.
        /// </summary>
        void GetResults(out nint items);
        void GetSelectedItems(out nint items);
    }

    /// <summary>
    /// The base dialog interface with the same member order. TrySetFolder tries it before the
    /// derived interfaces.
    /// </summary>
    [ComImport]
    [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(
            uint count,
            [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        [PreserveSig] int GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        [PreserveSig] int SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem selection);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        [PreserveSig] int GetResult(out IShellItem item);
        void AddPlace(IShellItem place, int allowed);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
    }

    [ComImport]
    [Guid("84bccd23-5fde-4cdb-aea4-af64b83d78ab")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileSaveDialog
    {
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(
            uint count,
            [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        [PreserveSig] int GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        [PreserveSig] int SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem selection);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        [PreserveSig] int GetResult(out IShellItem item);
        void AddPlace(IShellItem place, int allowed);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
        /// <summary>
        /// The save-specific members come after the shared dialog members, in vtable order.
        /// </summary>
        void SetSaveAsItem(IShellItem item);
        void SetProperties(nint properties);
        void SetCollectedProperties(nint properties, int appendDefault);
        void GetProperties(out nint properties);
        void ApplyProperties(nint item, nint properties, nint action);
    }

    /// <summary>
    /// Only GetDisplayName is called, but earlier members must stay declared to keep its vtable
    /// slot correct.
    /// </summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(
            nint bindContext,
            ref Guid handler,
            ref Guid riid,
            out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(int form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
}
