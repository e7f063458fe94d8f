/// <summary>
/// Exit code and captured output of one child "dotnet run" step.
/// </summary>
internal sealed class StepResult
{
    public string Project { get; init; } = "";
    public int ExitCode { get; init; }
    public string StandardOutput { get; init; } = "";
    public string StandardError { get; init; } = "";
}
