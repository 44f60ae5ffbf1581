using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using RevitServerChecker.Installer.Services;

namespace RevitServerChecker.Installer;

// Точка входа установщика.
//  • запуск без аргументов — мастер установки;
//  • --uninstall — режим деинсталляции прямо из «Программы и компоненты».
// Деинсталлятор лежит в папке приложения и удаляет её. Поскольку установщик лежит в папке,
// которую удаляет, он перезапускает САМОГО себя копией во временную папку и уходит (иначе .exe
// будет занят). Копия получает путь реальной установки через аргумент --relocated.
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Contains("--uninstall"))
        {
            // No window is shown in this mode, so the process ends only through the explicit
            // Shutdown calls; every path in RunUninstall must reach one.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            RunUninstall(e.Args);
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    private void RunUninstall(string[] args)
    {
        var quiet = args.Contains("--quiet");
        var relocated = Array.IndexOf(args, "--relocated");

        // A missing --relocated, or the flag as the last argument with no path after it, means
        // this is the copy running inside the install folder.
        if (relocated < 0 || relocated + 1 >= args.Length)
        {
            // Первый запуск: «прячемся» во временной папке и запускаем себя оттуда, указав, где
            // лежит реальная установка. Исходный .exe тем временем можно удалить.
            var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            try
            {
                var tempExe = Path.Combine(Path.GetTempPath(), $"elteno-uninstall-{Guid.NewGuid():N}.exe");
                File.Copy(Environment.ProcessPath!, tempExe, true);
                // installDir has its trailing separator trimmed because a backslash just before
                // the closing quote would escape the quote and break the argument.
                Process.Start(new ProcessStartInfo(tempExe)
                {
                    UseShellExecute = true,
                    Arguments = $"--uninstall --relocated \"{installDir}\"" + (quiet ? " --quiet" : ""),
                });
            }
            catch (Exception ex)
            {
                if (!quiet)
                {
                    MessageBox.Show("Не удалось запустить деинсталлятор:\n" + ex.Message,
                        "Удаление", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Exit even when the copy failed to start, so this .exe is no longer held open.
            Shutdown();
            return;
        }

        // Копия из временной папки: удаляем папку, указанную в --relocated.
        var target = args[relocated + 1];

        // With --quiet the removal goes ahead without confirmation.
        if (!quiet &&
            MessageBox.Show($"Удалить «{InstallationService.ProductName}» из:\n{target}?",
                            "Удаление", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            Shutdown();
            return;
        }

        var result = new UninstallationService().Uninstall(target, null);

        if (!quiet)
        {
            MessageBox.Show(result.Summary, "Удаление",
                MessageBoxButton.OK, result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        Shutdown();
    }
}
