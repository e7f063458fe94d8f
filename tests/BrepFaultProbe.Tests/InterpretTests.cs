using System.Text.Json.Nodes;
using Xunit;
using static BrepFaultProbe.Tests.ProgramRunner;

namespace BrepFaultProbe.Tests;

/// <summary>
/// One interpret run of the assembly sample against the OpenAI stand-in, shared by the tests that
/// read its output.
/// </summary>
public sealed class AssemblyInterpretRun : IDisposable
{
    public AssemblyInterpretRun()
    {
        StandIn = new OpenAiStandInFixture();
        OutputDir = NewOutputDir();
        Result = Run(StandIn.Environment(), "interpret", AssemblySample, OutputDir, "--purchased-component-hint", "Bearing-1");
        Graph = JsonNode.Parse(File.ReadAllText(Path.Combine(OutputDir, "mechanical_semantic_graph.json")))!;
    }

    public OpenAiStandInFixture StandIn { get; }
    public string OutputDir { get; }
    public Result Result { get; }
    public JsonNode Graph { get; }

    public void Dispose() => StandIn.Dispose();
}

public sealed class InterpretTests : IClassFixture<AssemblyInterpretRun>
{
    /// <summary>
    /// The order matters: Assert.Equal compares these arrays element by element. component_2 is
    /// absent on purpose, and the first test also asserts that no component_2 evidence folder
    /// exists.
    /// </summary>
    private static readonly string[] ReviewedComponents = { "component_1", "component_3", "component_4" };
    private readonly AssemblyInterpretRun run;

    public InterpretTests(AssemblyInterpretRun run) => this.run = run;

    /// <summary>
    /// Joins the parts under the shared output folder, so ReadJson("diagnostic_context",
    /// "functional_group_descriptions.json") reads
    /// OutputDir/diagnostic_context/functional_group_descriptions.json.
    /// </summary>
    private JsonNode ReadJson(params string[] parts) => JsonNode.Parse(File.ReadAllText(Path.Combine(new[] { run.OutputDir }.Concat(parts).ToArray())))!;

    /// <summary>
    /// AsArray throws if the node is not a JSON array, so a missing or wrongly shaped field fails
    /// the test there.
    /// </summary>
    private static string[] Strings(JsonNode? array) => array!.AsArray().Select(item => (string)item!).ToArray();

