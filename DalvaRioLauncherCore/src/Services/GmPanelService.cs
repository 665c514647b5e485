/*
 * Talks to a local GM panel over HTTP and manages its process, all through static methods. Status
 * and audit requests share one HttpClient. Commands go to ExecuteCommandAsync, and the item and
 * teleport helpers only build argument strings before calling it. Every HTTP method catches
 * failures and returns a default or result object instead of throwing. The process helpers find,
 * launch and kill processes by the name GMPanel, and the preset methods return fixed item IDs and
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaRio.Launcher.Core.Services;

public sealed class GmPanelService
{
    /// <summary>
    /// One shared client with a 5-second timeout serves every request here. A timeout surfaces as
    /// an exception that each method's catch absorbs.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    // ── Опрос реального статуса GM-сервера через локальный HTTP-сокет ────────
    public static async Task<GmServerStatus> GetStatusAsync(string panelUrl = "http://127.0.0.1:5080", CancellationToken ct = default)
    {
        // A non-success HTTP code returns this object as constructed, with none of its fields set.
        var status = new GmServerStatus();

        try
        {
            var url = panelUrl.TrimEnd('/') + "/api/server/status";
            var response = await HttpClient.GetAsync(new Uri(url), ct);

            if (response.IsSuccessStatusCode)
            {
                status.IsPanelOnline = true;
                var jsonStr = await response.Content.ReadAsStringAsync(ct);

                using var doc = JsonDocument.Parse(jsonStr);
                var root = doc.RootElement;

                // Each key is optional and a missing one keeps the default. A key with the wrong
                // JSON type makes GetBoolean or GetInt32 throw, and the catch then marks the panel
                // offline even though some fields may already be filled.
                if (root.TryGetProperty("online", out var onlineProp))
                {
                    status.ServerOnline = onlineProp.GetBoolean();
                }
                if (root.TryGetProperty("loginOnline", out var loginProp))
                {
                    status.LoginOnline = loginProp.GetBoolean();
                }
                if (root.TryGetProperty("message", out var msgProp))
                {
                    status.Message = msgProp.GetString() ?? "";
                }
                if (root.TryGetProperty("gamePort", out var gpProp))
                {
                    status.GamePort = gpProp.GetInt32();
                }
                if (root.TryGetProperty("loginPort", out var lpProp))
                {
                    status.LoginPort = lpProp.GetInt32();
                }
                // The era name is read only when "era" holds a nested "eraName".
                if (root.TryGetProperty("era", out var eraProp) && eraProp.TryGetProperty("eraName", out var eraNameProp))
                {
                    status.EraName = eraNameProp.GetString() ?? "";
                }

                // Парсинг онлайн-игроков (если GM-панель возвращает список)
                if (root.TryGetProperty("characters", out var charsProp) && charsProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ch in charsProp.EnumerateArray())
                    {
                        if (ch.ValueKind == JsonValueKind.String)
                        {
                            var name = ch.GetString();
                            if (!string.IsNullOrWhiteSpace(name)) status.Characters.Add(name);
                        }
                        else if (ch.ValueKind == JsonValueKind.Object && ch.TryGetProperty("Name", out var chName))
                        {
                            var name = chName.GetString();
                            if (!string.IsNullOrWhiteSpace(name)) status.Characters.Add(name);
                        }
                    }
                }
            }
        }
        catch
        {
            // The catch also covers cancellation and invalid JSON, and it replaces any message
            // already parsed with one naming panelUrl.
            status.IsPanelOnline = false;
            status.Message = "GM-служба не отвечает на " + panelUrl;
        }

        return status;
    }

    // ── Загрузка сформированного журнала действий ───────────────────────────
    public static async Task<List<GmAuditEntry>> GetAuditLogAsync(
        string panelUrl = "http://127.0.0.1:5080",
        int limit = 30,
        CancellationToken ct = default)
    {
        // Any failure, including a non-success code or a "null" body, yields this empty list.
        var entries = new List<GmAuditEntry>();

        try
        {
            // The limit goes into the query unchecked; the default gives "/api/audit?limit=30".
            var url = panelUrl.TrimEnd('/') + $"/api/audit?limit={limit}";
            var response = await HttpClient.GetAsync(new Uri(url), ct);

            if (response.IsSuccessStatusCode)
            {
                var jsonStr = await response.Content.ReadAsStringAsync(ct);
                // Case-insensitive matching lets keys such as "message" or "Message" bind to the
                // same property.
                var list = JsonSerializer.Deserialize<List<GmAuditEntry>>(jsonStr, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                if (list != null)
                {
                    entries.AddRange(list);
                }
            }
        }
        catch
        {
            // Служба GMPanel не активна или эндпоинт audit отсутствует
        }

        return entries;
    }

    // ── Отправка команды через GMPanel.exe REST API ─────────────────────────
    public static async Task<GmCommandResult> ExecuteCommandAsync(
        string panelUrl,
        string character,
        string command,
        string arguments,
        CancellationToken ct = default)
    {
        try
        {
            // All commands are posted to one endpoint, and the command name travels in the JSON
            // body.
            var url = panelUrl.TrimEnd('/') + "/api/server/command";
            // The payload is normalized before sending: a blank character becomes "self", leading
            // slashes come off the command ("/move" becomes "move"), and the arguments are
            // trimmed.
            var payload = new
            {
                character = string.IsNullOrWhiteSpace(character) ? "self" : character.Trim(),
                command = command.TrimStart('/'),
                arguments = arguments.Trim()
            };

            var jsonPayload = JsonSerializer.Serialize(payload);
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            // The body is read whatever the status code, so error responses still provide a
            // message.
            var response = await HttpClient.PostAsync(new Uri(url), content, ct);
            var responseStr = await response.Content.ReadAsStringAsync(ct);

            try
            {
                using var doc = JsonDocument.Parse(responseStr);
                var root = doc.RootElement;

                // The HTTP status is the fallback, "success" wins over it and "ok" is used only
                // without "success". For example, HTTP 200 with {"success":false} gives false.
                var success = response.IsSuccessStatusCode;
                if (root.TryGetProperty("success", out var successProp))
                {
                    success = successProp.GetBoolean();
                }
                else if (root.TryGetProperty("ok", out var okProp))
                {
                    success = okProp.GetBoolean();
                }

                // The message comes from "message", else "output", else the whole raw body.
                string message = "";
                if (root.TryGetProperty("message", out var msgProp))
                {
                    message = msgProp.GetString() ?? "";
                }
                else if (root.TryGetProperty("output", out var outProp))
                {
                    message = outProp.GetString() ?? "";
                }
                else
                {
                    message = responseStr;
                }

                return new GmCommandResult { Success = success, Message = message };
            }
            catch
            {
                // When the body is not JSON, such as plain text, the HTTP status and the raw text
                // are returned.
                return new GmCommandResult
                {
                    Success = response.IsSuccessStatusCode,
                    Message = responseStr
                };
            }
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and cancellation end up here as a failed result with the
            // exception text.
            return new GmCommandResult { Success = false, Message = "Ошибка запроса к панели: " + ex.Message };
        }
    }

    // ── Предустановленные функции панели ────────────────────────────────────
    public static async Task<GmCommandResult> GiveItemAsync(
        string panelUrl,
        string character,
        long itemId,
        int count,
        int grade,
        CancellationToken ct = default)
    {
        // The normalized target is sent twice: as the payload's character and inside the argument
        // string.
        var target = string.IsNullOrWhiteSpace(character) ? "self" : character.Trim();
        // With a blank character, itemId 123, count 10 and grade 0, this produces "add self 123 10
        // 0" under the command "item".
        var args = $"add {target} {itemId} {count} {grade}";
        return await ExecuteCommandAsync(panelUrl, target, "item", args, ct);
    }

    public static async Task<GmCommandResult> TeleportAsync(
        string panelUrl,
        string character,
        float x,
        float y,
        float z,
        CancellationToken ct = default)
    {
        var target = string.IsNullOrWhiteSpace(character) ? "self" : character.Trim();
        // Invariant culture keeps '.' as the decimal separator, so 8875.7 is not sent as "8875,7"
        // under a comma-decimal culture.
        var xs = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var ys = y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var zs = z.ToString(System.Globalization.CultureInfo.InvariantCulture);
        
        // Используем штатную телепортацию /move сервера AAEmu
        var args = $"{target} {xs} {ys} {zs}";
        // For "Ann" at (100.5, 200, 30) this sends "move" with arguments "Ann 100.5 200 30".
        return await ExecuteCommandAsync(panelUrl, target, "move", args, ct);
    }

    // ── Управление демоном фоновой связи ──────────────────────────────────
    public static bool IsDaemonProcessRunning()
    {
        // The match is by process name only, so any running process named GMPanel counts, whatever
        // its path.
        var processes = Process.GetProcessesByName("GMPanel");
        return processes.Length > 0;
    }

    public static bool StartDaemon(string? exePath = null)
    {
        // Returns true without launching anything when such a process already exists.
        if (IsDaemonProcessRunning()) return true;

        // Candidates are tried in order: the caller's path, then a fixed absolute install path,
        // then a GMPanel folder under the app's base directory. The first existing file wins.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            candidates.Add(exePath);
        }
        candidates.Add(@"C:\Users\gmuser\Games\AAEmu\GMPanel\bin\Debug\net10.0\GMPanel.exe");
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "GMPanel", "GMPanel.exe"));

        var found = candidates.FirstOrDefault(File.Exists);
        // Returns false when none of the candidates exists on disk.
        if (found == null) return false;

        try
        {
            // The working directory is set to the executable's folder so the launched panel
            // resolves relative paths from there. A true result means the process started, not
            // that its HTTP endpoint answers yet.
            var psi = new ProcessStartInfo
            {
                FileName = found,
                WorkingDirectory = Path.GetDirectoryName(found) ?? "",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized
            };
            Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool StopDaemon()
    {
        var processes = Process.GetProcessesByName("GMPanel");
        // Returns true when nothing is running.
        if (processes.Length == 0) return true;

        // Returns false if any Kill throws. WaitForExit waits at most one second per process and
        // its result is ignored, so true does not prove that every process has exited.
        bool stopped = true;
        foreach (var p in processes)
        {
            try
            {
                p.Kill();
                p.WaitForExit(1000);
            }
            catch
            {
                stopped = false;
            }
        }
        return stopped;
    }

    // ── Предустановки предметов и мест ──────────────────────────────────────
    public static List<ItemPresetModel> GetDefaultItemPresets()
    {
        // A new list is built on each call, so a caller can change its copy without affecting
        // later calls.
        return new List<ItemPresetModel>
        {
            new() { Id = 8000025, Name = "Свиток расширения инвентаря", DefaultCount = 10, Category = "Свитки" },
            new() { Id = 34765, Name = "Земельный вексель (Сертификат)", DefaultCount = 50, Category = "Свитки" },
            new() { Id = 23633, Name = "Дельфийская звезда", DefaultCount = 500, Category = "Валюта" },
            new() { Id = 23634, Name = "Слеза Нуи", DefaultCount = 500, Category = "Валюта" },
            new() { Id = 11124, Name = "Флакон с эликсиром (1000 ОР)", DefaultCount = 50, Category = "Валюта" },
            new() { Id = 500, Name = "Золотые / Медные монеты", DefaultCount = 1000, Category = "Валюта" },
            new() { Id = 26880, Name = "Монета лорда (Север)", DefaultCount = 100, Category = "Валюта" },
            new() { Id = 17707, Name = "Чертеж: Гарпунный катер", DefaultCount = 1, Category = "Техника" },
            new() { Id = 17626, Name = "Свиток: Скоростной тримаран", DefaultCount = 1, Category = "Техника" },
            new() { Id = 23398, Name = "Свиток: Торговая шхуна (20 ящиков)", DefaultCount = 1, Category = "Техника" },
            new() { Id = 18660, Name = "Свиток: Сельскохозяйственный трактор", DefaultCount = 1, Category = "Техника" },
            new() { Id = 18174, Name = "Глайдер «Крылья Эзи»", DefaultCount = 1, Category = "Глайдеры" },
            new() { Id = 23612, Name = "Глайдер «Лунная тень»", DefaultCount = 1, Category = "Глайдеры" },
            new() { Id = 18175, Name = "Глайдер «Красный дракон»", DefaultCount = 1, Category = "Глайдеры" },
            new() { Id = 15596, Name = "Чертеж: Пугало с соломенной шляпой (8x8)", DefaultCount = 1, Category = "Дома" },
            new() { Id = 15566, Name = "Чертеж: Пугало с тыквенной головой (16x16)", DefaultCount = 1, Category = "Дома" },
            new() { Id = 30013, Name = "Чертеж: Солнечное пугало (16x16)", DefaultCount = 1, Category = "Дома" },
            new() { Id = 34827, Name = "Упакованное солнечное пугало (16x16)", DefaultCount = 1, Category = "Дома" },
            new() { Id = 34438, Name = "Чертеж: Пугало-беседка (24x24 Gazebo)", DefaultCount = 1, Category = "Дома" },
            new() { Id = 21165, Name = "Чертеж: Фермерский дом (24x24)", DefaultCount = 1, Category = "Дома" },
            new() { Id = 27687, Name = "Чертеж: Бунгало на сваях (16x16)", DefaultCount = 1, Category = "Дома" }
        };
    }

    public static List<LocationPresetModel> GetDefaultLocationPresets()
    {
        // A new list is built on each call. X, Y and Z are floats, the same as the three
        // coordinates TeleportAsync takes.
        return new List<LocationPresetModel>
        {
            new() { Name = "🐉 Красный дракон Гартарейн", X = 8875.7f, Y = 17696.6f, Z = 112.0f, Category = "Боссы" },
            new() { Name = "🐙 Кракен (Безмятежное море)", X = 15765.5f, Y = 19327.5f, Z = 82.0f, Category = "Боссы" },
            new() { Name = "🏴‍☠️ Капитан Морфеус (Бухта)", X = 15100.6f, Y = 22850.6f, Z = 107.6f, Category = "Боссы" },
            new() { Name = "🗡️ Капитан Марли (Рангора)", X = 20948.5f, Y = 18906.2f, Z = 133.0f, Category = "Боссы" },
            new() { Name = "🔱 Наджар, привратник Дауты", X = 20854.6f, Y = 16634.4f, Z = 7.2f, Category = "Боссы" },
            new() { Name = "👑 Мэрианхольд (Запад)", X = 11144.0f, Y = 12066.0f, Z = 145.0f, Category = "Города" },
            new() { Name = "👑 Ост-Терра (Восток)", X = 16743.0f, Y = 9018.0f, Z = 120.0f, Category = "Города" },
            new() { Name = "⚔️ Золотые равнины (Даскшир)", X = 9342.0f, Y = 10321.0f, Z = 187.0f, Category = "PvP" },
            new() { Name = "🏝️ Остров Свободы (Куба)", X = 20944.0f, Y = 18799.0f, Z = 134.0f, Category = "Море" },
            new() { Name = "☠️ Бухта висельников (Пираты)", X = 15138.0f, Y = 22983.0f, Z = 105.0f, Category = "Море" },
            new() { Name = "❄️ Сверкающее побережье (Север)", X = 19332.0f, Y = 26883.0f, Z = 130.0f, Category = "Север" },
            new() { Name = "🗝️ Нагашар (Серпентис) — вход", X = 23041.0f, Y = 25848.0f, Z = 142.0f, Category = "Данжи" },
            new() { Name = "⚔️ Гладиаторская арена 1х1", X = 15000.0f, Y = 15000.0f, Z = 100.0f, Category = "Арены" },
            new() { Name = "⚔️ Арена Изна (Две Короны)", X = 13580.0f, Y = 10450.0f, Z = 225.0f, Category = "Арены" }
        };
    }
}
