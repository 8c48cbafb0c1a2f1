using CageSetup.WinUI.Core;
using Xunit;

// GameFiles and the profile cache are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CageSetup.Tests;

/// <summary>
/// A fresh program folder for one test: GameFiles.BaseDir follows AppContext.BaseDirectory, so
/// every path the program computes lands under it; the profile cache is dropped on the way in and out.
/// </summary>
public sealed class TempRoot : IDisposable
{
    private readonly object? _previous = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "cage-test-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

    public TempRoot()
    {
        Directory.CreateDirectory(Dir);
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Dir);
        ProfileRuntime.Invalidate();
    }

    /// <summary>Writes a file under the root, creating its folder.</summary>
    public string Put(string relative, string contents = "")
    {
        string path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, contents);
        return path;
    }

    public void Dispose()
    {
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", _previous);
        ProfileRuntime.Invalidate();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
