namespace NorvaDex.App.Services;

/// <summary>
/// One diagnostics check: its plain-English Name, whether it Passed, and a Detail line to show.
/// </summary>
public record DiagnosticCheckResult(string Name, bool Passed, string Detail);
