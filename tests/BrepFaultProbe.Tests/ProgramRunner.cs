/*
 * Runs the built BrepFaultProbe program as a child dotnet process from the stubs directory and
 * returns its exit code and both captured output streams. It also starts a local OpenAI-compatible
 * server process for the tests that need one. The fixture picks a free loopback port, launches the
 * server and waits until it prints its URL. Its Environment method yields variables that Run
 * applies over a child environment already cleared of inherited OpenAI settings.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrepFaultProbe.Tests;

/// <summary>
/// Starts the built program the way a user runs it from stubs/ (the host root with the stand-in
/// tools), and the OpenAI-compatible stand-in when a test needs the language-model service.
/// </summary>
public static class ProgramRunner
{
    /// <summary>
    /// If no ancestor holds stubs/tools, the exception from FindRepoRoot surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string StubsDir = Path.Combine(RepoRoot, "stubs");
    public const string AssemblySample = "models/shaft_bearing_assembly.json";
    public const string PartSample = "models/shaft_part.json";

    public sealed record Result(int ExitCode, string Output, string Error);

    public static Result Run(IReadOnlyDictionary<string, string?> environment, params string[] args)
    {
        // tests/BrepFaultProbe.Tests/bin/<Configuration>/net10.0/ -> the same configuration of src/.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = StubsDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        psi.ArgumentList.Add(Path.Combine(RepoRoot, "src", "bin", configuration, "net10.0", "BrepFaultProbe.dll"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        // Clearing these four first keeps OpenAI settings from the developer's shell out of the
        // child, so only those passed in environment reach it.
        foreach (var name in new[] { "OPENAI_API_KEY", "OPENAI_BASE_URL", "OPENAI_API_MODE", "OPENAI_MODEL" }) psi.Environment.Remove(name);
        foreach (var (name, value) in environment) psi.Environment[name] = value;
        using var process = Process.Start(psi)!;
        // Both streams are drained asynchronously before WaitForExit, so a full pipe on one cannot
        // block the child while the other is read.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return new Result(process.ExitCode, output.Result, error.Result);
    }

    public static Result Run(params string[] args) => Run(new Dictionary<string, string?>(), args);

    /// <summary>
    /// Each call yields a fresh unique path under the temp folder; the directory is not created
    /// here.
    /// </summary>
    public static string NewOutputDir() => Path.Combine(Path.GetTempPath(), "brep-fault-probe-tests", Guid.NewGuid().ToString("N"));

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Stops at the nearest ancestor that contains stubs/tools, so the search works from any
        // build configuration's output folder.
        while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, "stubs", "tools")))
        {
            directory = directory.Parent;
        }
        return directory?.FullName ?? throw new InvalidOperationException("stubs/tools not found above the test binaries");
    }
}

/// <summary>
/// The local OpenAI-compatible stand-in, started once per test class that needs it.
/// </summary>
public sealed class OpenAiStandInFixture : IDisposable
{
    private readonly Process process;

    public OpenAiStandInFixture()
    {
        // Port 0 makes the OS choose a free loopback port; the listener is stopped at once so the
        // server process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = ProgramRunner.StubsDir,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        foreach (var arg in new[] { "run", "--project", "OpenAiStandIn", "--", port.ToString() }) psi.ArgumentList.Add(arg);
        process = Process.Start(psi)!;
        string? line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("http://", StringComparison.Ordinal))
        {
        }
        BaseUrl = line?.Trim() ?? throw new InvalidOperationException("OpenAI stand-in did not start");
    }

    public string BaseUrl { get; }

    /// <summary>
    /// A new dictionary is built per call, so a test may edit its copy freely.
    /// </summary>
    public Dictionary<string, string?> Environment(string apiMode = "chat_completions") => new()
    {
        ["OPENAI_API_KEY"] = "test-key",
        ["OPENAI_BASE_URL"] = BaseUrl,
        ["OPENAI_API_MODE"] = apiMode
    };

    public void Dispose()
    {
        // entireProcessTree also ends the server that dotnet run started beneath itself.
        process.Kill(entireProcessTree: true);
        process.Dispose();
    }
}
