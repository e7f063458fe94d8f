/*
 * Runs the program in modes that need no AI answers and checks exit codes, stdout and stderr text,
 * and the files written. No fixture is shared: each test calls Run from ProgramRunner, and those
 * that write files use a new folder from NewOutputDir.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static BrepFaultProbe.Tests.ProgramRunner;

namespace BrepFaultProbe.Tests;

public sealed class OfflineModeTests
{
    [Fact]
    public void HelpUnknownAndDisabledModesPrintUsageAndFail()
    {
        // Empty arguments, --help, an unknown mode and a disabled mode must each exit 1 with the
        // usage text on stdout. The two lines after this loop run the program again to check their
        // stderr messages.
        foreach (var args in new[] { Array.Empty<string>(), new[] { "--help" }, new[] { "frobnicate" }, new[] { "diagnose-ch18" } })
        {
            var result = Run(args);
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Usage:", result.Output);
        }
        Assert.Contains("Unknown mode: frobnicate", Run("frobnicate").Error);
        Assert.Contains("disabled", Run("diagnose-ch18").Error);
    }

    [Fact]
    public void ModelModePrintsTheExtractorOutput()
    {
        var result = Run("model", AssemblySample);
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("section_brep_report.json", result.Output);
        // The sample has four components, matching the four evidence packages that the bridge test
        // expects.
        Assert.Contains("components=4", result.Output);
    }

    [Fact]
    public void BridgeWithoutAiWritesTheEvidencePackage()
    {
        var outputDir = NewOutputDir();
        var result = Run("bridge", AssemblySample, outputDir, "--no-ai", "--purchased-component-hint", "Bearing-1");

        Assert.Equal(0, result.ExitCode);
        var manifest = JsonNode.Parse(result.Output)!;
        Assert.Equal("skipped", (string?)manifest["Ai"]!["Status"]);
        var structure = JsonNode.Parse(File.ReadAllText(Path.Combine(outputDir, "structure_graph.json")))!;
        var packages = structure["semantic_fusion_evidence"]!["primary"]!["ComponentEvidencePackages"]!.AsArray();
        Assert.Equal(4, packages.Count);
        Assert.True(File.Exists(Path.Combine(outputDir, "prompt.md")));
        Assert.Contains("<rect x=", File.ReadAllText(Path.Combine(outputDir, "render.svg")));
        var partChecks = JsonNode.Parse(File.ReadAllText(Path.Combine(outputDir, "part_check_extractions", "manifest.json")))!;
        // Part-check extractions must cover components 1, 3 and 4 in that order, leaving out
        // component_2 as the interpret tests do.
        Assert.Equal(new[] { "component_1", "component_3", "component_4" },
            partChecks["entries"]!.AsArray().Select(entry => (string?)entry!["componentId"]).ToArray());
    }

    [Fact]
    public void BridgeRejectsBadOptionsAndMissingModels()
    {
        var unknown = Run("bridge", AssemblySample, NewOutputDir(), "--no-ai", "--bogus");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("Unknown bridge option: --bogus", unknown.Error);

        // A non-numeric count must fail, but only some stderr text is required, not a particular
        // message.
        var badCount = Run("bridge", AssemblySample, NewOutputDir(), "--no-ai", "--max-iterations", "x");
        Assert.Equal(1, badCount.ExitCode);
        Assert.False(string.IsNullOrWhiteSpace(badCount.Error));

        var missing = Run("bridge", "models/no_such_model.json", NewOutputDir(), "--no-ai");
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("Section B-rep extraction failed", missing.Error);
    }

    [Fact]
    public void BridgeWithAiButNoApiKeySkipsTheAiStep()
    {
        var result = Run("bridge", AssemblySample, NewOutputDir());
        Assert.Equal(0, result.ExitCode);
        var ai = JsonNode.Parse(result.Output)!["Ai"]!;
        Assert.Equal("skipped", (string?)ai["Status"]);
        Assert.Equal("not_generated_no_api_key", (string?)ai["mechanicalSemanticGraphStatus"]);
    }

    [Fact]
    public void AggregateExistingFailsOnAMissingFolder()
    {
        // The folder name comes from NewOutputDir, and the test relies on that folder not existing
        // yet.
        var result = Run("aggregate-existing", NewOutputDir());
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("output directory not found", result.Error);
    }
}