    [Fact]
    public void InterpretBuildsTheGraphComponentByComponent()
    {
        // The program prints a JSON manifest on stdout, and its Ai section reports how the model
        // step went.
        Assert.Equal(0, run.Result.ExitCode);
        var ai = JsonNode.Parse(run.Result.Output)!["Ai"]!;
        Assert.Equal("ok", (string?)ai["Status"]);
        Assert.Equal("parsed", (string?)ai["mechanicalSemanticGraphStatus"]);

        // Every model stage answered; none fell back.
        Assert.Equal("ai_from_component_functions_and_interface_subset", (string?)ReadJson("diagnostic_context", "functional_group_descriptions.json")["generation_mode"]);
        Assert.Equal("ai_after_functional_group_description_before_part_checks", (string?)ReadJson("diagnostic_context", "functional_group_local_subgraphs.json")["generation_mode"]);
        Assert.All(ReadJson("diagnostic_context", "component_function_introductions.json")["components"]!.AsArray(),
            row => Assert.Equal("ai_component_function_profile", (string?)row!["profile_source"]));

        // Only the first functional group is checked, for its B-rep file, a non-empty interface
        // subset and at least one face-highlight PNG in any subfolder.
        var groupDir = Path.Combine(run.OutputDir, "functional_group_evidence", "functional_group_001");
        Assert.True(File.Exists(Path.Combine(groupDir, "group_part_brep.json")));
        Assert.NotEmpty(ReadJson("functional_group_evidence", "functional_group_001", "interface_subset.json")["interfaces"]!.AsArray());
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(groupDir, "all_face_highlights"), "*.png", SearchOption.AllDirectories));
        // Each reviewed component must have both a per-component interpretation and a coarse-scan
        // evidence file.
        foreach (var componentId in ReviewedComponents)
        {
            Assert.True(File.Exists(Path.Combine(run.OutputDir, "per_component_ai", componentId + "_interpretation.md")));
            Assert.True(File.Exists(Path.Combine(run.OutputDir, "component_evidence", componentId, "static_scout_coarse_scan.json")));
        }
        Assert.False(Directory.Exists(Path.Combine(run.OutputDir, "component_evidence", "component_2")));

        var coverage = run.Graph["review_coverage"]!;
        Assert.Equal(ReviewedComponents, Strings(coverage["reviewed_top_level_component_ids"]));
        Assert.Empty(coverage["review_errors"]!.AsArray());
        // Expected feature anchors are the FeatureIds of every evidence package scoped
        // part_design_required, flattened and sorted case-insensitively. The graph must list
        // exactly these, in this order and with the same repeats.
        var reviewedFeatures = ReadJson("structure_graph.json")["semantic_fusion_evidence"]!["primary"]!["ComponentEvidencePackages"]!.AsArray()
            .Where(package => (string?)package!["ReviewScope"] == "part_design_required")
            .SelectMany(package => Strings(package!["FeatureIds"]))
            .Order(StringComparer.OrdinalIgnoreCase);
        Assert.Equal(reviewedFeatures, Strings(coverage["reviewed_local_feature_anchor_ids"]));
        // One part anchor is required per reviewed component, so the count must be 3.
        Assert.Equal(ReviewedComponents.Length, (int)coverage["counts_by_required_anchor_type"]!["part"]!);
        Assert.NotEmpty(coverage["reviewed_local_interface_anchor_ids"]!.AsArray());
        // A feature answered from the contact-fit view stays a feature anchor.
        Assert.Contains(run.Graph["local_semantic_units"]!.AsArray(),
            unit => (string?)unit!["primary_view"] == "assembly_contact_fit" && (string?)unit["anchor_type"] == "feature");
    }

    [Fact]
    public void AggregateExistingRebuildsTheGraphFromSavedAnswers()
    {
        // The shaft has more than 10 features, so it was answered in two batches.
        Assert.True(File.Exists(Path.Combine(run.OutputDir, "per_component_ai", "component_1_iter1_batch_02_response.json")));
        // Deleting the graph first shows that aggregate-existing writes a new one, so the test is
        // not reading what interpret left behind.
        File.Delete(Path.Combine(run.OutputDir, "mechanical_semantic_graph.json"));
        var all = Run("aggregate-existing", run.OutputDir);
        Assert.Equal(0, all.ExitCode);
        // The 3 is the number of ReviewedComponents.
        Assert.Contains("Aggregated 3 component outputs.", all.Output);
        Assert.All(ReadJson("aggregate_existing_summary.json")["Components"]!.AsArray(), row => Assert.Equal("ok", (string?)row!["Status"]));
        var coverage = ReadJson("mechanical_semantic_graph.json")["review_coverage"]!;
        Assert.Equal(ReviewedComponents, Strings(coverage["reviewed_top_level_component_ids"]));
        // The rebuilt feature anchors must match the graph that interpret produced, as kept in
        // run.Graph.
        Assert.Equal(Strings(run.Graph["review_coverage"]!["reviewed_local_feature_anchor_ids"]), Strings(coverage["reviewed_local_feature_anchor_ids"]));

        // Naming a component limits aggregation to it, so the rewritten graph and the summary each
        // hold only component_3. The graph file in the shared folder is left in that state.
        var one = Run("aggregate-existing", run.OutputDir, "component_3");
        Assert.Equal(0, one.ExitCode);
        Assert.Equal(new[] { "component_3" }, Strings(ReadJson("mechanical_semantic_graph.json")["review_coverage"]!["reviewed_top_level_component_ids"]));
        Assert.Equal("ok", (string?)ReadJson("aggregate_existing_summary.json")["Components"]![0]!["Status"]);
    }
}

