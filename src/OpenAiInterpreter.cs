/*
 * Produces a short assembly-role description for each planned component before local diagnostic
 * subgraphs are built, by sending a size-limited evidence prompt to an OpenAI-style endpoint. The
 * entry method first records the output paths on the diagnostic context and writes the prompt. It
 * then posts the request, saves the raw reply, pulls out the schema-tagged JSON, normalizes it,
 * and renders it to Markdown. Finally it copies each component's entry onto its plan as
 * AssemblyFunctionProfile. If any step after the prompt write throws, a locally built
 * low-confidence document takes the reply's place. The JSON file, the Markdown file and the plan
 * profiles are then still produced in the same shape.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// Runs the whole introduction stage and mutates both diagnosticContext (its two path
    /// properties) and every matched plan (AssemblyFunctionProfile); callers should run it before
    /// anything that reads those profiles.
    /// </summary>
    private static async Task GenerateComponentFunctionIntroductionsBeforeLocalSubgraphsAsync(
        string model,
        string outputDir,
        IReadOnlyList<ComponentPromptPlan> plans,
        DiagnosticContextArtifacts diagnosticContext,
        HttpClient http,
        string baseUrl,
        string apiMode,
        int maxImages)
    {
        // The diagnostic_context folder is created even when there are no plans, so it can exist
        // without any files in it.
        var contextDir = Path.Combine(outputDir, "diagnostic_context");
        Directory.CreateDirectory(contextDir);
        var jsonPath = Path.Combine(contextDir, "component_function_introductions.json");
        var markdownPath = Path.Combine(contextDir, "component_function_introductions.md");
        var promptPath = Path.Combine(contextDir, "component_function_introductions_prompt.md");
        var rawPath = Path.Combine(contextDir, "component_function_introductions_response.json");
        // The paths are published before the empty check, so with zero plans the context points at
        // JSON and Markdown files that are never written.
        diagnosticContext.ComponentFunctionIntroductionsPath = jsonPath;
        diagnosticContext.ComponentFunctionIntroductionsMarkdownPath = markdownPath;
        if (plans.Count == 0)
        {
            return;
        }
        // When every plan is a part document, no request is sent. The disabled fallback is written
        // instead, so later stages still find the usual files and profiles.
        if (plans.All(plan => plan.IsPartDocument))
        {
            var disabled = BuildFallbackComponentFunctionIntroductions(plans, "disabled_for_part_input", "Part input has no assembly-level component function stage.");
            WriteJsonFile(jsonPath, disabled);
            File.WriteAllText(markdownPath, BuildComponentFunctionIntroductionMarkdown(disabled), new UTF8Encoding(false));
            AssignComponentFunctionProfiles(plans, disabled);
            return;
        }

        // Building and saving the prompt happen outside the try block, so an exception here
        // reaches the caller instead of producing a fallback.
        var prompt = BuildComponentFunctionIntroductionPrompt(plans, diagnosticContext);
        File.WriteAllText(promptPath, prompt, new UTF8Encoding(false));
        try
        {
            // Only the chat_completions request carries images. The responses request sends the
            // prompt text alone, so the list stays empty there. At most maxImages images are
            // attached.
            var componentFunctionHighlightImagePaths = apiMode == "chat_completions"
                ? CollectComponentFunctionHighlightImagePaths(plans, maxImages)
                : new List<string>();
            // Any apiMode other than exactly "responses" produces a chat-completions request. An
            // unrecognized mode therefore sends a chat request with an empty image list, because
            // the image check above matches only "chat_completions".
            var request = apiMode == "responses"
                ? BuildResponsesRequest(model, prompt)
                : BuildChatCompletionsRequest(model, prompt, componentFunctionHighlightImagePaths);
            var endpoint = apiMode == "responses" ? baseUrl + "/responses" : baseUrl + "/chat/completions";
            using var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions.Default), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(endpoint, content);
            var raw = await response.Content.ReadAsStringAsync();
            // The raw body is saved before the status check, so an error reply is kept on disk for
            // inspection even though the stage then falls back.
            File.WriteAllText(rawPath, raw, new UTF8Encoding(false));
            // A non-success status becomes an exception so the catch block below handles it the
            // same way as parse failures.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"OpenAI API returned {(int)response.StatusCode}: {response.ReasonPhrase}");
            }
            var text = ExtractResponseText(raw);
            // The schema name selects which JSON object in the model's text is accepted; a blank
            // result is treated as a failure rather than an empty document.
            var json = ExtractJsonObjectWithSchema(text, "component_function_introductions_v1");
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException("component_function_introductions_v1 JSON was not found in AI response.");
            }
            // The normalized text is written first and then parsed back from disk, so the Markdown
            // and the profiles are built from exactly what the JSON file holds.
            File.WriteAllText(jsonPath, NormalizeComponentFunctionIntroductionsJson(json), new UTF8Encoding(false));
            using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
            // The clone makes the root independent of the JsonDocument's buffers, which are
            // released when doc is disposed at the end of the try block.
            var root = doc.RootElement.Clone();
            File.WriteAllText(markdownPath, BuildComponentFunctionIntroductionMarkdown(root), new UTF8Encoding(false));
            AssignComponentFunctionProfiles(plans, root);
        }
        catch (Exception ex)
        {
            // Every exception type lands here, including network, file and JSON errors. Its
            // message is recorded in the fallback's message field with generation mode
            // diagnostic_context_fallback.
            var fallback = BuildFallbackComponentFunctionIntroductions(plans, "diagnostic_context_fallback", ex.Message);
            WriteJsonFile(jsonPath, fallback);
            File.WriteAllText(markdownPath, BuildComponentFunctionIntroductionMarkdown(fallback), new UTF8Encoding(false));
            AssignComponentFunctionProfiles(plans, fallback);
        }
    }

    /// <summary>
    /// The payload is cut down to keep the prompt bounded: 12 features, contacts and mates, 8 face
    /// refs per feature, 6 highlight images and 600 characters of geometry per feature.
    /// </summary>
    private static string BuildComponentFunctionIntroductionPrompt(IReadOnlyList<ComponentPromptPlan> plans, DiagnosticContextArtifacts diagnosticContext)
    {
        // The anonymous object's member names become the JSON input keys the prompt refers to.
        // product_description takes the first non-blank description across plans, and purchased
        // hints are merged without duplicates, ignoring case.
        var payload = new
        {
            schema = "component_function_introduction_input_v1",
            purpose = "Before generating local diagnostic subgraphs, infer each listed component's role in the whole assembly.",
            product_description = plans.Select(plan => plan.ProductDescription).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? "",
            purchased_component_hints = plans.SelectMany(plan => plan.PurchasedComponentHints).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            global_context_paths = new { diagnosticContext.AssemblyStructureSummaryPath, diagnosticContext.FunctionalBlocksPath, diagnosticContext.PartFunctionProfilesPath },
            components = plans.Select(plan => new
            {
                component_id = plan.ComponentId,
                instance_name = plan.InstanceName,
                display_name = plan.DisplayName,
                scope = ReadString(plan.Package, "ReviewScope"),
                category = ReadString(plan.Component, "Category"),
                file = FirstNonEmpty(ReadString(plan.Component, "FileName"), Path.GetFileName(ReadString(plan.Package, "Path"))),
                feature_count = plan.Features.Count,
                face_count = plan.Faces.Count,
                contact_count = plan.Contacts.Count,
                mate_count = plan.Mates.Count,
                adjacent_component_ids = plan.AdjacentComponentIds,
                neighbor_summaries = plan.NeighborSummaries,
                part_function_profile = plan.PartFunctionProfile,
                related_features = plan.Features.Take(12).Select(feature => new
                {
                    id = ReadString(feature, "Id"),
                    type = ReadString(feature, "Type"),
                    geometry = feature.TryGetProperty("Geometry", out var geometry) ? CompactJson(geometry, 600) : "",
                    face_refs = ReadStringArrayValue(feature, "FaceRefs").Take(8).ToList()
                }).ToList(),
                related_contacts = plan.Contacts.Take(12).Select(contact => new
                {
                    id = ReadString(contact, "Id"),
                    component_a = ReadString(contact, "ComponentA"),
                    component_b = ReadString(contact, "ComponentB"),
                    face_a = ReadInt(contact, "FaceA"),
                    face_b = ReadInt(contact, "FaceB")
                }).ToList(),
                related_mates = plan.Mates.Take(12).Select(mate => new
                {
                    id = ReadString(mate, "Id"),
                    type = FirstNonEmpty(ReadString(mate, "Type"), ReadString(mate, "MateType")),
                    component_a = ReadString(mate, "ComponentA"),
                    component_b = ReadString(mate, "ComponentB")
                }).ToList(),
                component_function_highlight_images = ComponentFunctionHighlightImages(plan).Select(image => new
                {
                    evidence_name = ReadString(image, "name"),
                    image_kind = ReadString(image, "image_kind"),
                    view_name = ReadString(image, "view_name"),
                    output_path = ReadString(image, "output_path")
                }).Take(6).ToList(),
                image_policy = "Part/feature all-face highlight images are not used for function portrait generation; they are reserved for later part-style fault checking."
            }).ToList()
        };
        // Only highlight image metadata (name, kind, view, path) goes into this text; the image
        // files themselves are attached only by the chat-completions request.
        var payloadJson = JsonSerializer.Serialize(payload, JsonOptions.Default);
        // The return schema shown here defines the field names that
        // NormalizeComponentFunctionIntroductionsJson fills in and that
        // BuildFallbackComponentFunctionIntroductions also produces, so all three should be
        // changed together.
        return "You are a mechanical assembly function analyst.\n" +
               "Before any local fault-retrieval subgraphs are generated, infer the role of each target component in the whole device.\n\n" +
               "Rules:\n" +
               "- Answer in Chinese.\n" +
               "- Preserve exact SolidWorks component names.\n" +
               "- Do not judge design errors.\n" +
               "- Ground each role in direct contacts, mates, B-rep feature summaries, adjacent components, product_description, and component_function_highlight_images.\n" +
               "- component_function_highlight_images are whole-component highlight images in the assembly and are required visual evidence for understanding the component's role and position.\n" +
               "- Do not use all-face or per-face highlight images for this function portrait stage. Those images are reserved for later part-level checking.\n" +
               "- Purchased/standard components may be mentioned as context, but do not create part-design diagnostics for them.\n" +
               "- Return exactly one fenced JSON object. No prose outside the JSON block.\n\n" +
               "Return schema:\n" +
               "```json\n" +
               "{\n" +
               "  \"schema\": \"component_function_introductions_v1\",\n" +
               "  \"generation_mode\": \"pre_local_subgraph_ai_from_assembly_context\",\n" +
               "  \"components\": [\n" +
               "    {\n" +
               "      \"component_id\": \"component_1\",\n" +
               "      \"instance_name\": \"exact SolidWorks instance name\",\n" +
               "      \"display_name\": \"exact display name\",\n" +
               "      \"function_introduction\": \"1-3 Chinese sentences explaining what this component does in the assembly\",\n" +
               "      \"assembly_function\": \"定位/支撑/连接/传动/密封/导向/限位等装配功能\",\n" +
               "      \"related_components\": [\"directly related component names\"],\n" +
               "      \"interface_relations\": [\"contacts, mates, coaxial/flush/support relations supporting the role\"],\n" +
               "      \"responsibilities\": [\"only evidence-supported responsibilities\"],\n" +
               "      \"evidence_refs\": [\"real component ids, contact ids, mate ids, feature ids, or whole-component highlight image names\"],\n" +
               "      \"confidence\": \"low|medium|high\"\n" +
               "    }\n" +
               "  ]\n" +
               "}\n" +
               "```\n\n" +
               "Input evidence:\n" +
               "```json\n" + payloadJson + "\n```";
    }

    /// <summary>
    /// Accepts the extracted reply text and forces the stage's fixed metadata onto it. Input that
    /// is not a JSON object, or does not parse, is passed to NormalizeJson unchanged.
    /// </summary>
    private static string NormalizeComponentFunctionIntroductionsJson(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                return NormalizeJson(json);
            }
            // schema and image_policy are always overwritten, while generation_mode keeps a value
            // the model supplied and gets the default only when it is empty.
            root["schema"] = "component_function_introductions_v1";
            root["generation_mode"] = FirstNonEmpty(NodeString(root, "generation_mode"), "pre_local_subgraph_ai_from_assembly_context");
            root["image_policy"] = "Uses whole-component assembly highlight images for component function portraits. " +
                                   "Does not use all-face/per-face highlights.";
            if (root["components"] is JsonArray components)
            {
                // Non-object entries in components are skipped and left in place, so the array can
                // still hold them after normalization.
                foreach (var node in components.OfType<JsonObject>())
                {
                    node["function_portrait_image_policy"] = "whole_component_highlight_only";
                    // The ??= operator fills only missing or null fields. A model that returns,
                    // for example, a string for related_components keeps that string rather than
                    // getting an array.
                    node["related_components"] ??= new JsonArray();
                    node["interface_relations"] ??= new JsonArray();
                    node["responsibilities"] ??= new JsonArray();
                    node["evidence_refs"] ??= new JsonArray();
                }
            }
            return root.ToJsonString(JsonOptions.Default);
        }
        catch
        {
            return NormalizeJson(json);
        }
    }

    /// <summary>
    /// Clone gives each returned element its own copy, detached from the document that
    /// AvailableImages came from.
    /// </summary>
    private static List<JsonElement> ComponentFunctionHighlightImages(ComponentPromptPlan plan)
    {
        return plan.AvailableImages
            .Where(IsWholeComponentFunctionHighlightImage)
            .Select(image => image.Clone())
            .ToList();
    }

    /// <summary>
    /// An image counts as a whole-component highlight when its kind matches, ignoring case, or when
    /// its path lies in a component_highlights folder.
    /// </summary>
    private static bool IsWholeComponentFunctionHighlightImage(JsonElement image)
    {
        var kind = ReadString(image, "image_kind");
        // Backslashes are turned into slashes so Windows paths match too; for example
        // "out\component_highlights\a.png" becomes "out/component_highlights/a.png", which
        // contains the folder segment.
        var path = ReadString(image, "output_path").Replace('\\', '/');
        return kind.Equals("assembly_component_highlight_view", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/component_highlights/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The budget is shared across all plans in order, so earlier plans can use it up. With
    /// maxImages 4 and two plans of three existing images each, the first plan contributes three
    /// and the second one. Paths that are blank or missing on disk are dropped before duplicates
    /// are removed and the limit applied.
    /// </summary>
    private static List<string> CollectComponentFunctionHighlightImagePaths(IReadOnlyList<ComponentPromptPlan> plans, int maxImages)
    {
        return maxImages <= 0
            ? new List<string>()
            : plans.SelectMany(ComponentFunctionHighlightImages)
                .Select(image => ReadString(image, "output_path"))
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(maxImages)
                .ToList();
    }

    /// <summary>
    /// Builds a complete document without any model call, shaped like the normalized reply, so the
    /// Markdown and profile code can treat the two alike.
    /// </summary>
    private static JsonObject BuildFallbackComponentFunctionIntroductions(IReadOnlyList<ComponentPromptPlan> plans, string generationMode, string message)
    {
        var components = new JsonArray();
        foreach (var plan in plans)
        {
            // Each entry is filled from local evidence. Related components come from neighbor
            // display names, and interface relations and evidence refs come from the first eight
            // contact and feature ids. Confidence is not_applicable for part documents and low for
            // anything else.
            components.Add(new JsonObject
            {
                ["component_id"] = plan.ComponentId,
                ["instance_name"] = plan.InstanceName,
                ["display_name"] = plan.DisplayName,
                ["function_introduction"] = plan.IsPartDocument ? "单零件输入没有装配体功能定位阶段。" : $"该零件为装配体中的 `{plan.DisplayName}`，需要结合 B-rep、图片、接触和配合关系进一步确认功能。",
                ["assembly_function"] = plan.PartRole,
                ["related_components"] = new JsonArray(plan.NeighborSummaries.Select(summary => (JsonNode?)JsonValue.Create(ReadString(summary, "displayName"))).Where(value => value != null).ToArray()),
                ["interface_relations"] = new JsonArray(plan.Contacts.Take(8).Select(contact => (JsonNode?)JsonValue.Create(ReadString(contact, "Id"))).Where(value => value != null).ToArray()),
                ["responsibilities"] = new JsonArray(JsonValue.Create("requires_local_evidence_confirmation")),
                ["evidence_refs"] = new JsonArray(plan.Features.Take(8).Select(feature => (JsonNode?)JsonValue.Create(ReadString(feature, "Id"))).Where(value => value != null).ToArray()),
                ["confidence"] = plan.IsPartDocument ? "not_applicable" : "low"
            });
        }
        // The caller supplies the generation mode and message, which is how the disabled case and
        // the error case are told apart.
        return new JsonObject
        {
            ["schema"] = "component_function_introductions_v1",
            ["generation_mode"] = generationMode,
            ["message"] = message,
            ["components"] = components
        };
    }

    /// <summary>
    /// rootValue may be a JsonObject or a JsonElement; serializing it to a node gives both the same
    /// JsonObject view.
    /// </summary>
    private static void AssignComponentFunctionProfiles(IReadOnlyList<ComponentPromptPlan> plans, object rootValue)
    {
        var root = JsonSerializer.SerializeToNode(rootValue, JsonOptions.Default) as JsonObject;
        // If the root is not an object or has no components array, no plan is changed.
        if (root?["components"] is not JsonArray components)
        {
            return;
        }
        // Ids are matched ignoring case, and when two entries share an id the later one wins.
        var byId = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in components)
        {
            if (node is not JsonObject obj)
            {
                continue;
            }
            var id = NodeString(obj, "component_id");
            if (!string.IsNullOrWhiteSpace(id))
            {
                byId[id] = obj;
            }
        }
        // A plan whose id has no entry keeps its existing AssemblyFunctionProfile rather than
        // having it cleared.
        foreach (var plan in plans)
        {
            if (byId.TryGetValue(plan.ComponentId, out var profile))
            {
                // Each plan receives its own copy, so later edits to one profile do not affect the
                // others or the source document.
                plan.AssemblyFunctionProfile = CloneJsonObject(profile);
            }
        }
    }

    /// <summary>
    /// Renders only the generation mode, an optional message and four fields per component. A null
    /// or non-object root still yields the heading and an empty "Generation mode:" line.
    /// </summary>
    private static string BuildComponentFunctionIntroductionMarkdown(object rootValue)
    {
        var root = JsonSerializer.SerializeToNode(rootValue, JsonOptions.Default) as JsonObject;
        var sb = new StringBuilder();
        sb.AppendLine("# Component Function Introductions");
        sb.AppendLine();
        sb.AppendLine($"Generation mode: {(root == null ? "" : NodeString(root, "generation_mode"))}");
        // The Message line appears only for non-blank messages, which in practice means the
        // fallback documents.
        if (root != null && !string.IsNullOrWhiteSpace(NodeString(root, "message")))
        {
            sb.AppendLine($"Message: {NodeString(root, "message")}");
        }
        sb.AppendLine();
        if (root?["components"] is JsonArray components)
        {
            // Entries that are not JSON objects are skipped, matching the tolerance shown in the
            // normalization step.
            foreach (var node in components.OfType<JsonObject>())
            {
                sb.AppendLine($"## {NodeString(node, "component_id")} {NodeString(node, "display_name")}");
                sb.AppendLine();
                sb.AppendLine($"- Function: {NodeString(node, "function_introduction")}");
                sb.AppendLine($"- Assembly function: {NodeString(node, "assembly_function")}");
                sb.AppendLine($"- Confidence: {NodeString(node, "confidence")}");
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }
}
