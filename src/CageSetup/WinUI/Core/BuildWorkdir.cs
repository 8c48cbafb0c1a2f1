using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CageSetup.WinUI.Core;

/// <summary>Where the client build does its work when the real path cannot be used: plain ASCII, staged if not.</summary>
/// <remarks>
/// <para>
/// The build shells out to <c>patch.bat</c> / <c>patch.ps1</c> and two
/// vendored jars, and apktool, signing and zipalign all treat their
/// arguments as text in the console code page (437 on an English system):
/// a non-ASCII path comes back mangled and the build dies with
/// <c>invalid option -- 'a'</c> / <c>Error [0x8007011B] HRESULT_FROM_WIN32(
/// ERROR_DIRECTORY)</c>, i.e. "location not valid."
/// </para>
/// <para>
/// So when the install lives on such a path the build runs in a plain ASCII
/// mirror under <c>%ProgramData%</c> and the finished APK is moved back.
/// </para>
/// <para>
/// Pure so the choice is testable without a build. Mirroring the tree is
/// done by the builder, which knows what a build product is.
/// </para>
/// </remarks>
public static class BuildWorkdir
{
    /// <summary>Whether the text needs staging: anything but 7-bit ASCII.</summary>
    public static bool IsNotAscii(string? text)
    {
        // Null and empty count as ASCII, so For returns them as given rather than staging.
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var c in text)
            if (c > 127) return true;
        return false;
    }

    /// <summary>The directory the build should run in, and whether that is a ferry.</summary>
    public static string For(string? requested, out bool staged)
    {
        staged = IsNotAscii(requested);
        // Unstaged, the requested path is returned unchanged, so a null request stays null.
        return staged ? StagingRoot() : requested!;
    }

    /// <summary>
    /// The fixed ASCII parent the build ferries through.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Fixed so a build can be cleaned up after the process that made it has
    /// gone, and per installation: two copies of the program on one machine
    /// must not share a work tree. The tag is not the record of what a
    /// staged tree was built for (<see cref="ClientBuild"/>
    /// is for that): it only keeps two installations apart, so any change of it
    /// costs at most one re-copy of the work tree.
    /// </para>
    /// <para>
    /// Under <c>%ProgramData%</c> when that is reachable; otherwise at the
    /// drive root, which always is (Windows itself lives on that drive).
    /// </para>
    /// </remarks>
    public static string StagingRoot()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The tag is 16 hex characters, so the name is always ASCII whatever the install path is.
        var name = "TheCageSetup-" + InstallationTag();
        // The tag is only ASCII, but ProgramData itself can carry non-ASCII
        // (a Cyrillic user profile): staging under it would be no stage at
        // all, exactly what the detection exists to refuse, so the own
        // path is tested rather than assumed ASCII.
        if (!IsNotAscii(programData) && Directory.Exists(programData))
            return Path.Combine(programData, name, "build");
        // The fallback skips the "build" level, so the tagged folder itself is the staging root
        // there.
        return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", name);
    }

    /// <summary>The build's own tree inside the staging parent.</summary>
    public static string WorkTree(string staging) => Path.Combine(staging, "work");

    /// <summary>
    /// Copies one tree over another, creating what is missing: what keeps
    /// the staged work tree attached to the source across rebuilds without
    /// deleting the ~700 MB of output a decompile leaves in it.
    /// </summary>
    /// <remarks>
    /// Overwrites every file the source has, keeping its timestamp, and
    /// touches nothing the source does not have.
    /// </remarks>
    public static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Directories are created first so empty ones are mirrored too; files create their own
        // parent again in case one appeared meanwhile.
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            try { File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(file)); }
            catch { /* the timestamp is a nicety */ }
        }
    }

    /// <summary>Replaces a tree with a copy of another: the source's version of the tooling wins.</summary>
    /// <remarks>
    /// The staged copy of the tooling must be brought up to date with the
    /// source instead of trusted because it exists: a stale vendored jar or
    /// patch script would make a staged build differ from an in-place one
    /// for no reason a user could find.
    /// </remarks>
    public static void ReplaceTree(string from, string to)
    {
        TryDeleteTree(to);
        CopyTree(from, to);
    }

    /// <summary>The staging parent, and the installation-tagged directory under it when that was what was made.</summary>
    /// <remarks>
    /// Removes the parent too once the work tree was its last resident, and
    /// only then: an earlier release's tree of this installation can still
    /// be there, and deleting past it would be deleting something we never
    /// put there.
    /// </remarks>
    public static void CleanupStaging(string staging)
    {
        TryDeleteTree(staging);
        try
        {
            // Trimmed so a trailing separator does not make the staging folder its own parent.
            var parent = Path.GetDirectoryName(staging.TrimEnd(Path.DirectorySeparatorChar));
            // Only a parent carrying this program's prefix and left empty is removed; anything
            // else in it keeps it.
            if (parent is not null &&
                Path.GetFileName(parent).StartsWith("TheCageSetup-", StringComparison.Ordinal) &&
                Directory.Exists(parent) &&
                !Directory.EnumerateFileSystemEntries(parent).Any())
            {
                Directory.Delete(parent);
            }
        }
        catch { /* leaving an empty directory behind is harmless */ }
    }

    /// <summary>
    /// Moves a built file to where it belongs, leaving no staged copy at the
    /// source: the handover for a staged build, whose source tree must end as
    /// close to how it started as possible without being re-decompiled.
    /// </summary>
    /// <remarks>
    /// Deletes first and moves, falling back to copy-and-delete: the target's
    /// directory may not exist yet (it is then created), and Windows
    /// will not overwrite through <c>File.Move</c>.
    /// </remarks>
    public static void PlaceFile(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        try
        {
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }
        catch
        {
            // Copy-and-delete covers a failed move, such as one across volumes; a failure of the
            // copy itself is not caught.
            File.Copy(from, to, overwrite: true);
            try { File.Delete(from); } catch { /* the source's own cleanup still runs */ }
        }
    }

    /// <summary>Deletes whatever is under a path, clearing read-only attributes the build's tools sometimes leave.</summary>
    public static void TryDeleteTree(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return;
            foreach (var entry in Directory.EnumerateFileSystemEntries(path))
            {
                FileAttributes attrs;
                try { attrs = File.GetAttributes(entry); }
                catch { continue; }
                if (attrs.HasFlag(FileAttributes.ReparsePoint))
                {
                    // A link is deleted as a link: following it would be
                    // deleting whatever it points at, possibly outside this
                    // tree, with the rest of the work.
                    if (attrs.HasFlag(FileAttributes.Directory)) Directory.Delete(entry);
                    else File.Delete(entry);
                    continue;
                }
                // Plain directories recurse; a child that cannot be removed makes its parent's
                // delete fail, caught below.
                if (attrs.HasFlag(FileAttributes.Directory)) TryDeleteTree(entry);
                else
                {
                    try { File.SetAttributes(entry, FileAttributes.Normal); } catch { }
                    try { File.Delete(entry); } catch { }
                }
            }
            Directory.Delete(path);
        }
        catch { /* a next run recreates the directory; a stale one costs disk, not correctness */ }
    }

    /// <summary>The line the UI shows for the build folder, explaining the ferry when one is in use.</summary>
    public static string Describe(string? requested, string effective, bool staged)
    {
        if (!staged) return "Build folder: " + effective;
        return "Build folder: " + requested + " is not plain ASCII, so the build runs in " + effective +
               " and the client is moved back. Your files are not changed.";
    }

    private static string InstallationTag()
    {
        string full;
        // Lower-cased and trimmed so the same folder always gives the same tag; an unresolvable
        // root hashes as an empty string.
        try { full = Path.GetFullPath(GameFiles.Root).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant(); }
        catch { full = string.Empty; }
        // The first 8 bytes of the SHA-256, as hex.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)), 0, 8).ToLowerInvariant();
    }
}
