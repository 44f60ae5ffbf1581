/*
 * Drives a four-page install wizard: license acceptance, then folder and options, then progress,
 * then finish. ShowStep is the single place that switches pages, step markers and the Next/Back
 * buttons from the _step field. Next_Click dispatches on _step. On step 1 it first asks
 * EnsureAppClosedAsync to close running copies in the chosen folder, then RunInstallAsync hands
 * the work to InstallationService on a worker thread and stores the outcome in _result. Step 3
 * reads _result to apply the autostart and launch choices before closing the window.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using RevitServerChecker.Installer.Services;

namespace RevitServerChecker.Installer;

/// <summary>Мастер установки. Шаги: лицензионное соглашение → папка+опции → установка → готово.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Step marker colours are parsed from hex once and shared by SetStep; the active marker gets
    /// the first brush and white text, the others the muted pair.
    /// </summary>
    private static readonly Brush ActiveDot = (Brush)new BrushConverter().ConvertFromString("#2563EB")!;
    private static readonly Brush InactiveDot = (Brush)new BrushConverter().ConvertFromString("#475569")!;
    private static readonly Brush ActiveText = Brushes.White;
    private static readonly Brush InactiveText = (Brush)new BrushConverter().ConvertFromString("#94A3B8")!;

    // Текст лицензии задаётся здесь в коде (он же «вшит» в бинарь).
    private const string LicenseText =
        "Revit Server Checker\n\n" +
        "Утилита контроля доступности Revit Server (2019–2026): периодически проверяет серверы " +
        "(DNS, ICMP, TCP :80, TCP :808, REST) и уведомляет о падении и восстановлении — в Telegram " +
        "и всплывающими сообщениями Windows.\n\n" +
        "ВАЖНО: мониторинг работает, только пока приложение запущено. Чтобы серверы проверялись после " +
        "перезагрузки, включите «Запускать при входе в Windows».\n\n" +
        "Устанавливая это приложение, вы соглашаетесь использовать его в соответствии с условиями, " +
        "опубликованными на https://elteno.example. Программа предоставляется «как есть», без каких-либо " +
        "гарантий.\n\nТехническая поддержка: Telegram @elteno_support.";

    private readonly InstallationService _service = new();
    /// <summary>
    /// Current page index, 0 to 3; set only by ShowStep and read by the button handlers to decide
    /// what Next and Back do.
    /// </summary>
    private int _step;
    /// <summary>
    /// Outcome of the last install; it stays null until step 2 completes, and step 3 uses it to
    /// decide whether autostart and launch apply.
    /// </summary>
    private InstallResult? _result;

    public MainWindow()
    {
        InitializeComponent();
        tbEula.Text = LicenseText;
        // The folder box starts with the per-user default; an empty or whitespace-only box later
        // falls back to the same default.
        tbTarget.Text = _service.DefaultInstallDir;
        ShowStep(0);
    }

    private void ShowStep(int step)
    {
        _step = step;
        PageEula.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
        PageFolder.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        PageProgress.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PageFinish.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

        SetStep(DotEula, TextEula, step == 0);
        SetStep(DotFolder, TextFolder, step == 1);
        SetStep(DotProgress, TextProgress, step == 2);
        SetStep(DotFinish, TextFinish, step == 3);

        // Back exists only on the folder page, and Next is hidden during the progress page so the
        // install cannot be restarted or skipped mid-run.
        btnBack.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        btnNext.Content = step switch { 0 => "Далее", 1 => "Установить", 3 => "Готово", _ => "Далее" };
        btnNext.Visibility = step == 2 ? Visibility.Collapsed : Visibility.Visible;

        // On the license page Next follows the acceptance checkbox; every other page re-enables
        // it, which is also how a declined close on step 1 restores the button.
        if (step == 0)
            btnNext.IsEnabled = cbAccept.IsChecked == true;
        else
            btnNext.IsEnabled = true;
    }

    private static void SetStep(System.Windows.Shapes.Ellipse dot, System.Windows.Controls.TextBlock text, bool active)
    {
        dot.Fill = active ? ActiveDot : InactiveDot;
        text.Foreground = active ? ActiveText : InactiveText;
    }

    private void Accept_Changed(object sender, RoutedEventArgs e)
    {
        // The checkbox gates Next only while the license page is shown, so toggling it elsewhere
        // leaves the button alone.
        if (_step == 0) btnNext.IsEnabled = cbAccept.IsChecked == true;
    }

    private void BrowseTarget_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Папка установки" };
        if (dlg.ShowDialog() == true) tbTarget.Text = dlg.FolderName;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_step == 1) ShowStep(0);
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case 0:
                ShowStep(1);
                break;
            case 1:
                // If copies are still running or the user declines to close them, the wizard stays
                // on step 1. Next is disabled while the copies are being closed, so a second click
                // cannot start a second install.
                btnNext.IsEnabled = false;
                if (await EnsureAppClosedAsync())
                    await RunInstallAsync();
                else
                    ShowStep(_step);
                break;
            case 3:
                // Autostart and launch apply only after a successful install with a known exe
                // path; SetAutostart is called with false too, which removes the Run entry when
                // the box is unchecked.
                if (_result?.Succeeded == true && !string.IsNullOrEmpty(_result.InstalledExePath))
                {
                    InstallationService.SetAutostart(cbAutostart.IsChecked == true, _result.InstalledExePath);
                    if (cbLaunch.IsChecked == true)
                    {
                        try
                        {
                            // Launch failures are swallowed so the wizard still closes.
                            Process.Start(new ProcessStartInfo(_result.InstalledExePath) { UseShellExecute = true });
                        }
                        catch { }
                    }
                }
                Close();
                break;
        }
    }

    private async Task<bool> EnsureAppClosedAsync()
    {
        // Uses the same folder rule as RunInstallAsync, so only copies running from the folder
        // about to be written are counted.
        var target = string.IsNullOrWhiteSpace(tbTarget.Text) ? _service.DefaultInstallDir : tbTarget.Text.Trim();
        if (AppProcess.CountRunning(target) == 0)
            return true;

        if (MessageBox.Show(
                $"«{InstallationService.ProductName}» сейчас запущен.\n\n" +
                "Установщик не может обновить запущенное приложение.\n\n" +
                "«Да» — закрыть его автоматически и продолжить установку.\n" +
                "«Нет» — я закрою вручную (установка будет отменена).",
                "Приложение запущено", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;

        // CloseAll blocks on WaitForExit for up to the timeout plus a kill wait, so it runs on a
        // worker thread to keep the window responsive.
        var closed = await Task.Run(() => AppProcess.CloseAll(target, TimeSpan.FromSeconds(10)));
        if (!closed)
        {
            MessageBox.Show(
                "Не удалось закрыть приложение.\nЗакройте его вручную и повторите установку.",
                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        return true;
    }

    private async Task RunInstallAsync()
    {
        var target = string.IsNullOrWhiteSpace(tbTarget.Text) ? _service.DefaultInstallDir : tbTarget.Text.Trim();
        var desktop = cbDesktop.IsChecked == true;

        ShowStep(2);

        // Progress is created on the UI thread, so reports from the worker are posted back to it
        // and can update the bar and message directly.
        var progress = new Progress<InstallProgress>(p =>
        {
            pbInstall.Value = p.Percent;
            tbProgressMsg.Text = p.Message;
        });

        _result = await _service.InstallAsync(target, desktop, progress);

        tbFinishMsg.Text = _result.Summary;
        ShowStep(3);
        // A failure colours the summary red; the success path keeps the default brush.
        if (!_result.Succeeded)
            tbFinishMsg.Foreground = (Brush)new BrushConverter().ConvertFromString("#EF4444")!;
    }
}
