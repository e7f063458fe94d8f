/*
 * Runs the per-component pipeline as a fixed sequence of stages that all read and change the same
 * list of ComponentPromptPlan objects, so each stage depends on fields an earlier one filled in.
 * Heuristic profiles and block contexts come first, then function introductions, group contexts
 * and interface evidence, highlight images, and finally coarse scans and inspection cards, all
 * before any per-component request is sent. Diagnostic artifacts are written to outputDir as each
 * stage completes, and DiagnosticContextArtifacts carries their paths into the AI stages and the
 * final aggregation. The request loop walks every plan and every feature batch, repeating a batch
 * while the reply asks for neighbor detail, and keeps each raw reply and status. It then folds
 * later batches into the first batch's JSON for each component, and aggregation writes the
 * semantic graph, collections, markdown summary and a self-evolution record that the returned
 * AiCallResult points at.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// The context a plan carries before any functional group is assigned to it.
    /// </summary>
    private static JsonObject EmptyFunctionalGroupContext(string componentId) => new()
    {
        ["schema"] = "component_functional_group_context_v1",
        ["component_id"] = componentId,
        ["selection_policy"] = "No functional-group relationship context has been assigned.",
        ["usage_policy"] = "No group-level relation evidence is available for this component.",
        ["groups"] = new JsonArray()
    };

    /// <summary>
    /// Keeps the local subgraph on the result and sets its status. "missing" means no JSON was
    /// found. "contract_issues" means JSON was found but failed validation; it is still kept in
    /// LocalSubgraphJson and aggregated.
    /// </summary>
    private static void SetLocalSubgraphResult(ComponentAiResult result, string? localSubgraphJson, IReadOnlyList<string> contractIssues, string okMessage)
    {
        // Stored as an empty string rather than null, so the batch merge can test it with
        // IsNullOrWhiteSpace and ExtractNeighborDetailRequest always receives a string.
        result.LocalSubgraphJson = localSubgraphJson ?? "";
        // Precedence is missing, then contract_issues, then ok. Whitespace-only JSON counts as
        // missing even when issues were passed, and JSON with two issues gets contract_issues.
        result.Status = string.IsNullOrWhiteSpace(localSubgraphJson) ? "missing" : contractIssues.Count == 0 ? "ok" : "contract_issues";
        // The message follows the same precedence: okMessage is used only when JSON is present and
        // the issue list is empty, and otherwise the issues are joined with "; ".
        result.Message = string.IsNullOrWhiteSpace(localSubgraphJson)
            ? "No component local subgraph JSON was found."
            : contractIssues.Count == 0 ? okMessage : string.Join("; ", contractIssues);
    }

    /// <summary>
    /// Staged per-component interpretation: diagnostic context, component function introductions,
    /// the functional-group split with its evidence and all-face highlight images, group
    /// descriptions and group local subgraphs, then one local subgraph request per feature batch of
    /// every reviewed component, aggregated as aggregate-existing does. Returns null when the
    /// structure graph yields no component plan, so the caller falls back to the whole-model loop.
    /// </summary>
    private static async Task<AiCallResult?> TryInterpretPerComponentAsync(
        string root,
        string sectionBrepExtractorProject,
        string model,
        string structureGraphPath,
        string outputDir,
        int maxIterations,
        HttpClient http,
        string baseUrl,
        string apiMode,
        int maxImages)
    {
        // An empty plan list returns before this method creates any directory or file.
        var plans = BuildComponentPromptPlans(structureGraphPath, outputDir);
        if (plans.Count == 0) return null;

        // All diagnostic files share one folder. The artifacts object only names paths here and is
        // handed to every later AI stage and to the aggregation.
        var contextDir = Path.Combine(outputDir, "diagnostic_context");
        Directory.CreateDirectory(contextDir);
        var diagnosticContext = new DiagnosticContextArtifacts
        {
            AssemblyStructureSummaryPath = Path.Combine(contextDir, "assembly_structure_summary.json"),
            FunctionalBlocksPath = Path.Combine(contextDir, "functional_blocks.json"),
            PartFunctionProfilesPath = Path.Combine(contextDir, "part_function_profiles.json"),
            FunctionalGroupStaticScoutRulesPath = Path.Combine(contextDir, "functional_group_static_scout_rules.md"),
            FunctionalGroupRelationshipsPath = Path.Combine(contextDir, "functional_group_relationships.json")
        };
        // Profiles and blocks are built from all plans at once and then copied onto each plan, so
        // later stages and the evidence directory see them per component.
        var functionContext = BuildHeuristicFunctionContext(plans);
        foreach (var plan in plans)
        {
            // First throws InvalidOperationException when nothing matches. Every plan must
            // therefore have a profile with the same component id (compared ignoring case), and
            // every profile's block id must name a built block.
            var profile = functionContext.Profiles.First(item => item.ComponentId.Equals(plan.ComponentId, StringComparison.OrdinalIgnoreCase));
            plan.FunctionalBlockId = profile.FunctionalBlockId;
            plan.PartRole = profile.PartRole;
            plan.PartFunctionProfile = profile.ToDto();
            plan.FunctionalBlockContext = functionContext.Blocks
                .First(block => block.BlockId.Equals(profile.FunctionalBlockId, StringComparison.OrdinalIgnoreCase))
                .ToDto();
        }
        // The summary and the other context files are written only after every plan carries its
        // profile and block.
        WriteJsonFile(diagnosticContext.AssemblyStructureSummaryPath, BuildAssemblyStructureSummary(structureGraphPath, plans));
        WriteJsonFile(diagnosticContext.FunctionalBlocksPath, new { schema = "functional_blocks_v1", blocks = functionContext.Blocks.Select(block => block.ToDto()) });
        WriteJsonFile(diagnosticContext.PartFunctionProfilesPath, new { schema = "part_function_profiles_v1", profiles = functionContext.Profiles.Select(profile => profile.ToDto()) });
        // Text files here and below are written as UTF-8 without a byte-order mark.
        File.WriteAllText(diagnosticContext.FunctionalGroupStaticScoutRulesPath, BuildFunctionalGroupStaticScoutRules(), new UTF8Encoding(false));

        // Introductions run before any functional-group context or highlight image is assigned in
        // this method.
        await GenerateComponentFunctionIntroductionsBeforeLocalSubgraphsAsync(model, outputDir, plans, diagnosticContext, http, baseUrl, apiMode, maxImages);
        // A single part has no assembly stage; its function portrait is the one the user supplied.
        foreach (var plan in plans.Where(plan => plan.IsPartDocument))
        {
            // This assignment comes after the introduction stage. For a part document it overrides
            // any profile set earlier and is the one later stages read.
            plan.AssemblyFunctionProfile = BuildUserPartFunctionProfile(plan);
        }

        // Functional groups are the relation-connected components of the contact/mate graph.
        var interfaces = BuildFunctionGroupInterfaces(plans, BuildComponentLookup(plans));
        // Holds each group's id, JSON and member plans for the relationships file, the highlight
        // plan and the image assignment further down.
        var groups = new List<(string Id, JsonObject Group, List<ComponentPromptPlan> Members)>();
        foreach (var memberIds in BuildRelationConnectedGroups(plans, interfaces))
        {
            // Ids follow creation order with three-digit padding: the first group is
            // functional_group_001 and the twelfth is functional_group_012.
            var groupId = $"functional_group_{groups.Count + 1:000}";
            // Members keep the order of plans and are matched to the group's ids ignoring case.
            var members = plans.Where(plan => memberIds.Contains(plan.ComponentId, StringComparer.OrdinalIgnoreCase)).ToList();
            // An interface joins the group when either of its component ids is a member. Each one
            // is cloned because a JsonNode can belong to only one parent, and the originals stay
            // in interfaces.
            var group = new JsonObject
            {
                ["group_id"] = groupId,
                ["member_components"] = new JsonArray(members.Select(plan => (JsonNode?)new JsonObject
                {
                    ["component_id"] = plan.ComponentId,
                    ["instance_name"] = plan.InstanceName,
                    ["display_name"] = plan.DisplayName
                }).ToArray()),
                ["interfaces"] = new JsonArray(interfaces.OfType<JsonObject>()
                    .Where(item => memberIds.Contains(NodeString(item, "component_a_id"), StringComparer.OrdinalIgnoreCase) ||
                                   memberIds.Contains(NodeString(item, "component_b_id"), StringComparer.OrdinalIgnoreCase))
                    .Select(item => CloneJsonNode(item))
                    .ToArray())
            };
            foreach (var plan in members)
            {
                // Each member starts from the empty context, keeping its schema and component_id.
                // It gets its own clone of the group, because the same group JSON is also stored
                // in groups and written to files.
                var context = EmptyFunctionalGroupContext(plan.ComponentId);
                context["selection_policy"] = "Groups are components connected by direct B-rep contacts or explicit mates.";
                context["usage_policy"] = "Only relation-scoped interface faces and relations of this component's group are included.";
                context["groups"] = new JsonArray(CloneJsonNode(group));
                plan.FunctionalGroupContext = context;
            }

            var groupDir = Path.Combine(outputDir, "functional_group_evidence", SanitizeFileName(groupId));
            var interfaceFaces = new JsonArray();
            // Each pair gives a component id and the face refs of the group's interfaces on it. An
            // id that matches no member is skipped.
            foreach (var (componentId, faceRefs) in InterfaceFaceRefsByComponent(group))
            {
                var plan = members.FirstOrDefault(member => member.ComponentId.Equals(componentId, StringComparison.OrdinalIgnoreCase));
                if (plan == null) continue;
                // Face refs are sorted case-insensitively so the output is stable. Faces are kept
                // when their evidence ref is an interface face, and features when any of their
                // FaceRefs is one.
                interfaceFaces.Add(new JsonObject
                {
                    ["component_id"] = plan.ComponentId,
                    ["instance_name"] = plan.InstanceName,
                    ["face_refs"] = JsonSerializer.SerializeToNode(faceRefs.OrderBy(faceRef => faceRef, StringComparer.OrdinalIgnoreCase).ToList()),
                    ["faces"] = JsonSerializer.SerializeToNode(plan.Faces.Where(face => faceRefs.Contains(FaceEvidenceRef(face))).ToList(), JsonOptions.Default),
                    ["features"] = JsonSerializer.SerializeToNode(plan.Features.Where(feature => ReadStringArrayValue(feature, "FaceRefs").Any(faceRefs.Contains)).ToList(), JsonOptions.Default)
                });
            }
            // member_components and interfaces are cloned because group still owns those nodes.
            WriteJsonFile(Path.Combine(groupDir, "interface_subset.json"), new JsonObject
            {
                ["schema"] = "functional_group_interface_subset_v1",
                ["group_id"] = groupId,
                ["member_components"] = CloneJsonNode(group["member_components"]),
                ["interfaces"] = CloneJsonNode(group["interfaces"]),
                ["interface_faces"] = interfaceFaces
            });
            WriteJsonFile(Path.Combine(groupDir, "group_part_brep.json"), BuildFunctionalGroupPartBrepSubset(groupId, group, members));
            File.WriteAllText(Path.Combine(groupDir, "functional_group_evidence.md"), BuildFunctionalGroupEvidenceMarkdown(groupId, members, group), new UTF8Encoding(false));
            // A group is recorded only after its three evidence files are written.
            groups.Add((groupId, group, members));
        }
        // Written even when there are no groups, giving group_count 0 and an empty groups list.
        WriteJsonFile(diagnosticContext.FunctionalGroupRelationshipsPath, new
        {
            schema = "functional_group_relationships_v1",
            group_count = groups.Count,
            groups = groups.Select(item => item.Group)
        });

        // The extractor renders one highlight image per face of every group member; each grouped
        // plan then sees only the images of its own faces.
        StepResult? renderStep = null;
        // With no groups the extractor is not run, renderStep stays null, and
        // AllFaceHighlightRender is written as null in ai_self_evolution.json.
        if (groups.Count > 0)
        {
            var evidenceRoot = Path.Combine(outputDir, "functional_group_evidence");
            var highlightPlanPath = Path.Combine(evidenceRoot, "all_face_highlight_plan.json");
            // Each group's directory is given relative to outputDir and matches the groupDir used
            // for its evidence files.
            WriteJsonFile(highlightPlanPath, new JsonObject
            {
                ["schema"] = "functional_group_all_face_highlight_plan_v1",
                ["groups"] = new JsonArray(groups
                    .Select(item => (JsonNode?)BuildFunctionalGroupAllFaceHighlightPlanGroup(item.Id, "functional_group_evidence/" + SanitizeFileName(item.Id), item.Members))
                    .ToArray())
            });
            // Runs the extractor project on the model path read from the structure graph. Its
            // StepResult is only recorded in ai_self_evolution.json, and the images depend solely
            // on the manifest read below.
            renderStep = Program.RunForwardResult(root, sectionBrepExtractorProject, new[]
            {
                ReadModelPathFromStructure(structureGraphPath),
                "--all-face-highlight-plan",
                highlightPlanPath,
                "--output-dir",
                outputDir
            });
            var exportManifestPath = Path.Combine(evidenceRoot, "all_face_highlight_export_manifest.json");
            var images = new List<JsonElement>();
            // Without a manifest, images stays empty and every grouped plan gets an empty
            // AvailableImages list.
            if (File.Exists(exportManifestPath))
            {
                using var manifest = JsonDocument.Parse(File.ReadAllText(exportManifestPath));
                images = ReadArray(manifest.RootElement, "Views").Select(view => BuildImageEvidenceRef(outputDir, view)).ToList();
            }
            // Only plans that belong to some group are reassigned; any other plan keeps its
            // AvailableImages.
            foreach (var plan in groups.SelectMany(item => item.Members))
            {
                // A plan receives only the views whose face refs match one of its own faces,
                // compared ignoring case.
                plan.AvailableImages = FilterImagesByFaceRefs(images, plan.Faces.Select(FaceEvidenceRef).ToHashSet(StringComparer.OrdinalIgnoreCase)).ToList();
            }
        }

        // Group descriptions run before group local subgraphs. Both run after group contexts and
        // images are on the plans and before any per-component request.
        await GenerateFunctionalGroupDescriptionsAsync(model, outputDir, plans, diagnosticContext, http, baseUrl, apiMode);
        await GenerateFunctionalGroupLocalSubgraphsAsync(model, outputDir, plans, diagnosticContext, http, baseUrl, apiMode);

        // The knowledge-base cards are built once, and each plan receives its own selection from
        // them.
        var inspectionCards = BuildInspectionCardsFromKnowledgeBase();
        foreach (var plan in plans)
        {
            // Each plan's scan goes into its own evidence directory.
            // WriteComponentEvidenceDirectory comes last so the folder reflects the scan, cards
            // and rules set just before it.
            var scan = BuildStaticScoutCoarseScan(plan);
            plan.CoarseScoutScan = scan.Dto;
            plan.CoarseScoutCardQueryText = scan.CardQueryText;
            plan.CoarseScoutScanPath = Path.Combine(plan.EvidenceDirectory, "static_scout_coarse_scan.json");
            WriteJsonFile(plan.CoarseScoutScanPath, scan.Dto);
            plan.MatchedInspectionCards = SelectInspectionCardsForPlan(plan, inspectionCards, 5);
            plan.StaticScoutRules = BuildStaticScoutRules();
            WriteComponentEvidenceDirectory(outputDir, plan);
        }

        var perComponentDir = Path.Combine(outputDir, "per_component_ai");
        Directory.CreateDirectory(perComponentDir);
        // One progress file is rewritten after every round of every batch.
        var progressPath = Path.Combine(perComponentDir, "local_subgraph_progress.json");
        // Any apiMode other than "responses" posts to /chat/completions, but images are attached
        // only when it is exactly "chat_completions".
        var endpoint = apiMode == "responses" ? baseUrl + "/responses" : baseUrl + "/chat/completions";
        // The clamped limit, not maxIterations, bounds the neighbor-detail rounds. Both values are
        // recorded in the evolution file.
        var iterationLimit = ClampComponentLocalSubgraphIterations(maxIterations);
        var results = new List<ComponentAiResult>();
        for (var componentIndex = 0; componentIndex < plans.Count; componentIndex++)
        {
            var plan = plans[componentIndex];
            // All batches of a component share this interpretation path. The file is written once,
            // after the component's last batch.
            var interpretationPath = Path.Combine(perComponentDir, SanitizeFileName(plan.ComponentId) + "_interpretation.md");
            var componentResults = new List<ComponentAiResult>();
            foreach (var batch in BuildFeatureBatchPromptPlans(plan, 10))
            {
                // One result per batch. Every round overwrites its fields, so after the loop it
                // describes the final round, except RawResponsePaths and Iterations, which
                // accumulate.
                var result = new ComponentAiResult
                {
                    ComponentId = plan.ComponentId,
                    InstanceName = plan.InstanceName,
                    DisplayName = plan.DisplayName,
                    BatchId = batch.BatchId,
                    BatchIndex = batch.BatchIndex,
                    BatchCount = batch.BatchCount,
                    BatchFeatureIds = batch.BatchFeatureIds,
                    ResultPath = interpretationPath
                };
                var neighborRequest = new NeighborDetailRequest();
                for (var iteration = 1; ShouldRunComponentLocalSubgraphIteration(iteration, iterationLimit); iteration++)
                {
                    // A later round runs only when the previous answer asked for neighbor detail.
                    var includeNeighborDetails = neighborRequest.NeedsNeighborDetail;
                    // For component C1, round 2 of batch 3 gives the stem C1_iter2_batch_03; the
                    // prompt and response files are named from it.
                    var fileStem = $"{SanitizeFileName(plan.ComponentId)}_iter{iteration}_batch_{batch.BatchIndex:00}";
                    // Round 1 writes the payload under the file name of the batch's evidence path.
                    // A later round uses a name such as prompt_input_batch_03_round2.json for
                    // batch 3, round 2.
                    WriteComponentPromptPayloadFile(batch, includeNeighborDetails, neighborRequest.ComponentIds,
                        iteration == 1 ? Path.GetFileName(batch.EvidencePath) : $"prompt_input_batch_{batch.BatchIndex:00}_round{iteration}.json");
                    var prompt = BuildComponentLocalSubgraphPrompt(batch, includeNeighborDetails, neighborRequest.ComponentIds);
                    result.PromptPath = Path.Combine(perComponentDir, fileStem + "_prompt.md");
                    File.WriteAllText(result.PromptPath, prompt, new UTF8Encoding(false));
                    var imagePaths = apiMode == "chat_completions"
                        ? CollectComponentImagePaths(outputDir, batch, neighborRequest.ComponentIds, maxImages)
                        : new List<string>();
                    object request = apiMode == "responses"
                        ? BuildResponsesRequest(model, prompt)
                        : BuildChatCompletionsRequest(model, prompt, imagePaths);
                    // The using declarations are scoped to the loop body, so the content and
                    // response are disposed at the end of each round.
                    using var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions.Default), Encoding.UTF8, "application/json");
                    // An exception from the HTTP call, or a non-success status, ends the whole
                    // method with an exception: no later batch runs and no aggregate file is
                    // written.
                    using var response = await http.PostAsync(endpoint, content);
                    var raw = await response.Content.ReadAsStringAsync();
                    // The raw body is saved before the status check, so error responses are kept.
                    var rawPath = Path.Combine(perComponentDir, fileStem + "_response.json");
                    File.WriteAllText(rawPath, raw, new UTF8Encoding(false));
                    result.RawResponsePaths.Add(rawPath);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException($"OpenAI API returned {(int)response.StatusCode}: {response.ReasonPhrase}");
                    }

                    // The reply text is taken from the raw body, then searched for a JSON object
                    // with the local-subgraph schema.
                    result.ResponseText = ExtractResponseText(raw);
                    var localSubgraphJson = ExtractJsonObjectWithSchema(result.ResponseText, "mechanical_component_local_subgraph_v1");
                    // Normalization runs before validation, so the contract is checked against the
                    // same normalized JSON that is stored on the result.
                    localSubgraphJson = NormalizeComponentLocalSubgraphJson(localSubgraphJson!, batch);
                    var contractIssues = ValidateComponentLocalSubgraphContract(localSubgraphJson, batch);
                    SetLocalSubgraphResult(result, localSubgraphJson, contractIssues, "local subgraph generated");
                    // The neighbor request is read from the stored JSON, which is an empty string
                    // when no JSON was found.
                    neighborRequest = ExtractNeighborDetailRequest(result.LocalSubgraphJson, batch);
                    result.Iterations.Add(new
                    {
                        Iteration = iteration,
                        ApiMode = apiMode,
                        ImageCount = imagePaths.Count,
                        IncludeNeighborDetails = includeNeighborDetails,
                        ContractIssues = contractIssues,
                        neighborRequest.NeedsNeighborDetail,
                        NeighborComponentIds = neighborRequest.ComponentIds
                    });
                    // componentIndex is zero-based, and plans.Count is the total number of
                    // components.
                    WriteLocalSubgraphProgress(progressPath, plans.Count, componentIndex, batch, iteration, result.Status, result.Message);
                    if (!neighborRequest.NeedsNeighborDetail) break;
                }
                componentResults.Add(result);
            }
            // aggregate-existing reads one block per component, so later batches' units and
            // subgraphs are added to the first batch's block.
            var interpretation = componentResults[0].ResponseText;
            // JsonNode.Parse throws on malformed text, and merging proceeds only when the first
            // block is a JSON object.
            if (componentResults.Count > 1 && !string.IsNullOrWhiteSpace(componentResults[0].LocalSubgraphJson) &&
                JsonNode.Parse(componentResults[0].LocalSubgraphJson) is JsonObject merged)
            {
                var laterBlocks = componentResults.Skip(1)
                    .Where(result => !string.IsNullOrWhiteSpace(result.LocalSubgraphJson))
                    .Select(result => JsonNode.Parse(result.LocalSubgraphJson))
                    .ToList();
                // A missing or non-array key in the first block is replaced by a new array. Items
                // are cloned because they still belong to the parsed later blocks. If batch 1 has
                // 3 units and batch 2 has 4, the merged block lists 7.
                foreach (var key in new[] { "local_semantic_units", "local_subgraphs" })
                {
                    if (merged[key] is not JsonArray items) merged[key] = items = new JsonArray();
                    foreach (var item in laterBlocks.SelectMany(block => block?[key] as JsonArray ?? new JsonArray()))
                        items.Add(CloneJsonNode(item));
                }
                // The merged block is wrapped in a json fence so the file has the same shape as a
                // model reply.
                interpretation = "```json\n" + merged.ToJsonString(JsonOptions.Default) + "\n```";
            }
            File.WriteAllText(interpretationPath, interpretation, new UTF8Encoding(false));
            // Every batch result is kept, not only the merged one, for aggregation and the
            // per-batch status report.
            results.AddRange(componentResults);
        }

        var semanticGraphPath = Path.Combine(outputDir, "mechanical_semantic_graph.json");
        // Aggregation combines the structure graph, the plans, every batch result and the group
        // local subgraphs written earlier.
        var aggregateJson = BuildAggregatedMechanicalSemanticGraph(structureGraphPath, plans, results, diagnosticContext.FunctionalGroupLocalSubgraphsPath);
        File.WriteAllText(semanticGraphPath, NormalizeJson(aggregateJson), new UTF8Encoding(false));
        WriteComponentFunctionIntroductionArtifacts(outputDir, plans, results);
        File.WriteAllText(Path.Combine(outputDir, "local_subgraph_collection.json"), BuildLocalSubgraphCollection(plans, results), new UTF8Encoding(false));
        var resultPath = Path.Combine(outputDir, "ai_interpretation.md");
        File.WriteAllText(resultPath, BuildPerComponentInterpretationMarkdown(results), new UTF8Encoding(false));
        var evolutionPath = Path.Combine(outputDir, "ai_self_evolution.json");
        // Records the requested and the clamped iteration limits and, for each batch, its status,
        // message and round log.
        WriteJsonFile(evolutionPath, new
        {
            Model = model,
            Mode = "per_component_local_subgraphs",
            MaxIterations = maxIterations,
            ComponentLocalSubgraphIterations = iterationLimit,
            AllFaceHighlightRender = renderStep == null ? null : new
            {
                renderStep.Project,
                renderStep.ExitCode,
                StdOut = Summarize(renderStep.StandardOutput),
                StdErr = Summarize(renderStep.StandardError)
            },
            Components = results.Select(result => new { result.ComponentId, result.BatchId, result.Status, result.Message, result.Iterations }),
            MechanicalSemanticGraphStatus = "parsed",
            MechanicalSemanticGraphPath = semanticGraphPath
        });

        // Status is ok whenever the loop finishes. Per-batch issues change only Message, which
        // reports success only when every batch result is ok.
        return new AiCallResult
        {
            Status = "ok",
            Model = model,
            Message = results.All(result => result.Status == "ok")
                ? "Per-component local subgraphs generated and aggregated."
                : "Per-component local subgraphs aggregated; see review_coverage.review_errors and ai_self_evolution.json for components with issues.",
            ResultPath = resultPath,
            RawResponsePath = perComponentDir,
            SelfEvolutionPath = evolutionPath,
            MechanicalSemanticGraphPath = semanticGraphPath,
            MechanicalSemanticGraphStatus = "parsed"
        };
    }
}
