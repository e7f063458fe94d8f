/*
 * Produces mechanical semantic graph artifacts for a component structure graph, either by
 * rebuilding them from per-component AI outputs already on disk or by calling a chat-completions
 * or responses endpoint. AggregateExisting reads each component's saved interpretation or latest
 * raw response, normalizes and validates its local subgraph, then writes the aggregate graph,
 * collection, markdown and summary files. TryInterpret first hands off to the per-component path
 * when a structure graph exists. Otherwise it runs a bounded prompt loop that repairs contract
 * issues or asks again when the model reports missing facts. BuildFeatureBatchPromptPlans splits
 * one component's prompt plan into feature batches, each with its own evidence file and coverage
 * seeds.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// Returns a process exit code: 0 after every artifact is written, and 1 from WriteError when
    /// the output directory, structure_graph.json or per_component_ai is missing. Nothing is
    /// written before those three checks pass.
    /// </summary>
    public static int AggregateExisting(string root, string[] args)
    {
        // The first argument is the output directory; it is trimmed and has surrounding quotes
        // removed so a quoted path works. Without it the default runtime/brep_semantic_bridge
        // folder under root is used.
        string outputDir = args.Length > 0
            ? Path.GetFullPath(args[0].Trim().Trim('"'))
            : Path.Combine(root, "runtime", "brep_semantic_bridge");
        if (!Directory.Exists(outputDir)) return WriteError("output directory not found: " + outputDir);
        // Every later argument may hold comma-separated ids, matched case-insensitively. For
        // example the arguments "out", "A, B" and "c" yield {A, B, c}; an empty set means keep all
        // components.
        var requestedComponentIds = args.Skip(1)
            .Where(arg => !string.IsNullOrWhiteSpace(arg))
            .SelectMany(arg => arg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var graphPath = Path.Combine(outputDir, "structure_graph.json");
        if (!File.Exists(graphPath)) return WriteError("structure_graph.json not found: " + graphPath);
        var perComponentDir = Path.Combine(outputDir, "per_component_ai");
        if (!Directory.Exists(perComponentDir)) return WriteError("per_component_ai directory not found: " + perComponentDir);

        // Plans come from the structure graph, so a component that has no saved AI output still
        // gets a result entry, built from whatever text could be found.
        var plans = BuildComponentPromptPlans(graphPath, outputDir);
        if (requestedComponentIds.Count > 0)
        {
            plans = plans.Where(plan => requestedComponentIds.Contains(plan.ComponentId)).ToList();
        }

        var results = new List<ComponentAiResult>();
        foreach (var plan in plans)
        {
            var result = new ComponentAiResult
            {
                ComponentId = plan.ComponentId,
                InstanceName = plan.InstanceName,
                DisplayName = plan.DisplayName
            };
            // A finished _interpretation.md file takes priority over raw responses. Only the
            // raw-response fallback records a raw path, and only the markdown case sets
            // ResultPath.
            string interpretationPath = Path.Combine(perComponentDir, SanitizeFileName(plan.ComponentId) + "_interpretation.md");
            if (File.Exists(interpretationPath))
            {
                result.ResponseText = File.ReadAllText(interpretationPath);
                result.ResultPath = interpretationPath;
            }
            else
            {
                // The latest raw response is the last file name in case-insensitive ordinal order,
                // e.g. X_iter3_response.json is picked over X_iter2_response.json. Its text is
                // extracted through the same ExtractResponseText used on live API responses.
                string? latestRaw = Directory.GetFiles(perComponentDir, SanitizeFileName(plan.ComponentId) + "_iter*_response.json")
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .LastOrDefault();
                if (!string.IsNullOrWhiteSpace(latestRaw) && File.Exists(latestRaw))
                {
                    result.ResponseText = ExtractResponseText(File.ReadAllText(latestRaw));
                    result.RawResponsePaths.Add(latestRaw);
                }
            }

            // Text tagged with the component local subgraph schema is preferred; the whole-graph
            // schema is accepted as a fallback so older outputs still aggregate.
            var localSubgraphJson = ExtractJsonObjectWithSchema(result.ResponseText, "mechanical_component_local_subgraph_v1")
                ?? ExtractJsonObjectWithSchema(result.ResponseText, "mechanical_semantic_graph_v1");
            // Normalization runs before validation so the contract is checked against the
            // plan-adjusted JSON, and both feed SetLocalSubgraphResult, which takes the issues
            // together with the status message.
            localSubgraphJson = NormalizeComponentLocalSubgraphJson(localSubgraphJson, plan);
            var contractIssues = ValidateComponentLocalSubgraphContract(localSubgraphJson, plan);
            SetLocalSubgraphResult(result, localSubgraphJson, contractIssues, "aggregated from existing AI output");
            // The iteration record is labelled aggregate-existing so aggregated results can be
            // told apart from live iterations in later reports.
            result.Iterations.Add(new
            {
                Iteration = "aggregate-existing",
                ContractIssues = contractIssues
            });
            results.Add(result);
        }

        // The graph is built from the plan list and result list, which have the same order and
        // length because exactly one result is added per plan.
        var aggregateJson = BuildAggregatedMechanicalSemanticGraph(graphPath, plans, results, "");
        string semanticGraphPath = Path.Combine(outputDir, "mechanical_semantic_graph.json");
        // All artifacts are written as UTF-8 without a byte order mark, and the aggregate graph is
        // passed through NormalizeJson first.
        File.WriteAllText(semanticGraphPath, NormalizeJson(aggregateJson), new UTF8Encoding(false));
        // This call returns the function-introduction paths that the summary records, so it must
        // run before the summary object is built.
        var functionIntroductionArtifacts = WriteComponentFunctionIntroductionArtifacts(outputDir, plans, results);
        string collectionPath = Path.Combine(outputDir, "local_subgraph_collection.json");
        File.WriteAllText(collectionPath, BuildLocalSubgraphCollection(plans, results), new UTF8Encoding(false));
        string markdownPath = Path.Combine(outputDir, "ai_interpretation.md");
        File.WriteAllText(markdownPath, BuildPerComponentInterpretationMarkdown(results), new UTF8Encoding(false));
        string summaryPath = Path.Combine(outputDir, "aggregate_existing_summary.json");
        var summary = new
        {
            SchemaVersion = "aggregate_existing_local_subgraphs_summary_v1",
            OutputDir = outputDir,
            StructureGraphPath = graphPath,
            ComponentCount = plans.Count,
            RequestedComponentIds = requestedComponentIds,
            MechanicalSemanticGraphPath = semanticGraphPath,
            ComponentFunctionIntroductionDir = functionIntroductionArtifacts.JsonPath,
            ComponentFunctionIntroductionIndexPath = functionIntroductionArtifacts.MarkdownPath,
            ComponentLocalSubgraphCollectionPath = collectionPath,
            AiInterpretationMarkdownPath = markdownPath,
            Components = results.Select(result => new
            {
                result.ComponentId,
                result.DisplayName,
                result.Status,
                result.Message
            })
        };
        // The summary lists every written artifact path and each component's status and message,
        // so a run can be checked without opening each file.
        File.WriteAllText(summaryPath, JsonSerializer.Serialize(summary, JsonOptions.Default), new UTF8Encoding(false));
        Console.WriteLine($"Aggregated {results.Count} component outputs.");
        Console.WriteLine(semanticGraphPath);
        return 0;
    }

    /// <summary>
    /// Prints to standard error and returns 1, so callers can write return WriteError(...) as the
    /// failing exit code.
    /// </summary>
    private static int WriteError(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }

    /// <summary>
    /// Returns empty text for null or whitespace, otherwise trimmed text capped at 1200 characters;
    /// a 1500-character input becomes its first 1200 characters plus "...", 1203 in all.
    /// </summary>
    private static string Summarize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        text = text.Trim();
        return text.Length <= 1200 ? text : text.Substring(0, 1200) + "...";
    }

    /// <summary>
    /// Always returns an AiCallResult and never throws: skipped without an API key, error on a
    /// non-success HTTP status or any exception, ok otherwise. When a structure graph path exists,
    /// a non-null per-component result is returned as is.
    /// </summary>
    public static async Task<AiCallResult> TryInterpret(string root, string sectionBrepExtractorProject, string model, string prompt, string outputDir, int maxIterations, string structureGraphPath = "")
    {
        // Without a key no request is sent and a skipped result is returned; the prompt files
        // named in the message are expected to exist already.
        var apiKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? "";
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return new AiCallResult
            {
                Status = "skipped",
                Model = model,
                Message = "OPENAI_API_KEY is not set. Generated prompt.md, semantic_bridge_package.json, and mechanical_semantic_graph_contract.json instead.",
                MechanicalSemanticGraphStatus = "not_generated_no_api_key"
            };
        }

        // Endpoint, API mode, image limit and timeout all come from environment variables with
        // built-in defaults. The image limit is passed default 6 and limits 0 and 30 to ReadInt,
        // and the timeout default 600 with limits 30 and 1800.
        var baseUrl = NormalizeBaseUrl(Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://dashscope.aliyuncs.com/compatible-mode/v1");
        var apiMode = NormalizeApiMode(Environment.GetEnvironmentVariable("OPENAI_API_MODE") ?? "chat_completions");
        var maxImages = ReadInt(Environment.GetEnvironmentVariable("OPENAI_MAX_IMAGES"), 6, 0, 30);
        var timeoutSeconds = ReadInt(Environment.GetEnvironmentVariable("OPENAI_TIMEOUT_SECONDS"), 600, 30, 1800);
        // Images are collected only in chat_completions mode; the responses request builder here
        // takes text only.
        var imagePaths = apiMode == "chat_completions"
            ? CollectImagePaths(outputDir, maxImages)
            : new List<string>();
        // The proxy is FirstNonEmpty over HTTPS_PROXY, HTTP_PROXY and ALL_PROXY, in that order.
        var proxy = FirstNonEmpty(
            Environment.GetEnvironmentVariable("HTTPS_PROXY"),
            Environment.GetEnvironmentVariable("HTTP_PROXY"),
            Environment.GetEnvironmentVariable("ALL_PROXY"));

        var resultPath = Path.Combine(outputDir, "ai_interpretation.md");
        var rawPath = Path.Combine(outputDir, "ai_response.json");
        var evolutionPath = Path.Combine(outputDir, "ai_self_evolution.json");
        var semanticGraphPath = Path.Combine(outputDir, "mechanical_semantic_graph.json");
        // The directory is created before the try block so each later write, including the first
        // raw response, has a target.
        Directory.CreateDirectory(outputDir);

        try
        {
            // One handler and client serve both the per-component path and the loop below, sharing
            // the proxy, timeout and bearer header; both are disposed when the method returns.
            using var handler = new HttpClientHandler();
            if (!string.IsNullOrWhiteSpace(proxy))
            {
                handler.UseProxy = true;
                handler.Proxy = new System.Net.WebProxy(proxy);
            }
            using var http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

            if (!string.IsNullOrWhiteSpace(structureGraphPath) && File.Exists(structureGraphPath))
            {
                var perComponentResult = await TryInterpretPerComponentAsync(
                    root,
                    sectionBrepExtractorProject,
                    model,
                    structureGraphPath,
                    outputDir,
                    Math.Max(1, maxIterations),
                    http,
                    baseUrl,
                    apiMode,
                    maxImages);
                // A null result from the per-component path falls through to the single-prompt
                // loop with the same client.
                if (perComponentResult != null) return perComponentResult;
            }

            var iterations = new List<object>();
            var currentPrompt = prompt;
            var finalText = "";
            var finalRawPath = rawPath;
            AiSelfEvolutionRequest? lastRequest = null;
            // At least one iteration always runs, even when maxIterations is zero or negative.
            for (var iteration = 1; iteration <= Math.Max(1, maxIterations); iteration++)
            {
                // Images go only with the first request; later repair or follow-up prompts are
                // text only, and the first record logs the image count.
                object request = apiMode == "responses"
                    ? BuildResponsesRequest(model, currentPrompt)
                    : BuildChatCompletionsRequest(model, currentPrompt, iteration == 1 ? imagePaths : new List<string>());
                var endpoint = apiMode == "responses" ? baseUrl + "/responses" : baseUrl + "/chat/completions";

                // The content and response are disposed at the end of each pass, including passes
                // left through continue.
                using var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions.Default), Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(endpoint, content);
                var raw = await response.Content.ReadAsStringAsync();
                // The first response keeps the fixed name ai_response.json; later ones get an
                // iteration suffix, e.g. ai_response_iter2.json. The body is saved before the
                // status check so error responses are on disk too.
                var iterationRawPath = iteration == 1 ? rawPath : Path.Combine(outputDir, $"ai_response_iter{iteration}.json");
                File.WriteAllText(iterationRawPath, raw, new UTF8Encoding(false));
                finalRawPath = iterationRawPath;
                // A failing status ends the method at once; iterations done before it leave no
                // result or self-evolution file.
                if (!response.IsSuccessStatusCode)
                {
                    return new AiCallResult
                    {
                        Status = "error",
                        Model = model,
                        Message = $"OpenAI API returned {(int)response.StatusCode}: {response.ReasonPhrase}",
                        RawResponsePath = iterationRawPath
                    };
                }

                // Each pass replaces finalText, so the markdown written after the loop holds only
                // the last response.
                finalText = ExtractResponseText(raw);
                lastRequest = ExtractSelfEvolutionRequest(finalText);
                var semanticGraphJson = ExtractJsonObjectWithSchema(finalText, "mechanical_semantic_graph_v1");
                var contractIssues = ValidateRetrievalContract(semanticGraphJson);
                iterations.Add(new
                {
                    Iteration = iteration,
                    ApiMode = apiMode,
                    ImageCount = iteration == 1 ? imagePaths.Count : 0,
                    ContractIssues = contractIssues,
                    lastRequest?.NeedsMoreFacts,
                    lastRequest?.Confidence,
                    MissingFacts = lastRequest?.MissingFacts ?? new List<string>(),
                    SupportedNextActions = lastRequest?.SupportedNextActions ?? new List<string>(),
                    Reason = lastRequest?.Reason ?? ""
                });

                // Contract issues take priority over the missing-facts request: the repair prompt
                // is rebuilt from the original prompt, not from the previous repair prompt. With
                // maxIterations 3, pass 1 with issues repairs, pass 2 that is clean but asks for
                // more facts sends the follow-up, and pass 3 ends the loop.
                if (contractIssues.Count > 0 && iteration < maxIterations)
                {
                    currentPrompt = BuildRetrievalContractRepairPrompt(prompt, finalText, contractIssues);
                    continue;
                }

                // The loop stops when the model does not ask for more facts or the budget is
                // spent.
                if (lastRequest?.NeedsMoreFacts != true || iteration >= maxIterations)
                {
                    break;
                }

                // The follow-up prompt is the original prompt plus a fixed note, so earlier
                // answers are not carried into the next request.
                currentPrompt = prompt + "\n\n上一轮 AI 表示信息不足。工具已经在本地结构包中提供 SelfEvolutionAudit、SectionViews 和 LocalFeatureCandidates。请基于这些增强事实重新解释；如果仍不确定，只能请求 supported_next_actions 中列出的事实类型。\n";
            }

            // The semantic graph file is written only when a graph was parsed, so a stale
            // mechanical_semantic_graph.json from an earlier run can remain and still be reported
            // by the File.Exists checks below.
            File.WriteAllText(resultPath, finalText, new UTF8Encoding(false));
            var mechanicalSemanticGraphJson = ExtractJsonObjectWithSchema(finalText, "mechanical_semantic_graph_v1");
            string mechanicalSemanticGraphStatus;
            if (!string.IsNullOrWhiteSpace(mechanicalSemanticGraphJson))
            {
                File.WriteAllText(semanticGraphPath, NormalizeJson(mechanicalSemanticGraphJson), new UTF8Encoding(false));
                mechanicalSemanticGraphStatus = "parsed";
            }
            else
            {
                mechanicalSemanticGraphStatus = "missing_or_unparseable";
            }
            // The self-evolution log holds every iteration record together with the final
            // request's NeedsMoreFacts and Confidence.
            File.WriteAllText(evolutionPath, JsonSerializer.Serialize(new
            {
                Model = model,
                MaxIterations = maxIterations,
                Iterations = iterations,
                lastRequest?.NeedsMoreFacts,
                lastRequest?.Confidence,
                MechanicalSemanticGraphStatus = mechanicalSemanticGraphStatus,
                MechanicalSemanticGraphPath = File.Exists(semanticGraphPath) ? semanticGraphPath : ""
            }, JsonOptions.Default), new UTF8Encoding(false));

            // The message separates three outcomes: graph parsed, parsed while the model still
            // asks for more facts, and graph missing.
            return new AiCallResult
            {
                Status = "ok",
                Model = model,
                Message = mechanicalSemanticGraphStatus == "parsed"
                    ? lastRequest?.NeedsMoreFacts == true
                        ? "AI interpretation and local subgraph collection generated, but the final self-evolution request still asks for more facts."
                        : "AI interpretation and local subgraph collection generated."
                    : "AI interpretation generated, but local subgraph collection was not found or could not be parsed.",
                ResultPath = resultPath,
                RawResponsePath = finalRawPath,
                SelfEvolutionPath = evolutionPath,
                MechanicalSemanticGraphPath = File.Exists(semanticGraphPath) ? semanticGraphPath : "",
                MechanicalSemanticGraphStatus = mechanicalSemanticGraphStatus
            };
        }
        catch (Exception ex)
        {
            // Any exception, HTTP timeouts included, becomes an error result that lists whichever
            // output files exist at that point.
            return new AiCallResult
            {
                Status = "error",
                Model = model,
                Message = ex.Message,
                ResultPath = File.Exists(resultPath) ? resultPath : "",
                RawResponsePath = File.Exists(rawPath) ? rawPath : "",
                SelfEvolutionPath = File.Exists(evolutionPath) ? evolutionPath : "",
                MechanicalSemanticGraphPath = File.Exists(semanticGraphPath) ? semanticGraphPath : "",
                MechanicalSemanticGraphStatus = File.Exists(semanticGraphPath) ? "parsed_before_error" : "not_generated"
            };
        }
    }

    /// <summary>
    /// Returns 1 for any requested count.
    /// </summary>
    private static int ClampComponentLocalSubgraphIterations(int requestedIterations) => 1;

    /// <summary>
    /// Iterations are 1-based, so a budget of 1 allows exactly one pass.
    /// </summary>
    private static bool ShouldRunComponentLocalSubgraphIteration(int iteration, int maxIterations)
        => iteration <= maxIterations;

    /// <summary>
    /// Returns the plan unchanged but tagged as its single batch when it has at most batchSize
    /// features. Otherwise it returns new plans, each holding one contiguous slice of features.
    /// batchSize must be positive once the feature count exceeds it, because the grouping divides
    /// by it.
    /// </summary>
    private static List<ComponentPromptPlan> BuildFeatureBatchPromptPlans(ComponentPromptPlan plan, int batchSize)
    {
        // This case changes the passed plan in place rather than copying it, and its EvidencePath,
        // faces and images stay as they were.
        if (plan.Features.Count == 0 || plan.Features.Count <= batchSize)
        {
            plan.BatchId = plan.ComponentId + "_batch_01";
            plan.BatchIndex = 1;
            plan.BatchCount = 1;
            plan.BatchFeatureIds = plan.Features
                .Select(feature => ReadString(feature, "Id"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
            return new List<ComponentPromptPlan> { plan };
        }

        var batches = new List<ComponentPromptPlan>();
        // Features are grouped by index / batchSize, so 7 features with batchSize 3 give slices of
        // 3, 3 and 1, that is batches _batch_01 to _batch_03 with BatchCount 3. Each feature is
        // cloned so batches share no JSON nodes.
        var groupedFeatures = plan.Features
            .Select((feature, index) => new { feature, index })
            .GroupBy(item => item.index / batchSize)
            .Select(group => group.Select(item => item.feature.Clone()).ToList())
            .ToList();

        for (var batchIndex = 0; batchIndex < groupedFeatures.Count; batchIndex++)
        {
            var batchFeatures = groupedFeatures[batchIndex];
            var featureIds = batchFeatures
                .Select(feature => ReadString(feature, "Id"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var faceRefs = batchFeatures
                .SelectMany(feature => ReadStringArrayValue(feature, "FaceRefs"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only images of kind functional_group_all_face_highlight are kept. One is dropped
            // only if it has highlight faces, none of them are among the batch's face refs, and
            // its highlight feature id is set but outside the batch. Images with overlapping
            // faces, no highlight faces or no feature id stay.
            var availableImages = plan.AvailableImages
                .Where(image =>
                {
                    var highlightFeatureId = ReadString(image, "highlight_feature_id");
                    var imageKind = ReadString(image, "image_kind");
                    var highlightFaceRefs = ReadStringArrayValue(image, "highlight_face_refs")
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    if (!imageKind.Equals("functional_group_all_face_highlight", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    if (highlightFaceRefs.Count > 0 &&
                        !highlightFaceRefs.Overlaps(faceRefs) &&
                        !string.IsNullOrWhiteSpace(highlightFeatureId))
                    {
                        return featureIds.Contains(highlightFeatureId);
                    }
                    return true;
                })
                .Select(image => image.Clone())
                .ToList();

            // Faces are cut down to those the batch's features reference, while contacts, mates,
            // context image plans and neighbor data are copied whole. The evidence path gets a
            // two-digit batch suffix, e.g. prompt_input_batch_02.json.
            batches.Add(new ComponentPromptPlan
            {
                ComponentId = plan.ComponentId,
                InstanceName = plan.InstanceName,
                DisplayName = plan.DisplayName,
                DocumentKind = plan.DocumentKind,
                EvidenceDirectory = plan.EvidenceDirectory,
                EvidencePath = Path.Combine(plan.EvidenceDirectory, $"prompt_input_batch_{batchIndex + 1:00}.json"),
                Component = plan.Component.Clone(),
                Package = plan.Package.Clone(),
                PartImagePlan = plan.PartImagePlan.Clone(),
                Features = batchFeatures,
                Faces = plan.Faces
                    .Where(face => faceRefs.Contains(FaceEvidenceRef(face)))
                    .Select(face => face.Clone())
                    .ToList(),
                Contacts = plan.Contacts.Select(contact => contact.Clone()).ToList(),
                Mates = plan.Mates.Select(mate => mate.Clone()).ToList(),
                ContextImagePlans = plan.ContextImagePlans.Select(context => context.Clone()).ToList(),
                AvailableImages = availableImages,
                AdjacentComponentIds = plan.AdjacentComponentIds.ToList(),
                NeighborSummaries = plan.NeighborSummaries.Select(neighbor => neighbor.Clone()).ToList(),
                NeighborPackages = plan.NeighborPackages.Select(neighbor => neighbor.Clone()).ToList(),
                NeighborComponents = plan.NeighborComponents.Select(neighbor => neighbor.Clone()).ToList(),
                NeighborPartImagePlans = plan.NeighborPartImagePlans.Select(neighbor => neighbor.Clone()).ToList(),
                FunctionalBlockId = plan.FunctionalBlockId,
                PartRole = plan.PartRole,
                PartFunctionProfile = plan.PartFunctionProfile,
                FunctionalBlockContext = plan.FunctionalBlockContext,
                AssemblyFunctionProfile = CloneJsonObject(plan.AssemblyFunctionProfile),
                FunctionalGroupContext = CloneJsonNode(plan.FunctionalGroupContext) as System.Text.Json.Nodes.JsonObject
                    ?? EmptyFunctionalGroupContext(plan.ComponentId),
                ProductDescription = plan.ProductDescription,
                UserPartFunctionProfile = plan.UserPartFunctionProfile,
                PurchasedComponentHints = plan.PurchasedComponentHints.ToList(),
                StaticScoutRules = plan.StaticScoutRules,
                CoarseScoutScan = plan.CoarseScoutScan,
                CoarseScoutScanPath = plan.CoarseScoutScanPath,
                CoarseScoutCardQueryText = plan.CoarseScoutCardQueryText,
                MatchedInspectionCards = plan.MatchedInspectionCards.ToList(),
                BatchId = $"{plan.ComponentId}_batch_{batchIndex + 1:00}",
                BatchIndex = batchIndex + 1,
                BatchCount = groupedFeatures.Count,
                BatchFeatureIds = featureIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList()
            });
            // Coverage seeds are computed from the finished batch plan, so they reflect the
            // batch's trimmed features, faces and images.
            batches[batches.Count - 1].CoverageSeeds = BuildCoverageSeeds(batches[batches.Count - 1]);
        }

        // Batches come back in feature order, and BatchIndex runs from 1 to BatchCount.
        return batches;
    }
}
