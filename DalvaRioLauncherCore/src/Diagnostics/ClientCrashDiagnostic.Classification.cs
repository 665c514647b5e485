/*
 * Decides whether a client exit counts as a crash. A fault event or a run under five seconds
 * always counts as a crash, even with exit code 0. Otherwise an unknown code, code 0, or -1 backed
 * by a logged graceful disconnect or a session of at least 60 seconds counts as normal.
 */
using System;
using System.Text.RegularExpressions;

namespace DalvaRio.Launcher.Core.Diagnostics;

public static partial class ClientCrashDiagnostic
{
    public const int GracefulExitCode = -1;

    private static readonly Regex GracefulExitLine = new(
        @"Client will disconnect; cause=\d+ desc=graceful exit",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static readonly TimeSpan MinNormalSessionForMinus1 = TimeSpan.FromSeconds(60);

    public static bool LogShowsGracefulExit(string clientLogText)
    {
        if (string.IsNullOrEmpty(clientLogText)) return false;
        return GracefulExitLine.IsMatch(clientLogText);
    }

    public static bool IsCrash(int? exitCode, TimeSpan runtime, bool gracefulExitLogged, bool faultEventForProcess)
    {
        if (faultEventForProcess) return true;
        if (runtime.TotalSeconds < 5) return true;

        if (!exitCode.HasValue) return false;
        if (exitCode.Value == 0) return false;
        // Example: code -1 after 30 s with no graceful line fails both -1 checks and falls through
        // to a crash.
        if (exitCode.Value == GracefulExitCode && gracefulExitLogged) return false;
        if (exitCode.Value == GracefulExitCode && runtime >= MinNormalSessionForMinus1) return false;

        return true;
    }
}
