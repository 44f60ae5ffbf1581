/*
 * Runs a copy of /bin/sleep renamed to the app's process name from a fresh temp folder, then
 * checks that AppProcess counts and closes it by folder.
 */
using System.Diagnostics;
using RevitServerChecker.Installer.Services;
using Xunit;

namespace RevitServerChecker.Installer.Tests;

public class AppProcessTests
{
    [Fact]
    public void CloseAll_ClosesTheCopyInItsFolderAndNotInASibling()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rsc-test-" + Guid.NewGuid().ToString("N") + "2");
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, AppProcess.ProcessName);
        File.Copy("/bin/sleep", exe);
        using var process = Process.Start(exe, "30");
        try
        {
            Assert.Equal(1, AppProcess.CountRunning(dir));
            // Dropping the trailing "2" gives a path that is a string prefix of dir, so this
            // asserts that a sibling folder whose name merely starts the same way is not matched.
            Assert.Equal(0, AppProcess.CountRunning(dir[..^1]));

            Assert.True(AppProcess.CloseAll(dir, TimeSpan.FromSeconds(1)));
            Assert.True(process.HasExited);
        }
        finally
        {
            if (!process.HasExited) process.Kill();
            Directory.Delete(dir, true);
        }
    }
}
