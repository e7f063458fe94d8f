/*
 * Turns functional-group data into diagnostic artifacts for an assembly-level checking stage.
 * Description JSON is either normalized by NormalizeFunctionalGroupDescriptionsJson or built as a
 * low-confidence fallback; both carry the same schema, stage and scope fields.
 * AssignFunctionalGroupDescriptions and AssignFunctionalGroupInspectionCards then attach
 * descriptions and keyword-matched chapter 19 rule cards to the groups inside each plan's
 * FunctionalGroupContext. GenerateFunctionalGroupLocalSubgraphsAsync builds a prompt from the
 * descriptions file, per-group interface subsets and those attached cards, and posts it to a
 * responses or chat completions endpoint. It writes the local-subgraph file on the disabled path,
 * the success path and the failure path. Because the card query is the serialized group, the cards
 * matched depend on what was attached to the group beforehand.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter {
    /// <summary>
    /// Parses the text and, when it is a JSON object, overwrites the root schema, stage, scope and
    /// evidence_boundary whatever the input held, then stamps each object in groups. Text that is
    /// not an object, or that fails to parse, is handed to NormalizeJson instead.
    /// </summary>
    private static string NormalizeFunctionalGroupDescriptionsJson(string json) {
        try {
            var root = JsonNode.Parse(json) as JsonObject;
            if (root == null) return NormalizeJson(json);
            root["schema"] = "functional_group_descriptions_v1";
            root["diagnostic_stage"] = DiagnosticFlowTerms.StageFunctionalGroupCheck;
            root["knowledge_scope"] = DiagnosticFlowTerms.KnowledgeScopeAssembly;
            root["evidence_boundary"] = "component_function_profiles + interface_subset only; excludes all_face_highlights and full per-face image inventories";
            var groups = root["groups"] as JsonArray;
            if (groups != null) {
                foreach (var group in groups.OfType<JsonObject>()) {
                    group["diagnostic_stage"] = DiagnosticFlowTerms.StageFunctionalGroupCheck;
                    group["knowledge_scope"] = DiagnosticFlowTerms.KnowledgeScopeAssembly;
                    // A key that is absent and a key holding JSON null both read as null here, so
                    // both are replaced with an empty array; existing values of any other type are
                    // kept.
                    if (group["member_component_functions"] == null) group["member_component_functions"] = new JsonArray();
                    if (group["critical_interfaces"] == null) group["critical_interfaces"] = new JsonArray();
                    if (group["interface_realization_steps"] == null) group["interface_realization_steps"] = new JsonArray();
                    if (group["group_level_judgement_focus"] == null) group["group_level_judgement_focus"] = new JsonArray();
                    if (group["part_level_followup_scope"] == null) group["part_level_followup_scope"] = new JsonArray();
                    if (group["evidence_refs"] == null) group["evidence_refs"] = new JsonArray();
                    // This is read back after the padding above, so it is non-null unless the
                    // incoming value was a non-array such as a string, in which case the interface
                    // defaults are skipped.
                    var interfaces = group["critical_interfaces"] as JsonArray;
                    if (interfaces != null) {
                        foreach (var item in interfaces.OfType<JsonObject>()) {
                            if (item["interface_scope"] == null) item["interface_scope"] = "functional_group_relation_scoped";
                            // Each default is set only when the key is absent or null:
                            // evidence_class takes relation_type through FirstNonEmpty with
                            // interface_relation as the other candidate, and function_realization
                            // uses interface_function, then mechanical_role.
                            if (item["evidence_class"] == null) item["evidence_class"] = FirstNonEmpty(NodeString(item, "relation_type"), "interface_relation");
                            if (item["function_realization"] == null) item["function_realization"] = FirstNonEmpty(NodeString(item, "interface_function"), NodeString(item, "mechanical_role"));
                            if (item["judgement_relevance"] == null) item["judgement_relevance"] = "This interface is relation-scoped evidence for functional-group design judgement.";
                        }
                    }
                }
            }
            return root.ToJsonString(JsonOptions.Default);
        } catch {
            // Any parse or mutation exception lands here, so a malformed reply still goes through
            // NormalizeJson instead of failing the caller.
            return NormalizeJson(json);
        }
    }

    /// <summary>
    /// Builds one placeholder per input group with fixed generic text and confidence low, using the
    /// same schema and stage fields that the normalizer stamps so either form can be read the same
    /// way.
    /// </summary>
    private static JsonObject BuildFallbackFunctionalGroupDescriptions(IReadOnlyList<JsonObject> groups, string generationMode, string message) {
        var array = new JsonArray();
        foreach (var group in groups) {
            var groupId = NodeString(group, "group_id");
            // member_components is cloned separately for member_component_functions and for
            // part_level_followup_scope, since a JsonNode can have only one parent; when a clone
            // yields null, an empty array is used.
            array.Add(new JsonObject {
                ["group_id"] = groupId,
                ["diagnostic_stage"] = DiagnosticFlowTerms.StageFunctionalGroupCheck,
                ["knowledge_scope"] = DiagnosticFlowTerms.KnowledgeScopeAssembly,
                ["function_summary"] = "该功能组由直接配合或 B-rep 几何接触关系连接，需要结合接口子集确认整体功能。",
                ["member_component_functions"] = CloneJsonNode(group["member_components"]) ?? new JsonArray(),
                ["working_principle"] = "通过功能组内的接触面、配合面、同轴或贴合候选关系实现定位、支撑、导向、传力或连接。",
                ["critical_interfaces"] = CloneJsonNode(group["interfaces"]) ?? new JsonArray(),
                ["interface_realization_steps"] = new JsonArray("根据 interface_subset 中的关系类别、面-面配对和零件功能画像判断功能实现路径。"),
                ["group_level_judgement_focus"] = new JsonArray("locating/support/fit/interface reasonableness"),
                ["part_level_followup_scope"] = CloneJsonNode(group["member_components"]) ?? new JsonArray(),
                ["evidence_refs"] = new JsonArray(groupId),
                ["confidence"] = "low"
            });
        }
        // generationMode and message are recorded as given at the root.
        return new JsonObject {
            ["schema"] = "functional_group_descriptions_v1",
            ["generation_mode"] = generationMode,
            ["diagnostic_stage"] = DiagnosticFlowTerms.StageFunctionalGroupCheck,
            ["knowledge_scope"] = DiagnosticFlowTerms.KnowledgeScopeAssembly,
            ["message"] = message,
            ["groups"] = array
        };
    }

    /// <summary>
    /// Round-trips rootValue through the serializer so a typed object and a JsonObject can be
    /// handled alike. Group ids match case-insensitively. Descriptions with a blank id are dropped.
    /// When ids repeat, ignoring case, the last description wins.
    /// </summary>
    private static void AssignFunctionalGroupDescriptions(IReadOnlyList<ComponentPromptPlan> plans, object rootValue) {
        var root = JsonSerializer.SerializeToNode(rootValue, JsonOptions.Default) as JsonObject;
        var groupsArray = root?["groups"] as JsonArray;
        if (groupsArray == null) return;
        var byGroupId = groupsArray.OfType<JsonObject>()
            .Select(group => new { Id = NodeString(group, "group_id"), Group = group })
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Group, StringComparer.OrdinalIgnoreCase);
        foreach (var plan in plans) {
            var planGroups = plan.FunctionalGroupContext["groups"] as JsonArray;
            if (planGroups == null) continue;
            foreach (var planGroup in planGroups.OfType<JsonObject>()) {
                var id = NodeString(planGroup, "group_id");
                // Plan groups whose id has no matching description keep any
                // detailed_function_description they already had.
                if (byGroupId.TryGetValue(id, out var description)) {
                    // A fresh clone is needed for each plan group because the same description can
                    // match groups in several plans, and a JsonNode cannot be attached to two
                    // parents.
                    planGroup["detailed_function_description"] = CloneJsonNode(description);
                }
            }
        }
    }

    /// <summary>
    /// Loads rule cards filtered to chapter 19 from the two knowledge-base files. For every group
    /// in every plan, it replaces matched_functional_group_inspection_cards with the top maxCards
    /// cards by token overlap.
    /// </summary>
    private static void AssignFunctionalGroupInspectionCards(IReadOnlyList<ComponentPromptPlan> plans, int maxCards) {
        var cards = BuildInspectionCardsFromKnowledgeBase(
            "chapter19_24_rule_store_v1.json",
            "chapter19_24_rule_index_v1.json",
            rule => RuleBelongsToChapter(rule, 19));
        // With no cards, the groups are left untouched, so the key may be missing rather than
        // empty.
        if (cards.Count == 0) return;
        foreach (var plan in plans) {
            var planGroups = plan.FunctionalGroupContext["groups"] as JsonArray;
            if (planGroups == null) continue;
            foreach (var planGroup in planGroups.OfType<JsonObject>()) {
                // The query is the whole group serialized as JSON, so anything already attached,
                // such as detailed_function_description or an earlier card list, adds tokens to
                // the match.
                var queryText = planGroup.ToJsonString(JsonOptions.Default);
                // For example, a card with the tokens bolt, thread and washer, checked against a
                // query containing bolt and washer, scores 2. If maxCards is 0 or less, Take
                // yields nothing and every group gets an empty array.
                var queryTokens = TokenizeInspectionText(queryText);
                // The score counts the distinct card tokens that also appear in the query. Ties sort
                // by rule id for stable output. Cards scoring zero are never attached, so a group
                // can get an empty array.
                var matches = cards
                    .Select(card => new { Card = card, Score = TokenizeInspectionText(card.SearchText).Count(queryTokens.Contains) })
                    .Where(item => item.Score > 0)
                    .OrderByDescending(item => item.Score)
                    .ThenBy(item => item.Card.RuleId, StringComparer.OrdinalIgnoreCase)
                    .Take(maxCards)
                    .Select(item => JsonSerializer.SerializeToNode(new { score = item.Score, card = item.Card.Dto }, JsonOptions.Default))
                    .Where(node => node != null)
                    .ToArray();
                // Each entry is an object holding score and the card's Dto, and the key is
                // overwritten on every call.
                planGroup["matched_functional_group_inspection_cards"] = new JsonArray(matches);
            }
        }
    }

    /// <summary>
    /// Renders one level-two section per group listing its function, working principle and
    /// confidence; with no groups array, the result is only the title and a blank line.
    /// </summary>
    private static string BuildFunctionalGroupDescriptionsMarkdown(object rootValue) {
        var root = JsonSerializer.SerializeToNode(rootValue, JsonOptions.Default) as JsonObject;
        var builder = new StringBuilder();
        builder.AppendLine("# Functional Group Descriptions");
        builder.AppendLine();
        var groups = root?["groups"] as JsonArray;
        if (groups != null) {
            foreach (var group in groups.OfType<JsonObject>()) {
                builder.AppendLine($"## {NodeString(group, "group_id")}");
                builder.AppendLine();
                builder.AppendLine($"- Function: {NodeString(group, "function_summary")}");
                builder.AppendLine($"- Working principle: {NodeString(group, "working_principle")}");
                builder.AppendLine($"- Confidence: {NodeString(group, "confidence")}");
                builder.AppendLine();
            }
        }
        return builder.ToString();
    }

    private static async Task GenerateFunctionalGroupLocalSubgraphsAsync(string model, string outputDir, IReadOnlyList<ComponentPromptPlan> plans, DiagnosticContextArtifacts diagnosticContext, HttpClient http, string baseUrl, string apiMode) {
        var groups = UniqueFunctionalGroups(plans);
        var contextDir = Path.Combine(outputDir, "diagnostic_context");
        Directory.CreateDirectory(contextDir);
        var promptPath = Path.Combine(contextDir, "functional_group_local_subgraphs_prompt.md");
        var rawPath = Path.Combine(contextDir, "functional_group_local_subgraphs_response.json");
        var jsonPath = Path.Combine(contextDir, "functional_group_local_subgraphs.json");
        // The path is recorded before any branch, so later stages find the file whether it ends up
        // disabled, generated or fallback.
        diagnosticContext.FunctionalGroupLocalSubgraphsPath = jsonPath;
        // When there are no groups, or every plan is a part document, a stub with empty arrays is
        // written, and neither a prompt file nor a model call is made.
        if (groups.Count == 0 || plans.All(plan => plan.IsPartDocument)) {
            WriteJsonFile(jsonPath, new { schema = "functional_group_local_subgraphs_v1", generation_mode = "disabled_or_no_groups", function_groups = Array.Empty<object>(), functional_group_local_subgraphs = Array.Empty<object>() });
            return;
        }
        try {
            // The prompt is built inside the try, so an unreadable descriptions file or
            // interface_subset.json also ends in the fallback.
            var prompt = BuildFunctionalGroupLocalSubgraphPrompt(outputDir, plans, groups, diagnosticContext);
            File.WriteAllText(promptPath, prompt, new UTF8Encoding(false));
            // Any apiMode other than exactly responses uses the chat completions request, built
            // with an empty string array, and the chat completions endpoint.
            var request = apiMode == "responses"
                ? BuildResponsesRequest(model, prompt)
                : BuildChatCompletionsRequest(model, prompt, Array.Empty<string>());
            var endpoint = apiMode == "responses" ? baseUrl + "/responses" : baseUrl + "/chat/completions";
            using (var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions.Default), Encoding.UTF8, "application/json"))
            using (var response = await http.PostAsync(endpoint, content)) {
                var raw = await response.Content.ReadAsStringAsync();
                // The raw body is saved before the status check, so an error reply is kept on disk
                // even though the stage then falls back.
                File.WriteAllText(rawPath, raw, new UTF8Encoding(false));
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"OpenAI API returned {(int)response.StatusCode}: {response.ReasonPhrase}");
                var text = ExtractResponseText(raw);
                // Only a JSON object carrying the local-subgraph schema is accepted; a reply
                // without one is treated as a failure.
                var json = ExtractJsonObjectWithSchema(text, "functional_group_local_subgraphs_v1");
                if (string.IsNullOrWhiteSpace(json)) throw new InvalidOperationException("functional_group_local_subgraphs_v1 JSON was not found in AI response.");
                File.WriteAllText(jsonPath, NormalizeFunctionalGroupLocalSubgraphJson(json), new UTF8Encoding(false));
            }
        } catch (Exception ex) {
            // Every exception ends here, whether it comes from a file read, the request, a
            // non-success status or a missing schema, and its message is stored in the fallback
            // file.
            WriteJsonFile(jsonPath, BuildFallbackFunctionalGroupLocalSubgraphs(groups, ex.Message));
        }
    }

    /// <summary>
    /// Stamps the root schema, stage, scope and the allowed and forbidden anchor lists, then forces
    /// the stage and scope on each unit; local_subgraphs are left as returned.
    /// </summary>
    private static string NormalizeFunctionalGroupLocalSubgraphJson(string json) {
        try {
            var root = JsonNode.Parse(json) as JsonObject;
            if (root == null) return NormalizeJson(json);
            root["schema"] = "functional_group_local_subgraphs_v1";
            root["diagnostic_stage"] = DiagnosticFlowTerms.StageFunctionalGroupCheck;
            root["knowledge_scope"] = DiagnosticFlowTerms.KnowledgeScopeAssembly;
            root["allowed_anchor_types"] = new JsonArray("functional_group", "interface");
            root["forbidden_anchor_types"] = new JsonArray("part", "feature");
            var units = root["local_semantic_units"] as JsonArray;
            if (units != null) {
                foreach (var unit in units.OfType<JsonObject>()) {
                    unit["diagnostic_stage"] = DiagnosticFlowTerms.StageFunctionalGroupCheck;
                    unit["knowledge_scope"] = DiagnosticFlowTerms.KnowledgeScopeAssembly;
                    var anchorType = NodeString(unit, "anchor_type");
                    // A blank, part or feature anchor, compared ignoring case, becomes
                    // functional_group, so Feature maps as well; interface and any other value are
                    // kept as they are.
                    if (string.IsNullOrWhiteSpace(anchorType) || anchorType.Equals("part", StringComparison.OrdinalIgnoreCase) || anchorType.Equals("feature", StringComparison.OrdinalIgnoreCase)) {
                        unit["anchor_type"] = "functional_group";
                    }
                }
            }
            return root.ToJsonString(JsonOptions.Default);
        } catch {
            return NormalizeJson(json);
        }
    }

    private static string BuildFunctionalGroupLocalSubgraphPrompt(string outputDir, IReadOnlyList<ComponentPromptPlan> plans, IReadOnlyList<JsonObject> groups, DiagnosticContextArtifacts diagnosticContext) {
        // The descriptions file is read only if File.Exists reports it, which is false for a null
        // path, so a missing file leaves functional_group_descriptions null.
        var evidence = new {
            schema = "functional_group_local_subgraph_input_v1",
            function_group_stage = DiagnosticFlowTerms.StageFunctionalGroupCheck,
            knowledge_scope = DiagnosticFlowTerms.KnowledgeScopeAssembly,
            instruction = "Generate functional-group local subgraphs before any part-level checking.",
            boundary = "Use functional-group descriptions, component function profiles, interface_subset.json, B-rep contact/mate/interface facts, and assembly/function-group dynamic scout cards only. Do not use all_face_highlights or full per-face images.",
            stage_policy = new { stage = DiagnosticFlowTerms.StageFunctionalGroupCheck, scope = DiagnosticFlowTerms.KnowledgeScopeAssembly, allowed_anchor_types = new[] { "functional_group", "interface" }, forbidden_anchor_types = new[] { "part", "feature" }, knowledge_library = "assembly/function-group knowledge library only" },
            functional_group_descriptions_path = diagnosticContext.FunctionalGroupDescriptionsPath,
            functional_group_descriptions = File.Exists(diagnosticContext.FunctionalGroupDescriptionsPath) ? JsonNode.Parse(File.ReadAllText(diagnosticContext.FunctionalGroupDescriptionsPath)) : null,
            functional_groups = groups.Select(group => {
                var groupId = NodeString(group, "group_id");
                // Each group's subset is looked up under functional_group_evidence, in a folder
                // named by SanitizeFileName of its id; a missing file gives null, while an
                // unreadable one throws to the caller.
                var subsetPath = Path.Combine(outputDir, "functional_group_evidence", SanitizeFileName(groupId), "interface_subset.json");
                // The group is included whole, so its attached cards appear both inside group and
                // as the cloned function_group_knowledge_scout_cards, which is null when the group
                // has none.
                return new {
                    group_id = groupId,
                    interface_subset_path = subsetPath,
                    interface_subset = File.Exists(subsetPath) ? JsonNode.Parse(File.ReadAllText(subsetPath)) : null,
                    group,
                    function_group_knowledge_scout_cards = group["matched_functional_group_inspection_cards"]?.DeepClone()
                };
            }).ToArray()
        };
        // The reply schema in the template names functional_group_local_subgraphs_v1, the same
        // schema ExtractJsonObjectWithSchema looks for in
        // GenerateFunctionalGroupLocalSubgraphsAsync.
        var evidenceJson = JsonSerializer.Serialize(evidence, JsonOptions.Default);
        // In this interpolated verbatim string, doubled quotes and doubled braces produce literal
        // JSON; the stage and scope names come from DiagnosticFlowTerms.
        return $@"You are a mechanical assembly diagnostic expert. Answer in Chinese.

Task:
- Generate local subgraphs and local semantic units for functional-group design checking only.
- This stage runs after functional-group descriptions and before part-level checks.
- Use component function profiles, interface_subset.json, relation-scoped B-rep faces, explicit mates, B-rep-derived contacts/coincident/flush/coaxial/near-zero-gap facts, and assembly/function-group dynamic scout cards.
- Do not use all_face_highlights, all_face_highlight_export_manifest, full all-face image inventories, or unrelated full part faces.
- Do not generate part-level feature checks here. Part/feature checks run later from group_part_brep.json and all_face_highlights.
- retrieval_sentence must be one neutral Chinese fact sentence. Do not include rule ids, violation claims, or words such as 错误、违反、应该、不应.
- Return exactly one fenced JSON object. No prose outside the JSON block.

Return schema:
```json
{{
  ""schema"": ""functional_group_local_subgraphs_v1"",
  ""generation_mode"": ""ai_after_functional_group_description_before_part_checks"",
  ""diagnostic_stage"": ""{DiagnosticFlowTerms.StageFunctionalGroupCheck}"",
  ""knowledge_scope"": ""{DiagnosticFlowTerms.KnowledgeScopeAssembly}"",
  ""local_semantic_units"": [
    {{
      ""local_id"": ""fg_unit_001"",
      ""linked_subgraph_id"": ""fg_subgraph_001"",
      ""diagnostic_stage"": ""{DiagnosticFlowTerms.StageFunctionalGroupCheck}"",
      ""knowledge_scope"": ""{DiagnosticFlowTerms.KnowledgeScopeAssembly}"",
      ""anchor_type"": ""functional_group"",
      ""anchor_id"": ""functional_group_001"",
      ""pattern_type"": ""functional_group_interface"",
      ""primary_view"": ""assembly_contact_fit"",
      ""retrieval_sentence"": ""中性检索事实句"",
      ""retrieval_chain"": {{
        ""geometric_fact_for_retrieval"": """",
        ""mechanical_role"": """",
        ""process_assembly_maintenance_semantics"": """"
      }},
      ""inspection_card_refs"": [],
      ""evidence_refs"": []
    }}
  ],
  ""local_subgraphs"": [
    {{
      ""id"": ""fg_subgraph_001"",
      ""group_id"": ""functional_group_001"",
      ""pattern_type"": ""functional_group_interface"",
      ""primary_view"": ""assembly_contact_fit"",
      ""retrieval_sentence"": ""中性检索事实句"",
      ""roles"": [],
      ""evidence"": [],
      ""critical_interfaces"": [],
      ""confidence"": ""low|medium|high"",
      ""reason"": """"
    }}
  ],
  ""missing_facts"": []
}}
```

Functional-group evidence JSON:
```json
{evidenceJson}
```";
    }
}
