/*
 * Uninstalls the per-user installation in a fixed order: closes running app processes tied to the
 * install folder, removes the Run autostart value, deletes shortcuts, deletes the Uninstall
 * registry key, deletes the folder, then asks the shell to refresh icons. Each step except process
 * closing catches and logs its own errors, so one failure does not stop the later steps. Only the
 * folder deletion decides success. The collected log is written to a temp file on every exit path,
 * including both catch blocks.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace RevitServerChecker.Installer.Services;

public record UninstallResult(bool Succeeded, string Summary);

/// <summary>
/// Удаляет ярлыки, автозапуск, запись в «Программы и компоненты» и папку установки,
/// созданную <see cref="InstallationService"/>.
/// </summary>
public class UninstallationService
{
    private const string RunKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "RevitServerChecker";

    /// <summary>
    /// Удаляет установку из <paramref name="installDir"/>. Вызывать off‑UI‑потока.
    /// </summary>
    public UninstallResult Uninstall(string installDir, IProgress<InstallProgress>? progress = null)
    {
        var log = new StringBuilder();
        try
        {
            progress?.Report(new InstallProgress(0, "Закрытие приложения…"));
            // Processes are closed before any files are touched, because files held open by a
            // running copy could not be deleted later; a 10-second limit is passed in.
            AppProcess.CloseAll(installDir, TimeSpan.FromSeconds(10));

            progress?.Report(new InstallProgress(15, "Удаление автозапуска…"));
            RemoveAutostart(log);

            progress?.Report(new InstallProgress(25, "Удаление ярлыков…"));
            DeleteShortcuts(log);

            progress?.Report(new InstallProgress(45, "Удаление записи в реестре…"));
            RemoveRegistry(log);

            progress?.Report(new InstallProgress(60, "Удаление файлов…"));
            bool removedDir = DeleteInstallDir(installDir, log);

            // Обновляем иконки Explorer, чтобы удалённые ярлыки не «зависали» с иконкой приложения.
            ShellNotify.IconsChanged(log);

            progress?.Report(new InstallProgress(100, "Готово"));
            WriteLog(log.ToString());

            string summary = removedDir
                ? $"«{InstallationService.ProductName}» удалён."
                : $"«{InstallationService.ProductName}» удалён, но часть файлов удалить не удалось " +
                  $"(возможно, заняты). Проверьте папку:\n{installDir}";
            // Succeeded reflects only the folder result; failures in the shortcut, autostart or
            // registry steps appear only in the log.
            return new UninstallResult(removedDir, summary);
        }
        catch (UnauthorizedAccessException)
        {
            // Reached only when an exception escapes the sequence itself, such as from closing
            // processes or a progress callback, since each step helper catches its own errors.
            WriteLog(log.AppendLine("access denied").ToString());
            return new UninstallResult(false,
                "Не удалось удалить часть файлов (возможно, приложение ещё запущено).\n" +
                "Закройте приложение и повторите удаление.");
        }
        catch (Exception ex)
        {
            WriteLog(log.AppendLine(ex.ToString()).ToString());
            return new UninstallResult(false, "Ошибка удаления:\n" + ex.Message);
        }
    }

    private static void DeleteShortcuts(StringBuilder log)
    {
        string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        foreach (string lnk in new[]
        {
            Path.Combine(startMenu, "Revit Server Checker.lnk"),
            Path.Combine(startMenu, "Revit Server Checker — Удаление.lnk"),
            Path.Combine(desktop, "Revit Server Checker.lnk"),
        })
        {
            // A missing shortcut is skipped silently, and each link has its own try, so one locked
            // file does not block the others.
            try { if (File.Exists(lnk)) { File.Delete(lnk); log.AppendLine($"del {lnk}"); } }
            catch (Exception ex) { log.AppendLine($"skip {lnk}: {ex.Message}"); }
        }
    }

    private static void RemoveAutostart(StringBuilder log)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing Run key gives null through the null-conditional, so an absent key and an
            // absent value both end here; past this check, key is non-null.
            if (key?.GetValue(RunValueName) is null)
            {
                log.AppendLine("autostart: entry not present");
                return;
            }

            key.DeleteValue(RunValueName, throwOnMissingValue: false);
            log.AppendLine("autostart entry removed");
        }
        catch (Exception ex) { log.AppendLine($"autostart skip: {ex.Message}"); }
    }

    private static void RemoveRegistry(StringBuilder log)
    {
        try
        {
            // Passing false suppresses the exception for a missing subkey, so repeating the
            // uninstall still logs the key as removed.
            Registry.CurrentUser.DeleteSubKeyTree(InstallationService.UninstallRegistryKey, false);
            log.AppendLine("registry Uninstall key removed");
        }
        catch (Exception ex) { log.AppendLine($"registry skip: {ex.Message}"); }
    }

    private static bool DeleteInstallDir(string installDir, StringBuilder log)
    {
        try
        {
            if (Directory.Exists(installDir))
            {
                Directory.Delete(installDir, true);
                log.AppendLine($"deleted {installDir}");
            }
            // Existence is re-checked rather than assumed, so an already absent folder (for
            // example, on a second run) also counts as success.
            return !Directory.Exists(installDir);
        }
        catch (Exception ex)
        {
            log.AppendLine($"delete dir failed: {ex.Message}");
            return false;
        }
    }

    private static void WriteLog(string content)
    {
        try
        {
            // The name has one-second resolution, so two runs within the same second write to the
            // same file, and the later run overwrites it.
            string path = Path.Combine(Path.GetTempPath(),
                $"RevitServerChecker-uninstall-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            File.WriteAllText(path, content, Encoding.UTF8);
        }
        catch { /* лог не обязателен */ }
    }
}
