using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace RevitServerChecker.Installer.Services;

public record InstallProgress(int Percent, string Message);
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
            // An unparsable folder leaves dir null, which falls back to matching every process by
            // name.
            try { dir = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar); }
            catch { dir = null; }
        }

        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            var keep = dir is null;
            if (!keep)
            {
                try
                {
                    var path = p.MainModule?.FileName;
                    // The appended separator stops a folder from matching its siblings: dir
                    // C:\Apps\RSC must not claim C:\Apps\RSC2\RevitServerChecker.exe.
                    keep = path is not null
                        && Path.GetFullPath(path).StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                }
                catch { keep = true; } // нет доступа к пути — на всякий случай считаем своим
            }

            // Rejected processes are disposed here; the caller owns the returned ones and must
            // dispose them.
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
            foreach (var p in procs)
            {
                try { if (!p.HasExited) p.CloseMainWindow(); } catch { }
            }
            var deadline = DateTime.UtcNow + timeout;
            foreach (var p in procs)
            {
                // One deadline shared by all processes bounds the total wait. With a 10 s timeout,
                // if the first exits after 7 s, the next gets 3 s and later ones get 0.
                var left = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                try
                {
                    if (!p.WaitForExit(left))
                    {
                        p.Kill();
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
        // Recount instead of trusting the waits, since errors above are swallowed.
        return CountRunning(installDir) == 0;
    }
}