public sealed class OtherInterpretTests : IClassFixture<OpenAiStandInFixture>
{
    private readonly OpenAiStandInFixture standIn;

    public OtherInterpretTests(OpenAiStandInFixture standIn) => this.standIn = standIn;

    [Fact]
    public void InterpretWorksInResponsesMode()
    {
        var outputDir = NewOutputDir();
        var result = Run(standIn.Environment("responses"), "interpret", AssemblySample, outputDir, "--purchased-component-hint", "Bearing-1");
        Assert.Equal(0, result.ExitCode);
        Assert.Equal("ok", (string?)JsonNode.Parse(result.Output)!["Ai"]!["Status"]);
        var coverage = JsonNode.Parse(File.ReadAllText(Path.Combine(outputDir, "mechanical_semantic_graph.json")))!["review_coverage"]!;
        Assert.Empty(coverage["review_errors"]!.AsArray());
    }

    [Fact]
    public void InterpretOfASinglePartUsesTheUserFunctionProfile()
    {
        var outputDir = NewOutputDir();
        const string profile = "Output shaft carrying a keyed gear between two bearings";
        var result = Run(standIn.Environment(), "interpret", PartSample, outputDir, "--part-function-profile", profile);
        Assert.Equal(0, result.ExitCode);
        Assert.Equal("ok", (string?)JsonNode.Parse(result.Output)!["Ai"]!["Status"]);
        // Single() fails unless exactly one prompt file was written, which is what a single part
        // should produce.
        var prompt = File.ReadAllText(Directory.GetFiles(Path.Combine(outputDir, "per_component_ai"), "*_prompt.md").Single());
        Assert.Contains("single_part_check", prompt);
        Assert.Contains(profile, prompt);
        Assert.Empty(JsonNode.Parse(File.ReadAllText(Path.Combine(outputDir, "mechanical_semantic_graph.json")))!["review_coverage"]!["review_errors"]!.AsArray());
    }

    [Fact]
    public void WithoutComponentPlansTheWholeModelLoopRunsASecondRoundWhenAskedForFacts()
    {
        var outputDir = NewOutputDir();
        // Without per-component plans no per_component_ai folder may appear. With --max-iterations
        // 2 the loop must record two iterations and write the second response file.
        var result = Run(standIn.Environment(), "interpret", AssemblySample, outputDir,
            "--purchased-component-hints", "Shaft-1,Bearing-1;Housing-1,EndCap-1", "--max-iterations", "2");
        Assert.Equal(0, result.ExitCode);
        Assert.Equal("parsed", (string?)JsonNode.Parse(result.Output)!["Ai"]!["mechanicalSemanticGraphStatus"]);
        Assert.False(Directory.Exists(Path.Combine(outputDir, "per_component_ai")));
        Assert.True(File.Exists(Path.Combine(outputDir, "ai_response_iter2.json")));
        Assert.Equal(2, JsonNode.Parse(File.ReadAllText(Path.Combine(outputDir, "ai_self_evolution.json")))!["Iterations"]!.AsArray().Count);
    }

    [Fact]
    public void AServiceErrorFailsTheRun()
    {
        var environment = standIn.Environment();
        environment["OPENAI_BASE_URL"] = standIn.BaseUrl.Replace("/v1", "/v0", StringComparison.Ordinal);
        var result = Run(environment, "interpret", AssemblySample, NewOutputDir(), "--purchased-component-hint", "Bearing-1");
        Assert.Equal(1, result.ExitCode);
        var ai = JsonNode.Parse(result.Output)!["Ai"]!;
        Assert.Equal("error", (string?)ai["Status"]);
        Assert.Contains("400", (string?)ai["Message"]);
    }
}
