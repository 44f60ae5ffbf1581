/*
 * Runs the installer end to end in fresh temp paths: installs, checks the unpacked executable, the
 * uninstaller and the progress reports, then uninstalls. It also checks that installing onto an
 * existing file returns a failed result instead of throwing.
 */
using RevitServerChecker.Installer.Services;
using Xunit;

namespace RevitServerChecker.Installer.Tests;

public class InstallationTests
{
    /// <summary>
    /// The name contains spaces, and the Guid makes each returned path unique.
    /// </summary>
    private static string NewTempPath() =>
        Path.Combine(Path.GetTempPath(), "rsc test " + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task InstallAsync_UnpacksThePayloadAndUninstallRemovesIt()
    {
        var dir = NewTempPath();
        var percents = new List<int>();
        try
        {
            var result = await new InstallationService().InstallAsync(dir, true,
                new SyncProgress(p => percents.Add(p.Percent)));

            Assert.True(result.Succeeded, result.Summary);
            var exe = Path.Combine(dir, InstallationService.AppExeName);
            Assert.Equal(exe, result.InstalledExePath);
            Assert.StartsWith("Stand-in", File.ReadAllText(exe));
            Assert.True(File.Exists(Path.Combine(dir, InstallationService.UninstallerName)));
            // Only the highest percent is checked, so progress must reach 100 at some point, but
            // its order is not asserted.
            Assert.Equal(100, percents.Max());

            var removal = new UninstallationService().Uninstall(dir);

            Assert.True(removal.Succeeded, removal.Summary);
            Assert.False(Directory.Exists(dir));
        }
        finally
        {
            // Only reached with the folder still present if uninstall failed or an assertion threw
            // before it.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task InstallAsync_IntoAFile_FailsWithoutThrowing()
    {
        var file = NewTempPath();
        File.WriteAllText(file, "");
        try
        {
            var result = await new InstallationService().InstallAsync(file, false, null);

            Assert.False(result.Succeeded);
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Calls the callback inline, unlike Progress&lt;T&gt;, which posts to a captured context, so
    /// percents is complete when InstallAsync's await returns.
    /// </summary>
    private sealed class SyncProgress(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }
}
