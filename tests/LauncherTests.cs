/*
 * Starts the built Launcher from the temporary folder, reads the first line the game prints
 * through the Launcher's output, stops the game processes started since the test began, and checks
 * that the line opens with CHESS ONLINE.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void LauncherStartsTheGameFromItsOwnFolder()
    {
        var started = DateTime.Now;
        // The build folder is taken as four levels above the test output folder.
        var build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../build"));
        var start = new ProcessStartInfo(Path.Combine(build, "Launcher")) { WorkingDirectory = Path.GetTempPath(), RedirectStandardOutput = true };
        using var launcher = Process.Start(start);
        // The game inherits the Launcher's output and prints its first screen there.
        var screen = launcher.StandardOutput.ReadLine();
        foreach (var game in Process.GetProcessesByName("SahOnline.exe"))
            if (game.StartTime >= started) game.Kill();
        Assert.StartsWith("CHESS ONLINE", screen);
    }
}
