/*
 * Builds a crash report after the game client exits, combining up to three independent probes: a
 * recent Application Error event from the Windows event log, the newest recent crash dump file,
 * and the tail of the most recently written client log. Each probe runs in its own try block, so a
 * failure in one only leaves its fields unset and the others still run. The results feed IsCrash,
 * which sets CrashDetected, and a chain of checks then picks one Russian-language recommendation.
 * Every line written to the StringBuilder ends up in Summary, alongside the structured fields of
 * CrashReportInfo.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DalvaRio.Launcher.Core.Diagnostics;

/// <summary>
/// Collects diagnostics after a client crash for troubleshooting purposes.
/// </summary>
public static partial class ClientCrashDiagnostic
{
    /// <summary>
    /// The unchecked cast turns 0xC0000005, which is above int.MaxValue, into the negative int that
    /// an exit code of that value compares equal to.
    /// </summary>
    private const int AccessViolationExitCode = unchecked((int)0xC0000005);

    /// <summary>
    /// Only clientExePath, exitCode and runtime are required; processId narrows the event match,
    /// and startedUtc fixes the session start when it is known.
    /// </summary>
    public static CrashReportInfo Inspect(
        string clientExePath,
        int? exitCode,
        TimeSpan runtime,
        int? processId = null,
        DateTime? startedUtc = null)
    {
        var info = new CrashReportInfo();
        var sb = new StringBuilder();
        // Without an explicit start time, the start is estimated as now minus the runtime, so a 90
        // s run yields a start 90 s ago. That value bounds both the event window and the log
        // freshness check.
        DateTime sessionStart = startedUtc ?? DateTime.UtcNow - runtime;

        sb.AppendLine("[ДИАГНОСТИКА ВЫЛЕТА]");
        sb.AppendLine($"Клиент: {clientExePath}");
        sb.AppendLine($"Время работы: {runtime.TotalSeconds:F2} сек.");
        sb.AppendLine($"Код завершения процесса: {(exitCode.HasValue ? $"{exitCode.Value} (0x{exitCode.Value:X8})" : "неизвестно")}");

        try
        {
            // The process name is fixed here rather than taken from clientExePath. A non-null
            // FaultingModule later forces IsCrash to true.
            var faultInfo = QueryRecentApplicationError("archeage.exe", sessionStart, processId);
            if (faultInfo.HasValue)
            {
                info.FaultingModule = faultInfo.Value.Module;
                info.ExceptionCode = faultInfo.Value.Exception;
                sb.AppendLine($"Событие Windows Error: сбойный модуль {faultInfo.Value.Module}, код ошибки 0x{faultInfo.Value.Exception}");
            }
        }
        catch { }

        try
        {
            string clientBinDir = Path.GetDirectoryName(clientExePath);
            // Dumps are only considered if they were written within the last five minutes.
            string latestDump = FindRecentCrashDump(clientBinDir, TimeSpan.FromMinutes(5));
            if (!string.IsNullOrEmpty(latestDump))
            {
                info.DumpFilePath = latestDump;
                sb.AppendLine($"Найден файл дампа сбоя: {latestDump}");
            }
        }
        catch { }

        // This is declared outside the try so that it stays false when reading the log throws.
        bool logFromThisSession = false;
        try
        {
            string logTail = ReadRecentClientLogTail(clientExePath, sessionStart, out logFromThisSession);
            if (!string.IsNullOrEmpty(logTail))
            {
                info.ClientLogTail = logTail;
                sb.AppendLine($"Фрагмент лога клиента:\n{logTail}");
            }
        }
        catch { }

        // The graceful-exit check reads only a tail written during this session; when no log was
        // found, or only the stale fallback, it reports false.
        bool gracefulExitLogged = logFromThisSession && LogShowsGracefulExit(info.ClientLogTail);
        // A fault event is only treated as present when the event query returned a module; it
        // returns "unknown" rather than null for a missing module name.
        info.CrashDetected = IsCrash(exitCode, runtime, gracefulExitLogged, faultEventForProcess: info.FaultingModule != null);

        if (!info.CrashDetected)
        {
            info.Recommendation = gracefulExitLogged
                ? "Клиент завершился штатно (игрок вышел из игры)."
                : "Клиент завершился штатно.";
        }
        else if (exitCode == AccessViolationExitCode)
        {
            info.Recommendation = "Обнаружено нарушение прав доступа памяти (Access Violation 0xC0000005). Проверьте целостность файлов игры кнопкой «Проверить файлы» и убедитесь, что DirectX 9/11 и компоненты Visual C++ установлены.";
        }
        else if (exitCode == 1)
        {
            info.Recommendation = "Клиент завершился с кодом 1 (ошибка связи с Login-сервером или отказ авторизации). Убедитесь, что сервер авторизации запущен, хост и порт доступны по сети/VPN, и проверьте правильность логина и пароля.";
        }
        else if (runtime.TotalSeconds < 5 && exitCode.HasValue && exitCode.Value != 0)
        {
            info.Recommendation = "Клиент завершился сразу после старта. Возможные причины: 1) Недоступен сервер авторизации (проверьте выбранный серверный профиль и статус сети/VPN); 2) Повреждены файлы bin32 или game_pak (запустите «Проверить файлы»); 3) Конфликт стороннего антивируса или графического оверлея.";
        }
        else
        {
            info.Recommendation = "Рекомендуется проверить статус сервера и запустить проверку файлов клиента.";
        }

        sb.AppendLine($"Рекомендация: {info.Recommendation}");
        info.Summary = sb.ToString().Trim();
        return info;
    }

    /// <summary>
    /// Returns the module and exception code of the first matching event, or null when nothing
    /// matches or anything fails. Callers cannot tell "no event" from "query failed".
    /// </summary>
    private static (string Module, string Exception)? QueryRecentApplicationError(string processName, DateTime sinceUtc, int? processId)
    {
        try
        {
            // The query selects Application Error events inside the window from EventWindowMs,
            // returning at most 10 of them as XML, newest first (/rd:true).
            string queryArgs = $"qe Application \"/q:*[System[Provider[@Name='Application Error'] and TimeCreated[timediff(@SystemTime) <= {EventWindowMs(sinceUtc)}]]]\" /f:xml /c:10 /rd:true";
            var psi = new ProcessStartInfo
            {
                FileName = "wevtutil.exe",
                Arguments = queryArgs,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
            };

            using var process = Process.Start(psi);
            if (process == null) return null;

            // Standard output is read to the end before waiting, so a full output pipe cannot
            // block the child. The 3 s wait is bounded, and its result is not checked.
            string xml = process.StandardOutput.ReadToEnd();
            process.WaitForExit(3000);

            if (string.IsNullOrWhiteSpace(xml)) return null;

            // The output can hold several sibling Event elements, so it is wrapped in one root to
            // make it a parseable document.
            string wrappedXml = "<Root>" + xml + "</Root>";
            var doc = System.Xml.Linq.XDocument.Parse(wrappedXml);
            System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            // Because of /rd:true, events come newest first, so the first acceptable event is the
            // most recent one.
            foreach (var eventNode in doc.Descendants(ns + "Event"))
            {
                var eventData = eventNode.Element(ns + "EventData");
                if (eventData == null) continue;

                string appName = null, moduleName = null, exceptionCode = null, eventProcessId = null;
                foreach (var dataNode in eventData.Elements(ns + "Data"))
                {
                    string nameAttr = dataNode.Attribute("Name")?.Value;
                    if (string.Equals(nameAttr, "AppName", StringComparison.OrdinalIgnoreCase))
                        appName = dataNode.Value;
                    else if (string.Equals(nameAttr, "ModuleName", StringComparison.OrdinalIgnoreCase))
                        moduleName = dataNode.Value;
                    else if (string.Equals(nameAttr, "ExceptionCode", StringComparison.OrdinalIgnoreCase))
                        exceptionCode = dataNode.Value;
                    else if (string.Equals(nameAttr, "ProcessId", StringComparison.OrdinalIgnoreCase))
                        eventProcessId = dataNode.Value;
                }

                // An event is skipped only when its ProcessId parses and differs from the expected
                // id. Events with a missing or unparseable id still qualify.
                if (processId.HasValue)
                {
                    int? pidInt = ParseEventProcessId(eventProcessId);
                    if (pidInt.HasValue && pidInt.Value != processId.Value) continue;
                }

                // This is a case-insensitive substring match on AppName. Missing ModuleName or
                // ExceptionCode values are reported as "unknown".
                if (!string.IsNullOrEmpty(appName) && appName.Contains(processName, StringComparison.OrdinalIgnoreCase))
                    return (moduleName ?? "unknown", exceptionCode ?? "unknown");
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Gathers .dmp files from three places: LocalAppData\CrashDumps (only names containing
    /// "archeage"), the client's own directory, and that directory's parent. It returns the path of
    /// the newest file written within maxAge, or null when none qualifies.
    /// </summary>
    private static string FindRecentCrashDump(string clientBinDir, TimeSpan maxAge)
    {
        var dumpFiles = new List<string>();
        string crashDumpsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
        if (Directory.Exists(crashDumpsDir)) dumpFiles.AddRange(Directory.GetFiles(crashDumpsDir, "*archeage*.dmp"));

        // The parent directory is searched only when the client directory exists. With an empty or
        // missing directory, only CrashDumps is searched.
        if (!string.IsNullOrEmpty(clientBinDir) && Directory.Exists(clientBinDir))
        {
            dumpFiles.AddRange(Directory.GetFiles(clientBinDir, "*.dmp"));
            string gameRoot = Path.GetDirectoryName(clientBinDir);
            if (!string.IsNullOrEmpty(gameRoot) && Directory.Exists(gameRoot))
                dumpFiles.AddRange(Directory.GetFiles(gameRoot, "*.dmp"));
        }

        DateTime cutoffUtc = DateTime.UtcNow - maxAge;
        string latestDump = null;
        DateTime latestTime = DateTime.MinValue;

        foreach (var file in dumpFiles)
        {
            try
            {
                var fi = new FileInfo(file);
                // The strict comparisons mean that of two dumps with the same write time, the one
                // found first is kept. Files whose info cannot be read are skipped.
                if (fi.LastWriteTimeUtc > cutoffUtc && fi.LastWriteTimeUtc > latestTime)
                {
                    latestTime = fi.LastWriteTimeUtc;
                    latestDump = file;
                }
            }
            catch { }
        }
        return latestDump;
    }

    /// <summary>
    /// Picks the most recently written candidate log and returns its last 40 lines with a header of
    /// file name and write time. fromThisSession reports whether that file was written during this
    /// session.
    /// </summary>
    private static string ReadRecentClientLogTail(string clientExePath, DateTime sinceUtc, out bool fromThisSession)
    {
        string clientDir = Path.GetDirectoryName(clientExePath);
        string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var candidateLogs = new List<string>();

        if (!string.IsNullOrEmpty(myDocs))
        {
            candidateLogs.Add(Path.Combine(myDocs, "AAEmu", "ArcheAge.log"));
            candidateLogs.Add(Path.Combine(myDocs, "AAClassic", "ArcheAge.log"));
            candidateLogs.Add(Path.Combine(myDocs, "ArcheAge", "ArcheAge.log"));
            candidateLogs.Add(Path.Combine(myDocs, "AAEmu", "archeage.crash"));
        }

        if (!string.IsNullOrEmpty(clientDir))
        {
            candidateLogs.Add(Path.Combine(clientDir, "archeage.log"));
            candidateLogs.Add(Path.Combine(clientDir, "debug.log"));
        }

        // The 5 s tolerance lets a log written just before the estimated session start still
        // count. For example, a start at 12:00:10 accepts writes after 12:00:05.
        DateTime minCheckTime = sinceUtc.AddSeconds(-5);
        string bestLogFile = null;
        DateTime bestLogTime = DateTime.MinValue;

        foreach (string logFile in candidateLogs)
        {
            if (File.Exists(logFile))
            {
                try
                {
                    var fi = new FileInfo(logFile);
                    if (fi.LastWriteTimeUtc > minCheckTime && fi.LastWriteTimeUtc > bestLogTime)
                    {
                        bestLogTime = fi.LastWriteTimeUtc;
                        bestLogFile = logFile;
                    }
                }
                catch { }
            }
        }

        // This is set before the fallback, so a stale archeage.log in the client directory can
        // still supply text while the flag stays false. That keeps stale text out of the
        // graceful-exit check.
        fromThisSession = bestLogFile != null;
        if (string.IsNullOrEmpty(bestLogFile) && !string.IsNullOrEmpty(clientDir))
        {
            string fallback = Path.Combine(clientDir, "archeage.log");
            if (File.Exists(fallback)) bestLogFile = fallback;
        }

        if (string.IsNullOrEmpty(bestLogFile)) return null;

        try
        {
            // FileShare.ReadWrite allows opening a log that another process still holds open for
            // writing.
            using var fs = new FileStream(bestLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            var lines = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lines.Add(line);
                // This is a sliding window: the oldest line is dropped whenever more than 40 are
                // held, so only the last 40 lines remain at the end of the file.
                if (lines.Count > 40) lines.RemoveAt(0);
            }
            // An empty file yields null rather than a header with no lines.
            if (lines.Count > 0)
                return $"[{Path.GetFileName(bestLogFile)}] ({bestLogTime:HH:mm:ss}):\n" + string.Join(Environment.NewLine, lines);
        }
        catch { }
        return null;
    }
}
