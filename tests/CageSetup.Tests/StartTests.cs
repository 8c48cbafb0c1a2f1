using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

public class StartTests
{
    [Fact]
    public void TheFirstWindowFitsInsideTheWorkAreaAndIsCentredOnIt()
    {
        // A 1680x1140 request on a 1920x1040 work area at (100, 0) with a 24-pixel margin.
        var (width, height, x, y) = WindowLayout.Fit(1680, 1140, 100, 0, 1920, 1040, 24);
        Assert.Equal((1680, 992), (width, height));
        Assert.Equal((100 + 120, 24), (x, y));
        // A margin wider than the screen still leaves a window of at least one pixel.
        var tiny = WindowLayout.Fit(800, 600, 0, 0, 10, 10, 50);
        Assert.Equal((1, 1), (tiny.Width, tiny.Height));
    }

    [Fact]
    public void TheAgentLogRollsToOneOldCopyPastItsLimit()
    {
        using var root = new TempRoot();
        string path = AgentLog.PathFor(root.Dir);
        File.WriteAllText(path, new string('x', (int)AgentLog.MaxBytes + 1));

        AgentLog.Write(root.Dir, "after the roll");

        Assert.Equal(AgentLog.MaxBytes + 1, new FileInfo(path + ".1").Length);
        Assert.EndsWith("after the roll" + Environment.NewLine, File.ReadAllText(path));
    }
}
