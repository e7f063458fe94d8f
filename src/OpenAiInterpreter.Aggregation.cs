/*
 * Builds the text prompt that asks the model for one component's local subgraphs, then merges the
 * returned component JSON into a single aggregated mechanical semantic graph. The prompt builder
 * embeds a serialized evidence payload plus a fixed output schema. The aggregator reads an
 * optional functional-group file first and then each component result. Parse failures and missing
 * outputs are recorded as review errors instead of aborting the run. Two further helpers write the
 * raw per-component outputs, one as a JSON collection and one as a Markdown report, for audit.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter {
    /// <summary>
    /// Returns the full prompt for one plan: the serialized evidence payload goes in the final
    /// fenced block, and plan fields are spliced into both the rules and the example schema.
    /// includeNeighborDetails and requestedNeighborIds are only passed on to the payload builder;
    /// this method does not read them itself.
    /// </summary>
    private static string BuildComponentLocalSubgraphPrompt(ComponentPromptPlan plan, bool includeNeighborDetails, IReadOnlyList<string> requestedNeighborIds) {
        var payload = BuildComponentPromptPayload(plan, includeNeighborDetails, requestedNeighborIds);
        // JsonOptions.Default is the same serializer setup the aggregation methods below use, so
        // prompt evidence and aggregated output share one JSON style.
        var json = JsonSerializer.Serialize(payload, JsonOptions.Default);
        // IsPartDocument selects between the single-part and assembly wording. Both variants
        // require the model to use component_function_profile_input, so only the source of that
        // portrait changes.
        var scopeText = plan.IsPartDocument
            ? "This is a single-part input. There is no assembly functional-positioning stage; component_function_profile_input is the user-supplied part function portrait and must be used in this call."
            : "This is an assembly component input. component_function_profile_input is the precomputed assembly component function portrait and must be used in this call. Functional-block context is low-resolution background only and must not override target B-rep/images/direct relations.";
        // In both branches the model is told not to create functional_group units. The assembly
        // branch also forbids interface units because functional-group checking is a separate
        // earlier stage.
        var functionalGroupRule = plan.IsPartDocument
            ? "Single-part input: do not create functional_group units."
            : "Assembly component part-level stage: functional-group checking has already been generated before this prompt. Do not create functional_group or interface local_semantic_units here; generate only part and feature units for this component.";
        // The $$ raw string makes {{...}} the interpolation syntax, so the single braces in the
        // JSON schema example stay literal. Switching to a single $ would turn every schema brace
        // into an interpolation hole. InstanceName passes through JsonEscape because it lands
        // inside JSON string literals. ComponentId, EvidenceDirectory and EvidencePath are
        // inserted as they are.
        return $$"""
You are a mechanical design diagnostic expert.
Analyze exactly one component instance and directly generate local subgraphs for retrieval. Answer in Chinese.

Hard rules:
- Do not output or summarize a global mechanical semantic graph.
- {{scopeText}}
- Before analyzing any face or feature, read component_function_profile_input. Every local unit must be consistent with this function portrait, and every fact_bundle must include it as assembly_function_context or part_function_context.
- Assembly diagnostics are sequential: functional-group design checking has already run before this component prompt; this prompt is only for the later group-internal part/feature-level checking stage.
- {{functionalGroupRule}}
- Generate multiple local_subgraphs/local_semantic_units for this component when its part shape, features, interfaces, or functional group evidence support different checks.
- Keep every unit bound to component_id `{{plan.ComponentId}}` unless it is explicitly an interface unit with a direct contact/mate relation.
- Use the target component B-rep package, functional_group_all_face_highlight images only, position in assembly, and direct contact/mate relations only as context for part/feature-level checking.
- functional_group_context contains only design-relevant interface faces and relations: explicit SolidWorks mates plus B-rep-derived contacts, flush/coincident planar faces, coaxial cylindrical fits, near-zero-gap or overlapping face pairs. Use these as first-class functional-group evidence even without explicit mates.
- Do not use functional_group_context.groups[].detailed_function_description or matched_functional_group_inspection_cards to create new functional-group/interface units in this stage.
- Use target_part_check_evidence as non-image B-rep evidence only: component-local faces, reused FeatureGraph subset, contacts, mates, and measurements. Its old initial-extraction image refs are intentionally removed.
- Image evidence for this stage is restricted to available_target_images where image_kind=functional_group_all_face_highlight, generated under functional_group_evidence/<group_id>/all_face_highlights after functional-group split.
- Do not cite initial extraction images, component highlight images, context images, section_model_view images, or part_check reused image refs in image_evidence_names.
- For every feature-level local_semantic_units item, first look for matching all-face highlight images in available_target_images by highlight_face_refs. Cite only those exact evidence_name values and use their highlighted faces when deciding machining/non-machining boundaries, tool access, bosses, holes, planar pads, cylindrical seats, and local manufacturing risks.
- Use component_function_profile_input as the mandatory role context generated before local subgraph generation or supplied by the user for a single part. Do not reinvent the whole-component function from scratch in this prompt.
- Use diagnostic_context.part_function_profile and diagnostic_context.functional_block only as low-resolution fallback context. Determine each face/hole/feature role from local evidence and direct relations.
- Use diagnostic_context.user_product_description as user-supplied product-level function context when local B-rep/images/direct relations are ambiguous.
- Treat diagnostic_context.user_purchased_component_hints as exact complete component/file names supplied by the user for purchased/context-only components. Do not create nonstandard part-design diagnostic units for components already marked assembly_context_only.
- Use diagnostic_context.matched_inspection_cards as targeted dynamic inspection tasks: actively check only their key required_evidence, negative_checks, and unknown_if_missing against original evidence, but do not force a violation.
- diagnostic_context.matched_inspection_cards is for part/feature checks from the part-design knowledge library. Functional-group dynamic cards are stored on the matching functional_group_context group objects.
- For assembly component input, output top-level component_function_profile by copying/refining diagnostic_context.precomputed_component_function_profile for this exact component instance. Do not use this batch alone to redefine the component's overall role.
- Generate local units only from this feature batch's target_features, target_faces, available_target_images restricted to functional_group_all_face_highlight, direct relations as part context, scoped neighbor details when included, and matched part dynamic inspection cards.
- feature_batch.batch_feature_ids is a mandatory coverage list, not a suggestion. Generate one local_semantic_units item and one linked local_subgraphs item for every target_features item in this prompt.
- Functional-group coverage is not part of this prompt. Do not output anchor_type=functional_group or anchor_type=interface.
- Do not free-select "important" features from the batch. If target_features has 6 items, output at least 6 feature-anchored local_semantic_units unless the JSON evidence is internally contradictory; missing a batch feature is a contract failure.
- Do not collapse distinct B-rep feature anchors just because they share the same broad type. A FeatureGraph hole_group, cylindrical_surface_group, or planar_surface_candidate anchor normally needs its own local semantic unit when it supports a different check.
- Do not collapse different feature/interface anchors into one topic-level local_subgraph. A local_subgraph is anchored evidence for one concrete anchor, not a broad theme such as "all holes" or "all cylindrical surfaces".
- All available_target_images items in this stage should be functional_group_all_face_highlight images. Match them to target features by overlap between target_features[].FaceRefs and image.highlight_face_refs; do not require highlight_feature_id to equal the feature id.
- Face highlight image fields highlight_face_refs and highlight_view_direction_mm are binding evidence links. Do not cite a face highlight image when none of its highlight_face_refs belongs to the current anchor.
- For each local_semantic_units item, set inspection_card_refs only to rule_ids of inspection cards actively checked against that unit. Leave it empty when a card was only background context.
- The evidence JSON below is assembled only from this component evidence directory: `{{plan.EvidenceDirectory}}`.
- The first-round input is written to `{{plan.EvidencePath}}` for audit. Do not infer from global assembly evidence or unrelated component files.
- First-round neighbor information is summary-only. If neighbor B-rep or images are required, say so in neighbor_detail_request instead of guessing.
- Neighbor detail files under this component directory are not first-round evidence. Use them only when this prompt explicitly includes neighbor_details.
- Every round must include neighbor_detail_request, even when it is false.
- Do not use fault/judgement words or rule ids in retrieval_sentence. Inspection card ids may guide observation, but retrieval_sentence must remain a neutral fact sentence.
- Measurement wording must preserve units and meaning: RadiusMm/radius_mm is radius, not diameter. If a hole diameter is needed, use DiameterMm/diameter_mm or compute 2 * radius.
- retrieval_sentence must be one neutral Chinese fact sentence with no raw B-rep ids.
- anchor_type must be exactly one of: part or feature. Do not use face, mate, contact, relation, component, interface, or functional_group as anchor_type in this stage.
- retrieval_chain must be an object, never an array or string. It must contain exactly these semantic fields: geometric_fact_for_retrieval, mechanical_role, process_assembly_maintenance_semantics.
- Every local_semantic_units item must include: local_id, linked_subgraph_id, component_id, instance_name, anchor_type, anchor_id, pattern_type, primary_view, secondary_views, retrieval_sentence, retrieval_chain, inspection_card_refs, retrieval_semantic_roles, inferred_functions, inferred_attributes, retrieval_fact_tags, retrieval_relations, normalized_measurements, image_evidence_names, fact_bundle, dedup_key.
- Every fact_bundle must include component_id, instance_name, review_scope, semantic_location, evidence_refs, image_evidence_names, neighbor_evidence_refs, roles, measurements, uncertainties.
- When an inspection card cannot be fully checked, add the missing evidence to missing_facts and explain whether the missing evidence is geometric, assembly, process/PMI, or functional context.
- primary_view must be one of: assembly_contact_fit, disassembly_maintenance_access, drawing_annotation_requirement, feature_pattern, load_strength_stiffness, locating_limit_datum, motion_interference_dof, operation_safety_environment, part_local_shape, surface_role_boundary, system_function_condition, transmission_standard_parameters.

First-round output contract:
- Always return a valid fenced JSON object with schema mechanical_component_local_subgraph_v1. Do not return prose outside the fenced JSON block.
- component_function_profile must be present. For single-part input, set context_policy=disabled_for_part_input. For assembly input, include component_id, instance_name, function_introduction, assembly_function, related_components, interface_relations, responsibilities, evidence_refs, confidence.
- local_semantic_units must be non-empty.
- local_subgraphs must be non-empty. Each distinct feature/interface anchor_id in local_semantic_units must have its own local_subgraphs item, and linked_subgraph_id must point to that item.
- Batch coverage is mandatory: every target_features[].Id in this prompt must appear exactly once as a feature anchor_id in local_semantic_units, and must have a linked local_subgraphs item.
- Every local_semantic_units item must have a stable anchor_id that is a real target_features feature id or this component's part id.
- Every local_semantic_units item must cite real image_evidence_names from available_target_images when images are present.
- Every local_semantic_units item must cite concrete B-rep evidence_refs from target_features, target_faces, direct_contact_relations, direct_mate_relations, or included neighbor details.
- Do not use placeholders such as image_1, feature_or_interface_anchor_id, unknown_anchor, or generic evidence.
- If a fact cannot be verified, keep the local unit grounded in the known geometry and put the missing part in missing_facts; do not omit the whole JSON.
- If no dynamic inspection card applies to a feature, inspection_card_refs may be empty, but the unit must still be valid when the feature itself is diagnostically meaningful.

Return exactly one fenced JSON block with this schema:
```json
{
  "schema": "mechanical_component_local_subgraph_v1",
  "component_id": "{{plan.ComponentId}}",
  "instance_name": "{{JsonEscape(plan.InstanceName)}}",
  "component_function_profile": {
    "component_id": "{{plan.ComponentId}}",
    "instance_name": "{{JsonEscape(plan.InstanceName)}}",
    "function_introduction": "用一到三句话说明该零件在装配体中的功能；若为单零件输入则写明 disabled_for_part_input",
    "assembly_function": "该零件承担的装配功能、定位/支撑/连接/传动/密封/导向等角色",
    "related_components": ["直接相关的相邻零件或外购件名称"],
    "interface_relations": ["支撑该功能判断的接触/配合/同轴/贴合关系"],
    "responsibilities": ["仅保留当前证据支持的承载、定位、支撑、连接、运动限制等职责"],
    "evidence_refs": ["引用真实的 B-rep、图片、接触或配合证据 id"],
    "confidence": "low|medium|high"
  },
  "nodes": [],
  "edges": [],
  "measurements": [],
  "local_subgraphs": [
    {
      "id": "sg_component_anchor_id",
      "pattern_type": "neutral_pattern_type",
      "primary_view": "part_local_shape",
      "retrieval_sentence": "Neutral Chinese fact sentence for this one concrete anchor.",
      "roles": [],
      "evidence": {},
      "confidence": 0.0,
      "reason": "one local subgraph for one concrete feature or interface anchor"
    }
  ],
  "local_semantic_units": [
    {
      "local_id": "lsu_001",
      "linked_subgraph_id": "sg_001",
      "component_id": "{{plan.ComponentId}}",
      "instance_name": "{{JsonEscape(plan.InstanceName)}}",
      "anchor_type": "feature",
      "anchor_id": "feature_or_interface_anchor_id",
      "pattern_type": "neutral_pattern_type",
      "primary_view": "part_local_shape",
      "secondary_views": [],
      "retrieval_sentence": "Neutral Chinese fact sentence without rule id, judgement words, or raw B-rep ids.",
      "retrieval_chain": {
        "geometric_fact_for_retrieval": "summarized geometric fact",
        "mechanical_role": "mechanical role",
        "process_assembly_maintenance_semantics": "process, assembly, or maintenance semantics"
      },
      "inspection_card_refs": [],
      "retrieval_semantic_roles": [],
      "inferred_functions": [],
      "inferred_attributes": [],
      "retrieval_fact_tags": [],
      "retrieval_relations": [],
      "normalized_measurements": {},
      "image_evidence_names": [],
      "fact_bundle": {
        "component_id": "{{plan.ComponentId}}",
        "instance_name": "{{JsonEscape(plan.InstanceName)}}",
        "review_scope": "part_design_required",
        "semantic_location": "",
        "evidence_refs": [],
        "image_evidence_names": [],
        "neighbor_evidence_refs": [],
        "roles": [],
        "measurements": {},
        "uncertainties": []
      },
      "dedup_key": "stable_component_anchor_key"
    }
  ],
  "neighbor_detail_request": { "needs_neighbor_detail": false, "component_ids": [], "reason": "" },
  "missing_facts": [],
  "evidence_index": []
}
```

Component evidence JSON:
```json
{{json}}
```
""";
    }

    /// <summary>
    /// Combines every component AI result, plus the optional functional-group local subgraph file,
    /// into one mechanical_semantic_graph_v1 document. Arrays are concatenated in read order, so
    /// functional-group units come before component units. Problems become entries in
    /// review_coverage.review_errors, and the method still returns a graph. An empty
    /// functionalGroupLocalSubgraphsPath or a missing file skips the functional-group step without
    /// recording an error.
    /// </summary>
    private static string BuildAggregatedMechanicalSemanticGraph(
        string structureGraphPath,
        IReadOnlyList<ComponentPromptPlan> plans,
        IReadOnlyList<ComponentAiResult> results,
        string functionalGroupLocalSubgraphsPath = "") {
        // Seeds one component node per plan before any AI output is read. Nodes returned by the
        // model are appended after these seeds and are not merged with them by id.
        var nodes = plans.Select(plan => JsonSerializer.SerializeToElement(new {
            id = plan.ComponentId,
            kind = "component",
            review_scope = "part_design_required",
            display_name = plan.DisplayName,
            instance_name = plan.InstanceName,
            source_ref_in_this_file = new[] { plan.ComponentId },
            reason = "component work queue target"
        })).ToList();
        var edges = new List<JsonElement>();
        var measurements = new List<JsonElement>();
        var localSubgraphs = new List<JsonElement>();
        var localSemanticUnits = new List<JsonElement>();
        var missingFacts = new List<object>();
        var evidenceIndex = new List<JsonElement>();
        var uncertainRoles = new List<JsonElement>();
        var componentFunctionProfiles = new List<JsonElement>();
        // A component id enters this set only after its whole result JSON has been read without an
        // exception. The case-insensitive comparer means "C1" and "c1" count as the same component
        // in the coverage check below.
        var coveredParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var documentErrors = new List<object>();
        // Group ids come from the plans' functional_group_context, not from the functional-group
        // file. They are listed in review coverage even when that file is absent or fails to
        // parse.
        var functionalGroupIds = FunctionalGroupIdsForPlans(plans);

        if (!string.IsNullOrWhiteSpace(functionalGroupLocalSubgraphsPath) && File.Exists(functionalGroupLocalSubgraphsPath)) {
            try {
                // The document is disposed at the end of this block, so missing_facts entries are
                // cloned to stay valid after disposal.
                using var fgDoc = JsonDocument.Parse(File.ReadAllText(functionalGroupLocalSubgraphsPath));
                var fgRoot = fgDoc.RootElement;
                AddArray(localSubgraphs, fgRoot, "local_subgraphs");
                AddArray(localSemanticUnits, fgRoot, "local_semantic_units");
                foreach (var fact in ReadArray(fgRoot, "missing_facts")) missingFacts.Add(fact.Clone());
            } catch (Exception ex) {
                // A failure here is recorded with scope functional_group. The component results
                // are still aggregated afterwards.
                documentErrors.Add(new { scope = "functional_group", file = "functional_group_local_subgraphs", ErrorMessage = $"functional group JSON parse failed: {ex.Message}" });
            }
        }

        foreach (var result in results) {
            // An empty or whitespace output is reported using the result's own Message, or the
            // fallback text if Message is empty. The component is then skipped without being
            // marked covered.
            if (string.IsNullOrWhiteSpace(result.LocalSubgraphJson)) {
                documentErrors.Add(new { scope = "part", file = result.ComponentId, ErrorMessage = FirstNonEmpty(result.Message, "component AI output missing") });
                continue;
            }
            try {
                // Each result gets its own document, and it is disposed at the end of the try
                // block. Elements kept beyond that point must therefore be cloned, as the profile
                // and missing_facts are here.
                using var doc = JsonDocument.Parse(result.LocalSubgraphJson);
                var root = doc.RootElement;
                AddArray(nodes, root, "nodes");
                AddArray(edges, root, "edges");
                AddArray(measurements, root, "measurements");
                AddArray(localSubgraphs, root, "local_subgraphs");
                AddArray(localSemanticUnits, root, "local_semantic_units");
                AddArray(uncertainRoles, root, "uncertain_roles");
                AddArray(evidenceIndex, root, "evidence_index");
                // Profiles are accepted in two shapes: a single component_function_profile object,
                // or a component_function_profiles array. If a response contains both, every
                // profile from both is appended.
                if (root.TryGetProperty("component_function_profile", out var profile) && profile.ValueKind == JsonValueKind.Object) componentFunctionProfiles.Add(profile.Clone());
                AddArray(componentFunctionProfiles, root, "component_function_profiles");
                foreach (var fact in ReadArray(root, "missing_facts")) missingFacts.Add(fact.Clone());
                // This is reached only after all arrays were read, so a result that throws
                // part-way is reported as a parse failure rather than as covered.
                coveredParts.Add(result.ComponentId);
            } catch (Exception ex) {
                documentErrors.Add(new { scope = "part", file = result.ComponentId, ErrorMessage = $"component JSON parse failed: {ex.Message}" });
            }
        }

        // The counts include functional-group units from the file as well as the component units.
        // For example, 2 functional_group units plus 5 feature units give functional_group=2,
        // feature=5, part=0, interface=0.
        var localUnitCoverageCounts = CountLocalUnitAnchorTypes(localSemanticUnits);
        // This check runs over plans, not results, so it also catches plans that have no result at
        // all. A result with empty output was already reported above, so that component ends up
        // with two error entries: the empty-output message and this one.
        foreach (var plan in plans.Where(p => !coveredParts.Contains(p.ComponentId))) documentErrors.Add(new { scope = "part", file = plan.ComponentId, ErrorMessage = "component local subgraph was not generated successfully" });

        // The stage order lists functional-group checking before group-internal part checking,
        // matching the knowledge scopes given in functional_group_check and
        // group_internal_part_check. The review_coverage lists are sorted or filtered views over
        // the merged units and covered ids.
        var graph = new {
            schema = "mechanical_semantic_graph_v1",
            graph_stage = "per_component_local_subgraph_collection",
            stages = new {
                order = new[] { DiagnosticFlowTerms.StageFunctionalGroupCheck, DiagnosticFlowTerms.StageGroupInternalPartCheck },
                preconditions = "Functional-group units use assembly_knowledge. Part/feature units generated after group checking use part_knowledge.",
                functional_group_check = new { stage = DiagnosticFlowTerms.StageFunctionalGroupCheck, schema = DiagnosticFlowTerms.KnowledgeScopeAssembly, owns = new[] { "functional_group", "interface" } },
                group_internal_part_check = new { stage = DiagnosticFlowTerms.StageGroupInternalPartCheck, schema = DiagnosticFlowTerms.KnowledgeScopePart, owns = new[] { "part", "feature" } }
            },
            source_structure_graph_ref = structureGraphPath,
            generation_unit = new {
                model_name = Path.GetFileNameWithoutExtension(ReadModelPathFromStructure(structureGraphPath)),
                model_path = ReadModelPathFromStructure(structureGraphPath),
                component_id = "",
                confidence = 0.0,
                uncertain_to_verify = new[] { "per-component local subgraph generation" }
            },
            nodes,
            edges,
            measurements,
            review_coverage = new {
                summary = "Coverage audit for per-component local subgraph generation.",
                required_anchor_types = new[] { "part", "feature", "interface", "functional_group" },
                reviewed_top_level_component_ids = coveredParts.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
                reviewed_functional_group_ids = functionalGroupIds,
                reviewed_local_feature_anchor_ids = LocalUnitAnchorIds(localSemanticUnits, "feature"),
                reviewed_local_interface_anchor_ids = LocalUnitAnchorIds(localSemanticUnits, "interface"),
                reviewed_local_functional_group_anchor_ids = LocalUnitAnchorIds(localSemanticUnits, "functional_group"),
                review_errors = documentErrors,
                counts_by_required_anchor_type = new {
                    part = localUnitCoverageCounts.GetValueOrDefault("part"),
                    feature = localUnitCoverageCounts.GetValueOrDefault("feature"),
                    @interface = localUnitCoverageCounts.GetValueOrDefault("interface"),
                    functional_group = localUnitCoverageCounts.GetValueOrDefault("functional_group")
                }
            },
            local_semantic_units = localSemanticUnits,
            local_subgraphs = localSubgraphs,
            component_function_profiles = componentFunctionProfiles,
            uncertain_roles = uncertainRoles,
            missing_facts = missingFacts,
            evidence_index = evidenceIndex
        };
        // The anonymous member is declared as @interface only because interface is a C# keyword;
        // the serializer writes it as "interface".
        return JsonSerializer.Serialize(graph, JsonOptions.Default);
    }

    /// <summary>
    /// Gathers the distinct group_id values across all plans and returns them sorted
    /// case-insensitively. Plans whose context has no groups array are skipped, as are non-object
    /// entries and blank ids. For example, "FG_2", "fg_2" and "FG_1" yield ["FG_1", "FG_2"],
    /// keeping whichever casing of the duplicate was seen first.
    /// </summary>
    private static List<string> FunctionalGroupIdsForPlans(IReadOnlyList<ComponentPromptPlan> plans) {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var plan in plans) {
            // A missing "groups" key or a non-array value fails the type pattern, so the plan
            // contributes nothing rather than throwing.
            if (plan.FunctionalGroupContext["groups"] is not JsonArray groups) continue;
            foreach (var group in groups.OfType<JsonObject>()) {
                var id = NodeString(group, "group_id");
                if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
            }
        }
        return ids.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Writes the raw per-component outputs next to the plan list as local_subgraph_collection_v1,
    /// one record per result in results order. This records what each component returned, whatever
    /// its status.
    /// </summary>
    private static string BuildLocalSubgraphCollection(IReadOnlyList<ComponentPromptPlan> plans, IReadOnlyList<ComponentAiResult> results) {
        var records = results.Select(result => {
            object? localSubgraph = null;
            if (!string.IsNullOrWhiteSpace(result.LocalSubgraphJson)) {
                try {
                    // Deserializing to JsonElement yields an element that does not depend on a
                    // disposable document, so it can safely be kept in the record.
                    localSubgraph = JsonSerializer.Deserialize<JsonElement>(result.LocalSubgraphJson);
                } catch {
                    localSubgraph = null;
                }
            }
            return new {
                component_id = result.ComponentId,
                instance_name = result.InstanceName,
                display_name = result.DisplayName,
                status = result.Status,
                message = result.Message,
                prompt_path = result.PromptPath,
                enriched_prompt_path = result.EnrichedPromptPath,
                local_subgraph = localSubgraph
            };
        }).ToList();
        // components lists every plan, including ones without a result. outputs lists every
        // result, so the two arrays can differ in length and order.
        return JsonSerializer.Serialize(new {
            schema = "local_subgraph_collection_v1",
            source = "per_component_ai",
            components = plans.Select(p => new {
                component_id = p.ComponentId,
                instance_name = p.InstanceName,
                display_name = p.DisplayName,
                adjacent_component_ids = p.AdjacentComponentIds
            }),
            outputs = records
        }, JsonOptions.Default);
    }

    /// <summary>
    /// Renders one section per result: a heading with component id and display name, then Status.
    /// Message, Prompt and Enriched prompt lines appear only when their value is non-blank.
    /// </summary>
    private static string BuildPerComponentInterpretationMarkdown(IReadOnlyList<ComponentAiResult> results) {
        var sb = new StringBuilder();
        sb.AppendLine("# Per-component Local Subgraph Generation");
        sb.AppendLine();
        foreach (var result in results) {
            sb.AppendLine($"## {result.ComponentId} {result.DisplayName}");
            sb.AppendLine();
            sb.AppendLine($"- Status: {result.Status}");
            if (!string.IsNullOrWhiteSpace(result.Message)) sb.AppendLine($"- Message: {result.Message}");
            if (!string.IsNullOrWhiteSpace(result.PromptPath)) sb.AppendLine($"- Prompt: `{result.PromptPath}`");
            if (!string.IsNullOrWhiteSpace(result.EnrichedPromptPath)) sb.AppendLine($"- Enriched prompt: `{result.EnrichedPromptPath}`");
            sb.AppendLine();
            // The model's response is appended verbatim. Any Markdown it contains, such as its
            // fenced JSON block, renders as part of the report.
            if (!string.IsNullOrWhiteSpace(result.ResponseText)) {
                sb.AppendLine(result.ResponseText);
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }
}
