using System.Text;
using DalvaRio.Launcher.Core.Config;
using DalvaRio.Launcher.Core.Services;
using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Launcher.Core.Diagnostics;

/// <summary>
/// Extended technical snapshot of the client for the diagnostic report: the DirectX check, the
/// installed release and, when the session start is known, the crash inspection of that session.
/// Each segment becomes its own file in the zip and a few lines in summary.txt.
/// </summary>
public static class ClientEnvironmentReport
{
    public sealed class Result
    {
        public string SummarySection { get; set; } = "";
        public List<(string EntryName, string Content)> Files { get; } = new();
    }

    public static Result Collect(string? clientPath, DateTime? clientStartedUtc, int? clientProcessId)
    {
        var summary = new StringBuilder();
        summary.AppendLine("\n--- ОКРУЖЕНИЕ КЛИЕНТА ---");
        if (string.IsNullOrWhiteSpace(clientPath))
        {
            summary.AppendLine("Путь к клиенту не указан — окружение клиента не собрано.");
            return new Result { SummarySection = summary.ToString() };
        }

        var (root, exePath) = LauncherSettings.ResolveGamePaths(clientPath);
        var result = new Result();

        // DirectX: the system folder first, then the client's own bin32.
        var bin32 = Path.GetDirectoryName(exePath) ?? Path.Combine(root, "bin32");
        var directX = GameDependencyCheck.Check(bin32);
        var dx = new StringBuilder();
        dx.AppendLine($"Системный каталог x86: {GameDependencyCheck.SystemX86Directory}");
        dx.AppendLine($"Каталог клиента: {bin32}");
        foreach (var dll in GameDependencyCheck.RequiredDirectXDlls)
            dx.AppendLine($"{dll}: {(directX.MissingDirectX.Contains(dll) ? "не найдена" : "найдена")}");
        result.Files.Add(("client-directx.txt", dx.ToString()));
        summary.AppendLine(directX.IsOk
            ? "DirectX: все необходимые библиотеки найдены."
            : $"DirectX: не найдены {string.Join(", ", directX.MissingDirectX)} (установите DirectX: {GameDependencyCheck.DirectXDownloadUrl}).");

        // Installed release as recorded in release.json.
        var release = ReleaseState.Load(root);
        var rel = new StringBuilder();
        rel.AppendLine($"Релиз: {(string.IsNullOrEmpty(release.Release) ? "не установлен" : release.Release)}");
        rel.AppendLine($"Название сборки: {release.DisplayVersion ?? "—"}");
        rel.AppendLine($"Эпоха: {release.Era}");
        rel.AppendLine($"Ревизия клиента: {release.ClientRevision}");
        rel.AppendLine($"Установлен: {(release.InstalledAt == default ? "—" : release.InstalledAt.ToString("u"))}");
        rel.AppendLine($"Записей в архивах: {release.PakEntries.Count}");
        rel.AppendLine($"Изменённые патчем архивы: {release.PatchedPaks.Count}");
        foreach (var (pak, state) in release.PatchedPaks)
            rel.AppendLine($"  - {pak}: {state.Size} байт, базовый SHA-256 {state.BaseSha256}");
        result.Files.Add(("client-release.txt", rel.ToString()));
        summary.AppendLine(string.IsNullOrEmpty(release.Release)
            ? "Установленный релиз: нет данных (release.json отсутствует)."
            : $"Установленный релиз: {release.Release} (эпоха {release.Era}, ревизия {release.ClientRevision}), изменённых архивов: {release.PatchedPaks.Count}");

        // The last client session: dump, log tail and verdict.
        if (clientStartedUtc.HasValue)
        {
            var runtime = DateTime.UtcNow - clientStartedUtc.Value;
            var crash = ClientCrashDiagnostic.Inspect(exePath, null, runtime, clientProcessId, clientStartedUtc);
            result.Files.Add(("client-session.txt", crash.Summary));
            summary.AppendLine($"Последняя сессия клиента: {(crash.CrashDetected ? "вылет" : "завершена штатно")}. {crash.Recommendation}");
            if (crash.DumpFilePath is not null) summary.AppendLine($"Дамп сбоя: {crash.DumpFilePath}");
        }

        result.SummarySection = summary.ToString();
        return result;
    }
}
