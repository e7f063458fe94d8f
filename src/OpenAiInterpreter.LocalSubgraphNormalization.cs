/*
 * Normalizes per-component model output into local-subgraph JSON and writes audit and progress
 * files around it. NormalizeComponentLocalSubgraphJson parses one component's JSON, stamps
 * plan-derived fields, adds a fallback function profile and runs each local semantic unit through
 * NormalizeLocalSemanticUnit, which rebuilds the unit's retrieval chain and fact bundle before
 * subgraphs are built from the units. WriteComponentFunctionIntroductionArtifacts reads profiles
 * from each result's LocalSubgraphJson through ExtractComponentFunctionProfiles, keeps the
 * highest-scoring one per component and writes a JSON and a Markdown report.
 * WriteLocalSubgraphProgress stands apart and overwrites a progress snapshot on each call.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// Builds one row per distinct component, in the JSON and in the Markdown, from whichever AI
    /// profile scores highest, or from the plan's own PartFunctionProfile when no result holds a
    /// profile. Returns both file paths.
    /// </summary>
    private static (string JsonPath, string MarkdownPath) WriteComponentFunctionIntroductionArtifacts(
        string outputDir,
        IReadOnlyList<ComponentPromptPlan> plans,
        IReadOnlyList<ComponentAiResult> results)
    {
        var contextDir = Path.Combine(outputDir, "diagnostic_context");
        // The directory must exist before either file is written; CreateDirectory does nothing if
        // it is already there.
        Directory.CreateDirectory(contextDir);
        var jsonPath = Path.Combine(contextDir, "component_function_introductions.json");
        var mdPath = Path.Combine(contextDir, "component_function_introductions.md");
        var rows = new JsonArray();
        var md = new StringBuilder();
        md.AppendLine("# 各零件功能介绍");
        md.AppendLine();
        md.AppendLine("该文件用于单独检查 LLM 对装配体中各零件功能的理解质量。");
        md.AppendLine();
        // Plans are deduplicated by ComponentId ignoring case, and only the first plan for each id
        // is reported, so "C1" and "c1" give a single row.
        foreach (var plan in plans.GroupBy(p => p.ComponentId, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            // Several results, for example from different batches, can match one component; their
            // profiles are pooled before one is chosen.
            var matching = results.Where(r => r.ComponentId.Equals(plan.ComponentId, StringComparison.OrdinalIgnoreCase)).ToList();
            var aiProfiles = matching.SelectMany(ExtractComponentFunctionProfiles).ToList();
            // The longest profile text wins. OrderByDescending is stable, so on a tie the earliest
            // profile wins, in result order with a result's single profile before its array
            // entries. No profiles gives null.
            var selected = aiProfiles.OrderByDescending(ProfileTextScore).FirstOrDefault();
            // A plan profile that serializes to something other than an object becomes an empty
            // object, so the key lookups below still work.
            var fallback = JsonSerializer.SerializeToNode(plan.PartFunctionProfile, JsonOptions.Default) as JsonObject ?? new JsonObject();
            // Decided before the ??= below, so the source shows whether an AI profile existed, not
            // what selected ends up holding.
            var source = selected is null ? "diagnostic_context_fallback" : "ai_component_function_profile";
            selected ??= fallback;
            // Candidate keys are passed in priority order, from the most specific introduction
            // down to generic role and list fields, which lets profiles that name their fields
            // differently still yield an introduction.
            var intro = FirstNonEmpty(
                NodeString(selected, "function_introduction"),
                NodeString(selected, "function_summary"),
                NodeString(selected, "assembly_function"),
                NodeString(selected, "part_role"),
                NodeString(selected, "inferred_role"),
                NodeString(selected, "role"),
                JsonNodeText(selected["functions"]),
                JsonNodeText(selected["responsibilities"]));
            var relations = FirstNonEmpty(
                JsonNodeText(selected["related_components"]),
                JsonNodeText(selected["supporting_components"]),
                JsonNodeText(selected["supported_components"]),
                JsonNodeText(selected["interface_relations"]),
                JsonNodeText(selected["evidence_refs"]));
            // "unknown" is passed as the last candidate so the row always carries a confidence
            // text.
            var confidence = FirstNonEmpty(NodeString(selected, "confidence"), NodeString(selected, "confidence_level"), NodeString(selected, "certainty"), "unknown");
            var allProfiles = new JsonArray();
            // Each profile is cloned because a JsonNode can belong to only one parent, and the
            // selected profile is also placed under selected_profile. Adding the same instance
            // twice would throw.
            foreach (var profile in aiProfiles) allProfiles.Add(CloneJsonNode(profile));
            rows.Add(new JsonObject
            {
                ["component_id"] = plan.ComponentId,
                ["instance_name"] = plan.InstanceName,
                ["display_name"] = plan.DisplayName,
                ["review_scope"] = ReadString(plan.Package, "ReviewScope"),
                ["profile_source"] = source,
                ["function_introduction"] = intro,
                ["interface_summary"] = relations,
                ["confidence"] = confidence,
                ["selected_profile"] = CloneJsonNode(selected),
                ["all_ai_profiles"] = allProfiles,
                ["fallback_profile"] = CloneJsonNode(fallback)
            });
            md.AppendLine($"## {plan.ComponentId} {plan.DisplayName}");
            md.AppendLine();
            md.AppendLine($"- 实例名：{plan.InstanceName}");
            md.AppendLine($"- 分析范围：{ReadString(plan.Package, "ReviewScope")}");
            md.AppendLine($"- 来源：{source}");
            md.AppendLine($"- 置信度：{confidence}");
            md.AppendLine($"- 功能介绍：{FirstNonEmpty(intro, "未给出明确功能介绍。")}");
            if (!string.IsNullOrWhiteSpace(relations)) md.AppendLine($"- 相关接口/相邻件：{relations}");
            md.AppendLine();
        }
        // Both files are written as UTF-8 without a byte order mark, and the rows array is
        // embedded as-is inside the anonymous wrapper.
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(new
        {
            schema = "component_function_introductions_v1",
            source = "extracted_from_per_component_llm_outputs_with_diagnostic_context_fallback",
            purpose = "Human-readable audit artifact for evaluating component function understanding. It is not a final diagnostic judgement.",
            assembly_output = outputDir,
            component_count = rows.Count,
            components = rows
        }, JsonOptions.Default), new UTF8Encoding(false));
        File.WriteAllText(mdPath, md.ToString(), new UTF8Encoding(false));
        return (jsonPath, mdPath);
    }

    /// <summary>
    /// Lazily yields every profile object found in a result. Blank text, JSON that fails to parse
    /// and a non-object root all yield nothing instead of throwing. A single
    /// component_function_profile comes before the entries of component_function_profiles, and
    /// non-object array entries are skipped.
    /// </summary>
    private static IEnumerable<JsonObject> ExtractComponentFunctionProfiles(ComponentAiResult result)
    {
        if (string.IsNullOrWhiteSpace(result.LocalSubgraphJson)) yield break;
        JsonObject? root;
        try { root = JsonNode.Parse(result.LocalSubgraphJson) as JsonObject; }
        catch { yield break; }
        if (root is null) yield break;
        if (root["component_function_profile"] is JsonObject single) yield return CloneProfileWithResultSource(single, result);
        if (root["component_function_profiles"] is JsonArray array)
        {
            foreach (var profile in array.OfType<JsonObject>())
                yield return CloneProfileWithResultSource(profile, result);
        }
    }

    /// <summary>
    /// Tags a deep copy with the batch id, batch index and result path so each profile can be
    /// traced back to its result. Same-named keys in the profile are overwritten.
    /// </summary>
    private static JsonObject CloneProfileWithResultSource(JsonObject source, ComponentAiResult result)
    {
        var clone = CloneJsonNode(source) as JsonObject ?? new JsonObject();
        clone["source_batch_id"] = result.BatchId;
        clone["source_batch_index"] = result.BatchIndex;
        clone["source_result_path"] = result.ResultPath;
        return clone;
    }

    /// <summary>
    /// Deep copy by writing to JSON text and parsing it again; the copy has no parent, so it can be
    /// attached anywhere.
    /// </summary>
    private static JsonNode? CloneJsonNode(JsonNode? node)
        => node is null ? null : JsonNode.Parse(node.ToJsonString(JsonOptions.Default));

    /// <summary>
    /// Score is simply the character length of the joined fields. The eight separating spaces are
    /// always present, so every profile scores at least 8. role, related_components,
    /// supporting_components and supported_components count nothing here even though the report
    /// reads them. Example: only a 20-character function_introduction gives 28.
    /// </summary>
    private static int ProfileTextScore(JsonObject profile)
    {
        var text = string.Join(" ", new[]
        {
            NodeString(profile, "function_introduction"),
            NodeString(profile, "function_summary"),
            NodeString(profile, "assembly_function"),
            NodeString(profile, "part_role"),
            NodeString(profile, "inferred_role"),
            JsonNodeText(profile["functions"]),
            JsonNodeText(profile["responsibilities"]),
            JsonNodeText(profile["interface_relations"]),
            JsonNodeText(profile["evidence_refs"])
        });
        return text.Length;
    }

    /// <summary>
    /// Overwrites the file at path with a snapshot of the current component, so only the latest
    /// call's state survives.
    /// </summary>
    private static void WriteLocalSubgraphProgress(
        string path,
        int totalComponents,
        int componentIndex,
        ComponentPromptPlan plan,
        int iteration,
        string status,
        string message)
    {
        var progress = new
        {
            schema = "local_subgraph_progress_v1",
            total_components = totalComponents,
            completed_components = Math.Clamp(componentIndex, 0, totalComponents),
            current_component_index = componentIndex + 1,
            current_component = new
            {
                component_id = plan.ComponentId,
                instance_name = plan.InstanceName,
                display_name = plan.DisplayName,
                preferred_image = plan.EvidencePath,
                feature_count = plan.Features.Count,
                face_count = plan.Faces.Count,
                contact_count = plan.Contacts.Count,
                mate_count = plan.Mates.Count,
                available_image_count = plan.AvailableImages.Count,
                adjacent_components = plan.AdjacentComponentIds
            },
            current_iteration = iteration,
            current_status = status,
            current_message = message,
            generated_at = DateTimeOffset.Now
        };
        File.WriteAllText(path, JsonSerializer.Serialize(progress, JsonOptions.Default), new UTF8Encoding(false));
    }

    /// <summary>
    /// All edits are made on a parsed tree, and any exception, including one from the unit helpers,
    /// returns the input text unchanged. A blank string or a root that is not an object is also
    /// returned untouched.
    /// </summary>
    private static string NormalizeComponentLocalSubgraphJson(string localJson, ComponentPromptPlan plan)
    {
        if (string.IsNullOrWhiteSpace(localJson)) return localJson;
        try
        {
            if (JsonNode.Parse(localJson) is not JsonObject root) return localJson;
            // These fields are forced from the plan even when the model supplied other values;
            // instance_name below is only filled when blank.
            root["schema"] = "mechanical_component_local_subgraph_v1";
            root["diagnostic_stage"] = plan.DiagnosticStage;
            root["knowledge_scope"] = plan.KnowledgeScope;
            root["allowed_anchor_types"] = new JsonArray("part", "feature");
            root["forbidden_anchor_types"] = new JsonArray("interface", "functional_group");
            root["component_id"] = plan.ComponentId;
            if (string.IsNullOrWhiteSpace(NodeString(root, "instance_name"))) root["instance_name"] = plan.InstanceName;
            // Also taken when the key holds a non-object value, which is then replaced. For part
            // documents the profile is marked with the disabled policy instead of the fallback
            // source.
            if (root["component_function_profile"] is not JsonObject)
            {
                var profile = JsonSerializer.SerializeToNode(plan.PartFunctionProfile, JsonOptions.Default) as JsonObject ?? new JsonObject();
                profile["component_id"] = plan.ComponentId;
                profile["instance_name"] = plan.InstanceName;
                profile["profile_source"] = plan.IsPartDocument ? "disabled_for_part_input" : "diagnostic_context_fallback";
                if (plan.IsPartDocument) profile["context_policy"] = "disabled_for_part_input";
                root["component_function_profile"] = profile;
            }
            // Units are normalized in place first, so the subgraphs are built from normalized ids
            // and anchor types. Non-object entries are skipped.
            var units = root["local_semantic_units"] as JsonArray;
            if (units is not null)
            {
                foreach (var unit in units.OfType<JsonObject>())
                    NormalizeLocalSemanticUnit(unit, plan);
            }
            // With no units, or an empty array, any local_subgraphs the model wrote is kept as it
            // was.
            if (units is not null && units.Count > 0)
            {
                root["local_subgraphs"] = BuildSubgraphsForLocalUnits(units);
            }
            if (root["neighbor_detail_request"] is not JsonObject)
            {
                root["neighbor_detail_request"] = new JsonObject
                {
                    ["needs_neighbor_detail"] = false,
                    ["component_ids"] = new JsonArray(),
                    ["reason"] = ""
                };
            }
            // The indexer gives null both for an absent key and for an explicit JSON null, so both
            // get an empty array; a present value of any other kind is kept.
            if (root["missing_facts"] is null) root["missing_facts"] = new JsonArray();
            if (root["evidence_index"] is null) root["evidence_index"] = new JsonArray();
            return root.ToJsonString(JsonOptions.Default);
        }
        catch
        {
            return localJson;
        }
    }

    /// <summary>
    /// Order matters here. The anchor type is normalized before it feeds the stable subgraph id,
    /// and the retrieval chain and fact bundle are built before the empty defaults at the end, so
    /// they read only what the model supplied.
    /// </summary>
    private static void NormalizeLocalSemanticUnit(JsonObject unit, ComponentPromptPlan plan)
    {
        unit["diagnostic_stage"] = plan.DiagnosticStage;
        unit["knowledge_scope"] = plan.KnowledgeScope;
        if (string.IsNullOrWhiteSpace(NodeString(unit, "component_id"))) unit["component_id"] = plan.ComponentId;
        if (string.IsNullOrWhiteSpace(NodeString(unit, "instance_name"))) unit["instance_name"] = plan.InstanceName;
        var normalizedAnchorType = NormalizeLocalAnchorType(NodeString(unit, "anchor_type"));
        unit["anchor_type"] = normalizedAnchorType;
        // Prefers local_id: "u3" gives "sg_u3". The eight random hex characters are used only
        // without one, and they differ on every run.
        if (string.IsNullOrWhiteSpace(NodeString(unit, "linked_subgraph_id")))
            unit["linked_subgraph_id"] = "sg_" + FirstNonEmpty(NodeString(unit, "local_id"), Guid.NewGuid().ToString("N")[..8]);
        var anchor = NodeString(unit, "anchor_id");
        // A non-blank anchor_id always replaces the id set above, including one the model
        // supplied, so units on the same component and anchor share one subgraph id.
        if (!string.IsNullOrWhiteSpace(anchor))
            unit["linked_subgraph_id"] = StableLocalSubgraphId(NodeString(unit, "component_id"), normalizedAnchorType, anchor);
        if (string.IsNullOrWhiteSpace(NodeString(unit, "dedup_key")))
            unit["dedup_key"] = plan.ComponentId + "_" + FirstNonEmpty(NodeString(unit, "anchor_id"), NodeString(unit, "local_id"));
        unit["retrieval_chain"] = NormalizeRetrievalChain(unit);
        unit["fact_bundle"] = NormalizeFactBundle(unit, plan);
        if (unit["secondary_views"] is null) unit["secondary_views"] = new JsonArray();
        if (unit["retrieval_semantic_roles"] is null) unit["retrieval_semantic_roles"] = new JsonArray();
        if (unit["inferred_functions"] is null) unit["inferred_functions"] = new JsonArray();
        if (unit["inferred_attributes"] is null) unit["inferred_attributes"] = new JsonArray();
        if (unit["retrieval_fact_tags"] is null) unit["retrieval_fact_tags"] = new JsonArray();
        if (unit["retrieval_relations"] is null) unit["retrieval_relations"] = new JsonArray();
        if (unit["normalized_measurements"] is null) unit["normalized_measurements"] = new JsonObject();
        if (unit["image_evidence_names"] is null) unit["image_evidence_names"] = new JsonArray();
    }

    /// <summary>
    /// Maps a free-form anchor label onto the two types this stage allows: "component" or "part"
    /// becomes "part", and anything else, mate, contact, fit, interface and group labels included,
    /// becomes "feature", since interface and functional_group are forbidden here. The unit's
    /// view and relation words play no part.
    /// </summary>
    private static string NormalizeLocalAnchorType(string anchorType)
    {
        if (anchorType.Equals("component", StringComparison.OrdinalIgnoreCase) || anchorType.Equals("part", StringComparison.OrdinalIgnoreCase))
            return "part";
        return "feature";
    }

    /// <summary>
    /// An existing object is rebuilt with only the three chain keys, so any other key in it is
    /// dropped. Otherwise a non-object value such as a plain string becomes the geometric fact.
    /// </summary>
    private static JsonObject NormalizeRetrievalChain(JsonObject unit)
    {
        var current = unit["retrieval_chain"];
        if (current is JsonObject existing)
        {
            var chain = new JsonObject();
            chain["geometric_fact_for_retrieval"] = FirstNonEmpty(NodeString(existing, "geometric_fact_for_retrieval"), NodeString(unit, "retrieval_sentence"));
            chain["mechanical_role"] = FirstNonEmpty(NodeString(existing, "mechanical_role"), JoinNodeValues(unit["retrieval_semantic_roles"]), JoinNodeValues(unit["inferred_functions"]));
            chain["process_assembly_maintenance_semantics"] = FirstNonEmpty(NodeString(existing, "process_assembly_maintenance_semantics"), JoinNodeValues(unit["retrieval_fact_tags"]), JoinNodeValues(unit["retrieval_relations"]));
            return chain;
        }
        var fallback = new JsonObject();
        fallback["geometric_fact_for_retrieval"] = FirstNonEmpty(JsonNodeText(current), NodeString(unit, "retrieval_sentence"));
        // The fallback path alone also accepts pattern_type for the role and inferred_attributes
        // for the semantics.
        fallback["mechanical_role"] = FirstNonEmpty(JoinNodeValues(unit["retrieval_semantic_roles"]), JoinNodeValues(unit["inferred_functions"]), NodeString(unit, "pattern_type"));
        fallback["process_assembly_maintenance_semantics"] = FirstNonEmpty(JoinNodeValues(unit["retrieval_fact_tags"]), JoinNodeValues(unit["retrieval_relations"]), JsonNodeText(unit["inferred_attributes"]));
        return fallback;
    }

    /// <summary>
    /// Fills the unit's existing bundle in place, or a new one, and keeps any non-blank values
    /// already present. review_scope defaults to "part_design_required".
    /// </summary>
    private static JsonObject NormalizeFactBundle(JsonObject unit, ComponentPromptPlan plan)
    {
        var bundle = unit["fact_bundle"] as JsonObject ?? new JsonObject();
        bundle["component_id"] = FirstNonEmpty(NodeString(bundle, "component_id"), plan.ComponentId);
        bundle["instance_name"] = FirstNonEmpty(NodeString(bundle, "instance_name"), plan.InstanceName);
        bundle["review_scope"] = FirstNonEmpty(NodeString(bundle, "review_scope"), "part_design_required");
        bundle["semantic_location"] = FirstNonEmpty(NodeString(bundle, "semantic_location"), NodeString(unit, "anchor_id"));
        if (bundle["evidence_refs"] is null) bundle["evidence_refs"] = new JsonArray();
        // These read the unit's own image names, roles and measurements, which at this point come
        // only from the model, because the unit defaults are filled after the bundle.
        if (bundle["image_evidence_names"] is null) bundle["image_evidence_names"] = CloneNode(unit["image_evidence_names"]) ?? new JsonArray();
        if (bundle["neighbor_evidence_refs"] is null) bundle["neighbor_evidence_refs"] = new JsonArray();
        if (bundle["roles"] is null) bundle["roles"] = CloneNode(unit["retrieval_semantic_roles"]) ?? new JsonArray();
        if (bundle["measurements"] is null) bundle["measurements"] = CloneNode(unit["normalized_measurements"]) ?? new JsonObject();
        if (bundle["uncertainties"] is null) bundle["uncertainties"] = new JsonArray();
        return bundle;
    }
}
