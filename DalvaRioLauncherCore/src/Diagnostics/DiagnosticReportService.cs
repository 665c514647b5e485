/*
 * Builds a zip diagnostic report, uploads it to a web endpoint as a multipart form, and sends
 * automatic error reports with a throttle. GenerateReportAsync writes a summary, client
 * environment files, TCP port checks, a versions JSON, optional file-check and crash text, and
 * masked log lines into one archive, in that order. UploadReportAsync posts a finished archive.
 * AutoReportErrorAsync chains the two calls. It shares one static dictionary across all callers,
 * which suppresses repeats of the same error for 15 minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DalvaRio.Launcher.Core.Services;

namespace DalvaRio.Launcher.Core.Diagnostics;

/// <summary>
/// Success is set to true only after every entry has been written, and ZipPath is filled only in
/// that case. TicketId is assigned first, so it holds the local report id even on failure.
/// ErrorMessage is filled only on failure.
/// </summary>
public sealed class DiagnosticReportResult
{
    public bool Success { get; set; }
    public string ZipPath { get; set; } = "";
    public string TicketId { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
    public string SummaryText { get; set; } = "";
}

/// <summary>
/// The only state is LastAutoReportTimes, which lives for the whole process; the shown code only
/// adds or updates its entries and never removes them.
/// </summary>
public static class DiagnosticReportService
{
    // Регулярные выражения для маскировки конфиденциальных данных (токенов, паролей, хэшей)
    private static readonly Regex SensitivePatterns = new Regex(
        @"(password\s*[:=]\s*)([^\s;&]+)|(ticket\s*[:=]\s*)([^\s;&]+)|(hash\s*[:=]\s*)([^\s;&]+)|(key\s*[:=]\s*)([^\s;&]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Защита от повторных автоотчётов: отслеживание последних отчётов по ключам (категория + суть ошибки)
    private static readonly ConcurrentDictionary<string, DateTime> LastAutoReportTimes = new ConcurrentDictionary<string, DateTime>();

    /// <summary>
    /// Resolves under the per-user roaming application data folder and is used whenever no output
    /// directory is given. GenerateReportAsync creates it on demand.
    /// </summary>
    public static string DiagnosticsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DalvaRio", "Diagnostics");

    public static async Task<DiagnosticReportResult> GenerateReportAsync(
        string clientPath,
        string serverHost,
        ushort loginPort,
        IEnumerable<string>? recentLogs = null,
        string? fileCheckSummaryJson = null,
        string? outputDirectory = null,
        CancellationToken ct = default,
        string? crashSummary = null,
        DateTime? clientStartedUtc = null,
        int? clientProcessId = null)
    {
        var result = new DiagnosticReportResult();
        // The timestamp has second resolution. Because the stream uses FileMode.Create, two
        // reports made in the same second into the same folder give the same name, and the later
        // one replaces the earlier.
        var nowFile = DateTime.UtcNow.ToString("yyyy-MM-dd-HHmmss");
        // A fixed prefix plus the first 8 hex characters of a new GUID, upper-cased, for example a
        // GUID starting "3f2a9c1b" gives the suffix "3F2A9C1B". The server may assign its own id
        // on upload.
        var reportId = "AAC-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        result.TicketId = reportId;

        var targetDir = string.IsNullOrWhiteSpace(outputDirectory) ? DiagnosticsDirectory : outputDirectory;
        Directory.CreateDirectory(targetDir);

        var zipFileName = $"DalvaRioRU-Diagnostic-{nowFile}.zip";
        var zipFilePath = Path.Combine(targetDir, zipFileName);

        try
        {
            // Both using declarations end with the try block. The archive is disposed before its
            // stream, which writes the zip directory, so the file is complete before ZipPath
            // reaches the caller.
            using var zipStream = new FileStream(zipFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, false);

            // 1. Построение сводного отчёта (summary.txt)
            var summarySb = new StringBuilder();
            summarySb.AppendLine("=== ARCHEAGE CLASSIC RU — ДИАГНОСТИЧЕСКИЙ ОТЧЁТ ТЕСТИРОВЩИКА ===");
            summarySb.AppendLine($"Номер отчёта (Ticket ID): {reportId}");
            summarySb.AppendLine($"Дата и время формирования (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");
            // Falls back to a fixed version string when there is no entry assembly or it has no
            // version.
            summarySb.AppendLine($"Версия лаунчера: {System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "2.0.2"}");
            summarySb.AppendLine($"ОС: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
            summarySb.AppendLine($"Среда исполнения: {RuntimeInformation.FrameworkDescription}");
            summarySb.AppendLine($"Логических ядер ЦП: {Environment.ProcessorCount}");
            // The working set in bytes is integer-divided by 1048576, so 157286400 bytes prints as
            // 150.
            summarySb.AppendLine($"Память процесса: {Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024)} МБ");
            
            summarySb.AppendLine("\n--- ИГРОВОЙ КЛИЕНТ ---");
            summarySb.AppendLine($"Путь к клиенту: {clientPath ?? "не указан"}");
            if (!string.IsNullOrWhiteSpace(clientPath))
            {
                // This block runs only for a non-blank path; an empty or whitespace path prints
                // the path line and skips validation.
                var validation = ClientInstallationService.ValidateClient(clientPath);
                summarySb.AppendLine($"Совместимость r208022: {(validation.IsValid ? "Да" : "Ошибки обнаружены")}");
                summarySb.AppendLine($"Ревизия: {validation.DetectedRevision}");
                summarySb.AppendLine($"Размер game_pak: {validation.GamePakSizeLabel}");
                summarySb.AppendLine($"Свободно на диске: {validation.FreeSpaceLabel}");
                if (validation.Issues.Count > 0)
                {
                    summarySb.AppendLine("Проблемы клиента:");
                    foreach (var issue in validation.Issues) summarySb.AppendLine($"  - {issue}");
                }
            }

            // Расширенный технический слепок клиента — каждый
            // сегмент в свой файл внутри zip + секция в summary.
            ClientEnvironmentReport.Result? clientEnv = null;
            // Collection runs on the thread pool. The token only stops the task from starting,
            // because Collect itself is not given it. Any exception, including cancellation, is
            // written into the summary so the rest of the report is still produced.
            try
            {
                clientEnv = await Task.Run(() => ClientEnvironmentReport.Collect(clientPath, clientStartedUtc, clientProcessId), ct);
                summarySb.Append(clientEnv.SummarySection);
            }
            catch (Exception ex)
            {
                summarySb.AppendLine($"\nДиагностика клиента не собрана: {ex.Message}");
            }

            // Stored on the result before any further entries are written, so it is set even if a
            // later step fails.
            var summaryText = summarySb.ToString();
            result.SummaryText = summaryText;
            await AddTextEntryAsync(archive, "summary.txt", summaryText, ct);

            // One zip entry per file from the environment collection
            if (clientEnv != null)
            {
                foreach (var (entryName, content) in clientEnv.Files)
                    await AddTextEntryAsync(archive, entryName, content, ct);
            }

            // 2. Сетевая диагностика до серверов (network-check.txt)
            var netSb = new StringBuilder();
            netSb.AppendLine("=== СЕТЕВАЯ ДИАГНОСТИКА СОЕДИНЕНИЯ С СЕРВЕРОМ ===");
            netSb.AppendLine($"Целевой сервер: {serverHost}");

            // Ports and labels are paired by index, so both arrays must keep the same length and
            // order. Checks run one after another with a 3000 ms limit each, so four unreachable
            // ports take about 12 seconds.
            var portsToCheck = new[] { loginPort, 1239, 1250, 443 };
            var portLabels = new[] { "Login Server", "Game Server", "Aux/World Server", "Web Server (HTTPS)" };

            for (var i = 0; i < portsToCheck.Length; i++)
            {
                int port = portsToCheck[i];
                string label = portLabels[i];
                var (isOk, pingMs, errorMsg) = await CheckTcpPortAsync(serverHost, port, 3000, ct);
                if (isOk)
                {
                    netSb.AppendLine($"[УСПЕХ] Порт {port} ({label}): Доступен ({pingMs} мс)");
                }
                else
                {
                    netSb.AppendLine($"[ОШИБКА] Порт {port} ({label}): Недоступен ({errorMsg})");
                }
            }
            await AddTextEntryAsync(archive, "network-check.txt", netSb.ToString(), ct);

            // 3. Версии модулей (versions.json)
            var versionsJson = JsonSerializer.Serialize(new {
                ReportId = reportId,
                Timestamp = DateTime.UtcNow,
                LauncherVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "2.0.2",
                OSVersion = Environment.OSVersion.VersionString,
                OSArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                ClientPath = clientPath ?? "",
                ServerHost = serverHost,
                LoginPort = loginPort
            }, new JsonSerializerOptions { WriteIndented = true });
            await AddTextEntryAsync(archive, "versions.json", versionsJson, ct);

            // 4. Проверка целостности файлов (file-check.json)
            if (!string.IsNullOrWhiteSpace(fileCheckSummaryJson))
            {
                await AddTextEntryAsync(archive, "file-check.json", fileCheckSummaryJson, ct);
            }

            // 5. Сводка ошибок нативных клиентов (client exit code, crash summary text)
            if (!string.IsNullOrWhiteSpace(crashSummary))
            {
                await AddTextEntryAsync(archive, "crash-summary.txt", crashSummary, ct);
            }

            // 6. Логи лаунчера с автоматической маскировкой конфиденциальных данных (launcher.log)
            if (recentLogs != null)
            {
                var maskedLogsSb = new StringBuilder();
                foreach (var line in recentLogs)
                {
                    maskedLogsSb.AppendLine(SanitizeLogLine(line));
                }
                await AddTextEntryAsync(archive, "launcher.log", maskedLogsSb.ToString(), ct);
            }

            result.Success = true;
            result.ZipPath = zipFilePath;
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = "Ошибка создания отчёта: " + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Отправляет диагностический отчёт (.zip) на наш сервер.
    /// </summary>
    /// <returns>
    /// (Success: да/нет, TicketId: присвоенный номер обращения, ErrorMessage: сообщение сервера или текст ошибки)
    /// </returns>
    public static async Task<(bool Success, string TicketId, string ErrorMessage)> UploadReportAsync(
        string zipPath,
        string webBaseUrl = "https://game-portal.example",
        string category = "user_report",
        string errorMessage = "",
        string userNote = "",
        string username = "",
        string launcherVersion = "",
        string clientVersion = "",
        CancellationToken ct = default)
    {
        if (!File.Exists(zipPath))
        {
            return (false, "", "Файл отчёта не найден.");
        }

        // TrimEnd gives exactly one slash before the API path, whether or not the base URL ends in
        // a slash.
        var endpoint = webBaseUrl.TrimEnd('/') + "/api/diagnostics/upload";

        try
        {
            // A new client is created for each call. If the 30 second timeout expires, it surfaces
            // as an exception that the catch below turns into a failed result.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var form = new MultipartFormDataContent();

            await using var fileStream = File.OpenRead(zipPath);
            using var fileContent = new StreamContent(fileStream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(fileContent, "report", Path.GetFileName(zipPath));

            // Blank optional fields are left out of the form entirely instead of being sent as
            // empty values.
            if (!string.IsNullOrWhiteSpace(category)) form.Add(new StringContent(category, Encoding.UTF8), "category");
            if (!string.IsNullOrWhiteSpace(errorMessage)) form.Add(new StringContent(errorMessage, Encoding.UTF8), "errorMessage");
            if (!string.IsNullOrWhiteSpace(userNote)) form.Add(new StringContent(userNote, Encoding.UTF8), "userNote");
            if (!string.IsNullOrWhiteSpace(username)) form.Add(new StringContent(username, Encoding.UTF8), "username");
            if (!string.IsNullOrWhiteSpace(launcherVersion)) form.Add(new StringContent(launcherVersion, Encoding.UTF8), "launcherVersion");
            if (!string.IsNullOrWhiteSpace(clientVersion)) form.Add(new StringContent(clientVersion, Encoding.UTF8), "clientVersion");

            var response = await httpClient.PostAsync(endpoint, form, ct);
            var responseContent = await response.Content.ReadAsStringAsync(ct);

            // On success, a missing ticketId gives an empty id, and a missing or null message
            // gives the default delivery text.
            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(responseContent);
                var root = doc.RootElement;
                var ticketId = root.TryGetProperty("ticketId", out var idElement) ? idElement.GetString() ?? "" : "";
                var message = root.TryGetProperty("message", out var msgElement) ? msgElement.GetString() ?? "Отчёт успешно доставлен" : "Отчёт успешно доставлен";
                return (true, ticketId, message);
            }
            else
            {
                // On a non-success status, the result carries the status name and the raw response
                // body unchanged.
                return (false, "", $"Сервер вернул статус {response.StatusCode}: {responseContent}");
            }
        }
        catch (Exception ex)
        {
            return (false, "", "Не удалось отправить отчёт: " + ex.Message);
        }
    }

    /// <summary>
    /// Suppression key example: category "launch" with message "Crash X\r\nat ..." gives
    /// "launch:Crash X". Only the first line counts, so errors that differ only in their stack text
    /// share one 15 minute window.
    /// </summary>
    public static async Task<(bool Sent, string TicketId)> AutoReportErrorAsync(
        string category,
        string errorMessage,
        string clientPath,
        string serverHost,
        ushort loginPort,
        string webBaseUrl = "https://game-portal.example",
        string? username = null,
        IEnumerable<string>? recentLogs = null,
        string? extraDiagnosticSummary = null,
        DateTime? clientStartedUtc = null,
        int? clientProcessId = null)
    {
        // Splits on '\n' only; Trim then removes a trailing '\r' from CRLF text.
        var firstLine = errorMessage.Split('\n')[0].Trim();
        var key = category + ":" + firstLine;

        if (LastAutoReportTimes.TryGetValue(key, out var lastSent))
        {
            if (DateTime.UtcNow - lastSent < TimeSpan.FromMinutes(15))
            {
                return (false, "");
            }
        }
        // The timestamp is recorded before sending, so a failed generate or upload still blocks
        // retries for 15 minutes. It is claimed atomically against the value read above, so of two
        // concurrent calls with the same key only one sends.
        if (!(lastSent == default
                ? LastAutoReportTimes.TryAdd(key, DateTime.UtcNow)
                : LastAutoReportTimes.TryUpdate(key, DateTime.UtcNow, lastSent)))
        {
            return (false, "");
        }

        try
        {
            // Writes into the default diagnostics folder and passes no cancellation token, so the
            // port checks always run to completion. This method does not delete the archive after
            // uploading it.
            var genResult = await GenerateReportAsync(clientPath, serverHost, loginPort, recentLogs: recentLogs, crashSummary: extraDiagnosticSummary, clientStartedUtc: clientStartedUtc, clientProcessId: clientProcessId);
            if (!genResult.Success || string.IsNullOrEmpty(genResult.ZipPath)) return (false, "");
 
            var launcherVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "2.0.2";
            // A fixed marker text is sent as the user note. clientVersion is left empty, so that
            // field is omitted from the form.
            var uploadResult = await UploadReportAsync(genResult.ZipPath, webBaseUrl, category, errorMessage, "[Автоматический отчёт о техническом сбое]", username ?? "", launcherVersion);
 
            return (uploadResult.Success, uploadResult.TicketId);
        }
        catch
        {
            // Catches anything that escapes the two calls, so callers always get a tuple and never
            // an exception.
            return (false, "");
        }
    }
 
    /// <summary>
    /// Маскирует чувствительные данные (пароль, токен лаунчера, ключи) в строке лога.
    /// </summary>
    public static string SanitizeLogLine(string line)
    {
        // Matching ignores case and has no word boundary, and a value runs until whitespace, ';'
        // or '&'. For example, "user=a;apikey=b c" becomes "user=a;apikey=***PROTECTED*** c".
        if (string.IsNullOrEmpty(line)) return "";
        // The field name is kept and only its value is masked, so "password=abc" becomes
        // "password=***PROTECTED***"; groups that did not match are empty.
        return SensitivePatterns.Replace(line, "$1$3$5$7***PROTECTED***");
    }
 
    /// <summary>
    /// In create mode an archive allows only one open entry at a time. The writer is disposed
    /// before the entry stream, flushing its text, and both close before the next CreateEntry call.
    /// </summary>
    private static async Task AddTextEntryAsync(ZipArchive archive, string entryName, string content, CancellationToken ct)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        await using var writer = new StreamWriter(entryStream, Encoding.UTF8);
        await writer.WriteAsync(content.AsMemory(), ct);
    }
    
    /// <summary>
    /// The linked source cancels on either the caller's token or the timeout, and the timeout shows
    /// up as a cancellation exception whose message is returned. The elapsed time includes
    /// resolving the host name, because ConnectAsync is given a name rather than an address.
    /// </summary>
    private static async Task<(bool IsReachable, long PingMs, string ErrorMsg)> CheckTcpPortAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            
            await client.ConnectAsync(host, port, cts.Token);
            sw.Stop();
            return (true, sw.ElapsedMilliseconds, "");
        }
        catch (Exception ex)
        {
            sw.Stop();
            return (false, sw.ElapsedMilliseconds, ex.Message);
        }
    }
}
