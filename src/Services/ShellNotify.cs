using System.Runtime.InteropServices;
using System.Text;

namespace RevitServerChecker.Installer.Services;

/// <summary>
/// Оболочка оповещает о сбросе кэша иконок после установки: иначе
/// панель задач и меню «Пуск» ещё долго показывают общесистемную иконку
/// вместо новой иконки приложения из ярлыка.
/// </summary>
internal static class ShellNotify
{
    /// <summary>
    /// With SHCNE_ASSOCCHANGED, both item arguments are passed as zero, so the SHCNF_IDLIST flag
    /// carries no items.
    /// </summary>
    private const uint SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0000;

    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    /// <summary>Помечает ассоциации изменёнными — Explorer перечитает иконки.</summary>
    public static void IconsChanged(StringBuilder log)
    {
        try
        {
            // Failures such as a missing entry point are only logged and never stop install or
            // uninstall.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0);
            log.AppendLine("shell notified: SHCNE_ASSOCCHANGED (обновление кэша иконок)");
        }
        catch (Exception ex)
        {
            log.AppendLine($"shell notify failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
