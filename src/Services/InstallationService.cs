/*
 * Unpacks an embedded zip of the application into a chosen folder and registers it for the current
 * user. Registration covers Start menu and optional desktop shortcuts, a copy of the running
 * executable as uninstall.exe, an uninstall entry under HKCU and, on request, a Run value for
 * autostart. AppProcess finds copies of the application running from a folder and closes them;
 * both the wizard and Install call it before files are overwritten. Install reports progress
 * through IProgress and collects each step in a text log written to the temp folder. It turns
 * exceptions into a failed InstallResult rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace RevitServerChecker.Installer.Services;

public record InstallProgress(int Percent, string Message);
/// <summary>
/// Summary is shown to the user; InstalledExePath is set only on success and is what the finish
/// page uses for autostart and launch.
/// </summary>
public record InstallResult(bool Succeeded, string Summary, string? InstalledExePath = null);

public static class AppProcess
{
    public const string ProcessName = "RevitServerChecker";

    /// <summary>Запущенные копии программы (те, чей файл — в installDir; installDir=null — любой процесс по имени).</summary>
    public static List<Process> Find(string? installDir)
    {
        var list = new List<Process>();
        string? dir = null;
        if (!string.IsNullOrWhiteSpace(installDir))
        {
            try { dir = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar); }
            catch { dir = null; }
        }

        // Candidates are matched by process name first; the folder check then narrows them.
        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            // With no usable folder (null, blank or a path GetFullPath rejects), every process
            // with the name is kept.
            var keep = dir is null;
            if (!keep)
            {
                try
                {
                    var path = p.MainModule?.FileName;
                    // The appended separator makes a folder C:\Apps\RSC match
                    // C:\Apps\RSC\RevitServerChecker.exe but not a process under C:\Apps\RSC2; the
                    // comparison ignores case.
                    keep = path is not null
                        && Path.GetFullPath(path).StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                }
                catch { keep = true; } // нет доступа к пути — на всякий случай считаем своим
            }

            // Returned processes belong to the caller, who must dispose them; rejected ones are
            // disposed here.
            if (keep) list.Add(p);
            else p.Dispose();
        }
        return list;
    }

    public static int CountRunning(string? installDir)
    {
        var ps = Find(installDir);
        var n = ps.Count;
        foreach (var p in ps) p.Dispose();
        return n;
    }

    /// <summary>Закрывает все копии: корректно (CloseMainWindow), затем принудительно. true — когда всё закрыто.</summary>
    public static bool CloseAll(string? installDir, TimeSpan timeout)
    {
        var procs = Find(installDir);
        if (procs.Count == 0) return true;
        try
        {
            // All copies are asked to close their main window before any waiting, so they can shut
            // down in parallel.
            foreach (var p in procs)
            {
                try { if (!p.HasExited) p.CloseMainWindow(); } catch { }
            }
            // One deadline covers all processes. With a 10 second timeout, if the first exits
            // after 7 seconds the next gets about 3. Once the deadline has passed, each remaining
            // one is checked with a zero wait and killed if still running.
            var deadline = DateTime.UtcNow + timeout;
            foreach (var p in procs)
            {
                var left = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                try
                {
                    if (!p.WaitForExit(left))
                    {
                        p.Kill();
                        // After Kill, up to 3 more seconds are allowed per process; errors from
                        // exited or inaccessible processes are ignored.
                        p.WaitForExit(3000);
                    }
                }
                catch { }
            }
        }
        finally
        {
            foreach (var p in procs) p.Dispose();
        }
        // The result comes from a fresh scan rather than from the waits, so any copy still
        // running, or one started meanwhile, makes it false.
        return CountRunning(installDir) == 0;
    }
}

/// <summary>
/// Установщик: распаковывает встроенный payload.zip в выбранную папку,
/// создаёт ярлык в меню «Пуск» (и опционально на рабочем столе),
/// сохраняет деинсталлятор и запись в «Программы и компоненты».
/// </summary>
public class InstallationService
{
    public const string AppExeName = "RevitServerChecker.exe";
    public const string ProductName = "Revit Server Checker";
    public const string Publisher = "ELTENO.RU";
    public const string UninstallerName = "uninstall.exe";
    public const string UninstallRegistryKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RevitServerChecker";

    private const string PayloadResourceName = "PayloadZip";
    private const string PayloadPrefix = "payload/";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "RevitServerChecker";

    /// <summary>Предлагаемый путь установки для текущего пользователя.</summary>
    public string DefaultInstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", ProductName);

    /// <summary>
    /// Устанавливает приложение в каталог targetDir. Вызывать off‑UI‑потока.
    /// </summary>
    public Task<InstallResult> InstallAsync(
        string targetDir,
        bool createDesktopShortcut,
        IProgress<InstallProgress>? progress)
    {
        // Install converts exceptions into a failed InstallResult, so callers read the result
        // rather than catching.
        return Task.Run(() => Install(targetDir, createDesktopShortcut, progress));
    }

    private InstallResult Install(
        string targetDir,
        bool createDesktopShortcut,
        IProgress<InstallProgress>? progress)
    {
        var log = new StringBuilder();
        try
        {
            progress?.Report(new InstallProgress(0, "Чтение встроенного пакета…"));

            // 1) Достаём payload и подготавливаем список файлов.
            byte[] archive = LoadPayloadArchive();
            using var archiveStream = new MemoryStream(archive, writable: false);
            using var zip = new ZipArchive(archiveStream, ZipArchiveMode.Read);

            // Keeps only file entries under the payload/ prefix; backslashes are normalised first,
            // and entries ending in a slash are directory markers and are skipped.
            var entries = zip.Entries
                .Where(e => e.FullName.Replace('\\', '/').StartsWith(PayloadPrefix, StringComparison.Ordinal)
                            && !e.FullName.Replace('\\', '/').EndsWith("/", StringComparison.Ordinal))
                .ToList();

            // An archive with no such files is reported as a failure before anything is written.
            if (entries.Count == 0)
            {
                return new InstallResult(false,
                    "Встроенный пакет пуст (в установщике только placeholder-payload).\n\n" +
                    "Соберите установщик через `make installer` — Makefile упаковывает выход RevitServerChecker (Release) в payload.zip.");
            }

            // A missing app exe is only logged; shortcuts and the uninstall entry still point at
            // the expected path.
            var hasApp = entries.Any(e => e.FullName.Replace('\\', '/')
                .Equals(PayloadPrefix + AppExeName, StringComparison.OrdinalIgnoreCase));
            if (!hasApp)
                log.AppendLine("ВНИМАНИЕ: RevitServerChecker.exe не найден в пакете — ярлык может быть неверным.");

            Directory.CreateDirectory(targetDir);
            string baseFull = Path.GetFullPath(targetDir);
            // The trailing separator makes the later prefix test reject siblings: base C:\Target\
            // accepts C:\Target\a.dll but not C:\TargetX\a.dll.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar)) baseFull += Path.DirectorySeparatorChar;

            // 2) Закрываем запущенный экземпляр приложения — иначе распаковка
            // не сможет перезаписать залоченный RevitServerChecker.exe
            // (типичный сбой переустановки/обновления).
            if (AppProcess.CountRunning(targetDir) > 0)
            {
                progress?.Report(new InstallProgress(1, "Закрытие запущенного приложения…"));
                // A second check right before extraction, with an 8 second budget, catches copies
                // started after the wizard's own check.
                if (!AppProcess.CloseAll(targetDir, TimeSpan.FromSeconds(8)))
                {
                    return new InstallResult(false,
                        "«Revit Server Checker» запущен и не был закрыт.\n\n" +
                        "Закройте приложение (и любые фоновые запуски планировщика) и повторите установку.");
                }
                log.AppendLine("closed running instance before extract");
            }

            // 3) Распаковка файлов из payload с проверкой границ (анти‑Zip‑Slip).
            int total = entries.Count;
            progress?.Report(new InstallProgress(2, $"Распаковка: {total} файл(ов)…"));
            int done = 0;
            foreach (ZipArchiveEntry entry in entries)
            {
                // Strips the prefix and converts to the platform separator, so payload/lib/x.dll
                // becomes lib\x.dll on Windows.
                string relative = entry.FullName.Replace('\\', '/').Substring(PayloadPrefix.Length)
                    .Replace('/', Path.DirectorySeparatorChar);
                string dest = Path.GetFullPath(Path.Combine(targetDir, relative));

                // An entry whose resolved path leaves the target folder, such as payload/../x.exe,
                // aborts the whole install through the general catch.
                if (!dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Небезопасный путь в пакете: {entry.FullName}");

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);

                done++;
                // Extraction maps onto 2..90 percent: with 4 files the first gives 2 + 22 = 24 and
                // the last 2 + 88 = 90. Shortcuts and uninstaller then report 95, 97, 98 and 100.
                int percent = 2 + (int)(done / (double)total * 88); // 2..90
                progress?.Report(new InstallProgress(percent, "Распаковка: " + relative));
                log.AppendLine($"extract {relative}");
            }

            string installedExe = Path.Combine(targetDir, AppExeName);

            // 4) Ярлыки
            progress?.Report(new InstallProgress(95, "Создание ярлыка в меню «Пуск»…"));
            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string shortcutPath = Path.Combine(startMenu, "Revit Server Checker.lnk");
            // Shortcut failures are logged inside CreateShortcut and do not fail the install.
            CreateShortcut(shortcutPath, installedExe, targetDir, log);

            if (createDesktopShortcut)
            {
                progress?.Report(new InstallProgress(97, "Создание ярлыка на рабочем столе…"));
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string desktopLnk = Path.Combine(desktop, "Revit Server Checker.lnk");
                CreateShortcut(desktopLnk, installedExe, targetDir, log);
            }

            // 5) Деинсталлятор + запись в реестре
            progress?.Report(new InstallProgress(98, "Настройка деинсталлятора…"));
            // SetupUninstaller logs its own errors, so a missing uninstaller or registry entry
            // still yields a successful result.
            SetupUninstaller(targetDir, installedExe, log);

            // 6) Проталкиваем обновлённые ярлыки в панели задач/меню «Пуск»:
            // иначе Windows ещё долго показывает общесистемную иконку
            // вместо иконки приложения.
            ShellNotify.IconsChanged(log);

            WriteInstallLog(log.ToString());
            progress?.Report(new InstallProgress(100, "Готово"));
            return new InstallResult(true,
                $"Revit Server Checker установлен в:\n{targetDir}", installedExe);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access errors get a specific message suggesting another folder; the full exception
            // goes only to the log.
            WriteInstallLog(log.AppendLine(ex.ToString()).ToString());
            return new InstallResult(false,
                $"Не удалось записать в папку установки:\n{targetDir}\n\n" +
                "Возможно, папка занята другим процессом или заблокирована политикой. " +
                "Выберите другую папку и повторите установку.");
        }
        catch (Exception ex)
        {
            WriteInstallLog(log.AppendLine(ex.ToString()).ToString());
            return new InstallResult(false, $"Ошибка установки:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Reads the embedded resource named PayloadZip fully into a byte array; a missing resource
    /// throws, which Install turns into a failed result.
    /// </summary>
    private static byte[] LoadPayloadArchive()
    {
        using Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(PayloadResourceName);
        if (stream is null)
            throw new FileNotFoundException("Встроенный ресурс payload.zip не найден в установщике.");

        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Создаёт ярлык через WScript.Shell (COM IDispatch) без подключения
    /// сборки Interop — чтобы не тянуть конфликтующие с проекцией WPF ссылки.
    /// </summary>
    private static void CreateShortcut(string lnkPath, string targetExe, string workingDir, StringBuilder log, string? arguments = null)
    {
        try
        {
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) { log.AppendLine("WScript.Shell недоступен — ярлык не создан."); return; }

            // WScript.Shell is driven late-bound through dynamic; any COM error is caught below
            // and only logged, so a shortcut never stops the install.
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(lnkPath);
            shortcut.TargetPath = targetExe;
            shortcut.WorkingDirectory = workingDir;
            shortcut.Description = ProductName;
            // Icon index 0 takes the first icon in the target exe.
            shortcut.IconLocation = targetExe + ",0";
            if (!string.IsNullOrEmpty(arguments)) shortcut.Arguments = arguments;
            shortcut.Save();
            log.AppendLine($"shortcut {lnkPath}");
        }
        catch (Exception ex)
        {
            log.AppendLine($"Не удалось создать ярлык {lnkPath}: {ex.Message}");
        }
    }

    private static void SetupUninstaller(string targetDir, string installedExe, StringBuilder log)
    {
        // Собственный EXE (один файл) работает как деинсталлятор с флагом --uninstall:
        // копируем его в папку установки под именем uninstall.exe.
        string uninstallerPath = Path.Combine(targetDir, UninstallerName);
        try
        {
            // The installer copies its own running executable, since the same exe handles
            // --uninstall in App.
            string currentExe = Environment.ProcessPath ?? string.Empty;
            if (!string.IsNullOrEmpty(currentExe) && File.Exists(currentExe))
            {
                File.Copy(currentExe, uninstallerPath, overwrite: true);
                log.AppendLine($"uninstaller {uninstallerPath}");
            }
            else
            {
                log.AppendLine("Путь установщика не определён — деинсталлятор не скопирован.");
                uninstallerPath = string.Empty;
            }
        }
        catch (Exception ex)
        {
            log.AppendLine($"Не удалось скопировать деинсталлятор: {ex.Message}");
            uninstallerPath = string.Empty;
        }

        // Without an uninstaller copy, neither the removal shortcut nor the uninstall registry
        // entry is created.
        if (string.IsNullOrEmpty(uninstallerPath)) return;

        // Ярлык «Удалить» в меню «Пуск».
        string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        CreateShortcut(Path.Combine(startMenu, "Revit Server Checker — Удаление.lnk"),
            uninstallerPath, targetDir, log, "--uninstall");

        // Запись в «Программы и компоненты».
        try
        {
            using RegistryKey? key = Registry.CurrentUser
                .CreateSubKey(UninstallRegistryKey);
            if (key is null) { log.AppendLine("Не удалось открыть ключ реестра Uninstall (HKCU)."); return; }

            // Values go under HKCU, so the entry is per-user. The uninstaller path is quoted so
            // folders with spaces still work, and the quiet variant adds --quiet.
            key.SetValue("DisplayName", ProductName);
            key.SetValue("DisplayIcon", installedExe + ",0");
            key.SetValue("Publisher", Publisher);
            key.SetValue("InstallLocation", targetDir);
            key.SetValue("UninstallString", $"\"{uninstallerPath}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{uninstallerPath}\" --uninstall --quiet");
            // NoModify and NoRepair set to DWORD 1 leave only the remove action offered for the
            // entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

            try
            {
                // DisplayVersion comes from the installed exe's ProductVersion and is left unset
                // when it cannot be read.
                var ver = FileVersionInfo.GetVersionInfo(installedExe);
                if (!string.IsNullOrEmpty(ver.ProductVersion))
                    key.SetValue("DisplayVersion", ver.ProductVersion);
            }
            catch { /* версия недоступна — не критично */ }

            log.AppendLine("registry Uninstall key written");
        }
        catch (Exception ex)
        {
            log.AppendLine($"Не удалось записать ключ реестра Uninstall: {ex.Message}");
        }
    }

    /// <summary>
    /// Включает/выключает автозапуск для текущего пользователя
    /// через ключ Run (HKCU).
    /// </summary>
    public static void SetAutostart(bool enabled, string installedExe)
    {
        var log = new StringBuilder();
        try
        {
            using RegistryKey? key = Registry.CurrentUser
                .OpenSubKey(RunKeyPath, writable: true);
            // The Run key is opened, not created; if it does not exist the choice is only logged.
            if (key is null) { log.AppendLine("autostart: Run key unavailable"); }
            else if (enabled)
            {
                // The path is quoted so a folder containing spaces is started as one command.
                key.SetValue(RunValueName, "\"" + installedExe + "\"", RegistryValueKind.String);
                log.AppendLine($"autostart enabled → {installedExe}");
            }
            else
            {
                // Disabling tolerates an absent value, so unchecking autostart on a fresh install
                // does nothing.
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
                log.AppendLine("autostart disabled");
            }
        }
        catch (Exception ex)
        {
            log.AppendLine($"autostart failed: {ex.Message}");
        }

        // Each call writes its own timestamped log file, separate from the install log.
        WriteInstallLog(log.ToString());
    }

    private static void WriteInstallLog(string content)
    {
        try
        {
            // File names carry the local time to the second; any write failure is ignored.
            string path = Path.Combine(Path.GetTempPath(),
                $"RevitServerChecker-install-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            File.WriteAllText(path, content, Encoding.UTF8);
        }
        catch { /* лог не обязателен */ }
    }
}
