namespace DalvaRio.Launcher.Core.Diagnostics;

/// <summary>
/// What <see cref="ClientCrashDiagnostic.Inspect"/> found after a client session ended. The
/// optional fields stay null when their source had nothing for this session.
/// </summary>
public sealed class CrashReportInfo
{
    public bool CrashDetected { get; set; }
    public string? FaultingModule { get; set; }
    public string? ExceptionCode { get; set; }
    public string? DumpFilePath { get; set; }
    public string? ClientLogTail { get; set; }
    public string Recommendation { get; set; } = "";
    public string Summary { get; set; } = "";
}
