using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvaRio.Launcher.Core.Services;

/// <summary>
/// Проверяет наличие DLL DirectX, требуемых для запуска игрового клиента.
/// На 64-битных Windows эти 32-битные DLL (`d3dx9_42.dll` и т. п.) лежат в `SysWOW64`.
/// Если их нет, процесс падает с STATUS_DLL_NOT_FOUND (exit code 3221225781 = 0xC0000135) — без какого-либо вывода.
/// </summary>
public static class GameDependencyCheck
{ 

    /// <summary>
    /// DLL, которые должны быть на системе для запуска игрового клиента.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredDirectXDlls =
    [
        "d3dx9_42.dll",
        "d3dx11_42.dll",
        "d3dcompiler_42.dll",
        "xinput1_3.dll"
    ];

    /// <summary>
    /// URL страницы Microsoft DirectX runtime.
    /// </summary>
    public const string DirectXDownloadUrl = "https://www.microsoft.com/download/details.aspx?id=35";

    /// <summary>
    /// Каталог 32-битных системных DLL: SysWOW64 на 64-битной ОС,
    /// System32 на 32-битной ОС.
    /// </summary>
    public static string SystemX86Directory
    {
        get
        {
            // On a 32-bit OS there is no WOW64 split, so System32 already holds the 32-bit DLLs.
            if (!Environment.Is64BitOperatingSystem)
                return Environment.SystemDirectory;
            return Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        }
    }

    /// <summary>
    /// Проверяет наличие необходимых зависимостей.
    /// </summary>
    /// <param name="clientBin32">Путь к папке bin32 клиента. Если пусто — DLL в папке клиента не проверяются.</param>
    /// <param name="systemX86Dir">
    /// Каталог 32-битных системных DLL; по умолчанию <see cref="SystemX86Directory"/>.
    /// </param>
    public static Result Check(string? clientBin32, string? systemX86Dir = null)
    {
        var sys = systemX86Dir ?? SystemX86Directory;
        // A DLL counts as missing only if it is absent from both the system x86 directory and the
        // client folder. The system directory is checked first.
        var missing = RequiredDirectXDlls
            .Where(dll =>
            {
                if (File.Exists(Path.Combine(sys, dll))) return false;
                // With no client folder given, a DLL missing from the system directory is reported
                // as missing.
                if (string.IsNullOrWhiteSpace(clientBin32)) return true;
                return !File.Exists(Path.Combine(clientBin32!, dll));
            })
            .ToList();
        return new Result(missing);
    }

    /// <param name="MissingDirectX">Список имён DLL, которые отсутствуют в каталоге System Windows и каталоге клиента.</param>
    public sealed record Result(IReadOnlyList<string> MissingDirectX)
    {
        /// <summary>
        /// True when no required DLL is missing.
        /// </summary>
        public bool IsOk => MissingDirectX.Count == 0;
    }
} 
