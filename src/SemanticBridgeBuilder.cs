/*
 * Builds the set of files handed to a language model from one or more section-view sketch reports
 * and a JSON array of structural evidence reports. WriteArtifacts treats the first section view as
 * primary: its sketch alone supplies the bounds, the per-edge nodes, the 6 by 4 patch grid and the
 * SVG render. Every view feeds the audit, the local candidates, the per-view facts and the fusion
 * evidence. These pieces and the fixed policy and contract dictionaries are gathered into one
 * anonymous structure object, which is serialized into structure_graph.json, wrapped again in
 * semantic_bridge_package.json, and embedded, possibly cut short, at the end of prompt.md. The Get
 * helpers at the bottom read JSON leniently, turning absent or mistyped properties into empty
 * values instead of throwing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Holds no state: every member is static and works only on its arguments and the report files it
/// reads, so its methods can be called in any order.
/// </summary>
internal static class SemanticBridgeBuilder
{
    /// <summary>
    /// Writes seven files into outputDir and returns their paths together with the audit and the
    /// prompt text. outputDir must already exist, because File.WriteAllText does not create
    /// directories. Section ids must be distinct ignoring case, because section_reports is built
    /// with ToDictionary using OrdinalIgnoreCase, and a duplicate key throws before any file is
    /// written.
    /// </summary>
    public static BridgeArtifact WriteArtifacts(string assemblyPath, string outputDir, List<SectionViewReport> sectionViews, JsonElement structuralEvidenceRoot, string structuralEvidencePath, UserDiagnosticContext userContext)
    {
        // Rejects an empty list before any file is touched, since index 0 is read on the next line
        // and again inside BuildSemanticFusionEvidence.
        if (sectionViews.Count == 0) throw new InvalidOperationException("At least one section view is required.");
        var primary = sectionViews[0];
        var sketch = primary.Report.SketchGraph;
        // Bounds come from the primary sketch only. Edges of secondary views never affect
        // normalization, patches or the render; they appear only in per-view facts, the audit
        // totals and the local candidates.
        var bounds = Bounds.FromEdges(sketch.Edges);
        // Each edge node is normalized against the bounds just computed from the same edge list,
        // so every primary edge lies inside that frame.
        var edgeNodes = sketch.Edges.Select(e => BuildEdgeNode(e, bounds)).ToList();
        // Six columns by four rows gives 24 patches, patch_r0_c0 to patch_r3_c5. The same list
        // goes into structure_graph.json, patch_map.json and the SVG, so a patch id the model
        // cites means the same cell in all three.
        var patches = BuildPatches(sketch, bounds, 6, 4);
        // The audit is computed once and the same object goes into the structure,
        // self_evolution_audit.json and the returned BridgeArtifact, so all three carry identical
        // reasons and confidence.
        var audit = Audit(sectionViews, structuralEvidenceRoot);
        // Candidates span every section view and the structural evidence, not just the primary
        // sketch; see BuildLocalFeatureCandidates for the three kinds it emits.
        var localCandidates = BuildLocalFeatureCandidates(sectionViews, structuralEvidenceRoot);
        var sectionFacts = sectionViews.Select(v => BuildSectionViewFacts(v)).ToList();
        // This step reads report files from disk. A report that exists but holds malformed JSON
        // throws here, before any output file is written.
        var semanticFusionEvidence = BuildSemanticFusionEvidence(sectionViews);
        var sectionPolicy = BuildSectionPolicy();
        var processSemanticInferencePrinciples = BuildProcessSemanticInferencePrinciples();
        // graphContract is embedded in structure and also written on its own, so both copies come
        // from this single instance.
        var graphContract = BuildMechanicalSemanticGraphContract();
        var knowledgeRetrievalTargets = BuildKnowledgeRetrievalTargets();
        // The JSON key names come from these anonymous-type property names, subject to any naming
        // policy JsonOptions.Default sets. The Select calls under graph are deferred, so they run
        // again each time structure is serialized: once for structure_graph.json, once inside the
        // package, and once in BuildPrompt.
        var structure = new
        {
            schema = "brep_semantic_bridge_v1",
            source = new
            {
                assembly_path = assemblyPath,
                primary_report_path = primary.ReportPath,
                section_reports = sectionViews.ToDictionary(v => v.Id, v => v.ReportPath, StringComparer.OrdinalIgnoreCase),
                structural_evidence_path = structuralEvidencePath,
                sketch_schema = sketch.Schema,
                sketch_source = sketch.Source
            },
            user_product_context = new
            {
                product_description = userContext.ProductDescription,
                purchased_component_hints = userContext.PurchasedComponentHints,
                part_function_profile = userContext.PartFunctionProfile,
                note = "User-supplied product description is functional context for LLM interpretation. User-supplied purchased component hints are exact complete component or file names; matching components are assembly_context_only and not part-design diagnostic targets."
            },
            summary = new
            {
                edge_count = sketch.Edges.Count,
                region_count = sketch.Regions.Count,
                relation_count = sketch.Relations.Count,
                path_count = sketch.Paths.Count,
                loop_count = sketch.Loops.Count,
                units = sketch.Source.Units,
                bounds = bounds.ToDto(),
                owners = sketch.Edges.Select(e => e.Owner).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList(),
                roles = sketch.Edges.Select(e => e.Role).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList(),
                relation_type_counts = sketch.Relations.GroupBy(r => r.Type).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase)
            },
            semantic_fusion_evidence = semanticFusionEvidence,
            section_policy = sectionPolicy,
            self_evolution_audit = audit,
            process_semantic_inference_principles = processSemanticInferencePrinciples,
            knowledge_retrieval_targets = knowledgeRetrievalTargets,
            local_candidate_subgraphs = localCandidates,
            section_views = sectionFacts,
            graph = new
            {
                edges = edgeNodes,
                regions = sketch.Regions.Select(r => new { id = r.Id, owner = r.Owner, role = r.Role, loop_refs = r.LoopRefs }),
                paths = sketch.Paths.Select(p => new { id = p.Id, edge_refs = p.EdgeRefs }),
                relations = sketch.Relations.Select(r => new { type = r.Type, a = r.A, b = r.B }),
                dimensions = sketch.Dimensions.Select(d => new { kind = d.Kind, value = d.Value })
            },
            structural_facts = ExtractStructuralFacts(structuralEvidenceRoot),
            patches,
            mechanical_semantic_graph_contract = graphContract,
            prompt_contract = new
            {
                goal = "Convert B-rep-derived structural facts into a grounded mechanical semantic graph, then explain the likely mechanical structure and function.",
                constraints = "Only use facts present in this JSON. Every semantic node, edge, measurement, and local subgraph must cite supporting edges, regions, patches, components, cylinder faces, or relations. Mark uncertain claims explicitly.",
                required_output_blocks = new[]
                {
                    "mechanical_semantic_graph_v1",
                    "short_model_identity",
                    "main_components_and_roles",
                    "important_contacts_or_fits",
                    "removal_or_assembly_related_features",
                    "uncertain_or_missing_information",
                    "brep_extractable_rule_candidates",
                    "self_evolution_request_v1"
                }
            }
        };
        // The file names are fixed, so running again into the same directory overwrites the
        // earlier artifacts.
        var structureGraphPath = Path.Combine(outputDir, "structure_graph.json");
        var patchMapPath = Path.Combine(outputDir, "patch_map.json");
        var renderPath = Path.Combine(outputDir, "render.svg");
        var llmInputPath = Path.Combine(outputDir, "semantic_bridge_package.json");
        var promptPath = Path.Combine(outputDir, "prompt.md");
        var auditPath = Path.Combine(outputDir, "self_evolution_audit.json");
        var graphContractPath = Path.Combine(outputDir, "mechanical_semantic_graph_contract.json");
        // UTF8Encoding(false) writes UTF-8 without a byte-order mark. Every artifact uses it,
        // which keeps the Chinese text in names and instructions intact.
        File.WriteAllText(structureGraphPath, JsonSerializer.Serialize(structure, JsonOptions.Default), new UTF8Encoding(false));
        // patch_map.json repeats the patches and bounds on their own, so a consumer can resolve
        // patch ids without loading the whole structure.
        File.WriteAllText(patchMapPath, JsonSerializer.Serialize(new { schema = "brep_patch_map_v1", bounds = bounds.ToDto(), patches }, JsonOptions.Default), new UTF8Encoding(false));
        // The render receives the same bounds and patch list as the structure, so the grid drawn
        // in the SVG matches the patch ids in the JSON.
        File.WriteAllText(renderPath, RenderSvg(sketch, bounds, patches), new UTF8Encoding(false));
        File.WriteAllText(auditPath, JsonSerializer.Serialize(audit, JsonOptions.Default), new UTF8Encoding(false));
        File.WriteAllText(graphContractPath, JsonSerializer.Serialize(graphContract, JsonOptions.Default), new UTF8Encoding(false));
        // The package points to render.svg and to the contract file by path. The contract is also
        // carried inside structure, and user context appears both here and inside structure, where
        // it carries an extra note.
        var pkg = new
        {
            schema = "brep_llm_input_v1",
            instruction = "You are a mechanical design expert. Convert the model into mechanical_semantic_graph_v1 using only the B-rep-derived structure graph, semantic fusion evidence, images, and patch map. Return concise Chinese explanations and cite ids.",
            render_svg = renderPath,
            mechanical_semantic_graph_contract_path = graphContractPath,
            user_product_context = new
            {
                product_description = userContext.ProductDescription,
                purchased_component_hints = userContext.PurchasedComponentHints,
                part_function_profile = userContext.PartFunctionProfile
            },
            process_semantic_inference_principles = processSemanticInferencePrinciples,
            structure
        };
        // Written after the render and contract files, so the paths it names already exist on disk
        // once this file exists.
        File.WriteAllText(llmInputPath, JsonSerializer.Serialize(pkg, JsonOptions.Default), new UTF8Encoding(false));
        // The prompt serializes the in-memory structure again instead of reading
        // structure_graph.json back, so the two hold the same content up to the truncation limit
        // in BuildPrompt.
        var prompt = BuildPrompt(assemblyPath, structure, renderPath, userContext);
        File.WriteAllText(promptPath, prompt, new UTF8Encoding(false));
        // Returns the seven paths plus the audit and prompt text, so callers can use them without
        // reading the files back.
        return new BridgeArtifact
        {
            StructureGraphPath = structureGraphPath,
            PatchMapPath = patchMapPath,
            RenderSvgPath = renderPath,
            LlmInputPath = llmInputPath,
            PromptPath = promptPath,
            MechanicalSemanticGraphContractPath = graphContractPath,
            SelfEvolutionAuditPath = auditPath,
            Audit = audit,
            PromptText = prompt
        };
    }

    /// <summary>
    /// Fixed dictionary with two rule sets, one for machined versus unmachined surfaces and one for
    /// casting inference. It is embedded in structure and again at the top level of the package.
    /// The prompt's rule about citing the process semantic inference principle refers to these
    /// entries.
    /// </summary>
    private static Dictionary<string, object?> BuildProcessSemanticInferencePrinciples()
    {
        return new Dictionary<string, object?>
        {
            ["schema"] = "process_semantic_inference_principles_v1",
            ["purpose"] = "Provide conservative, B-rep-grounded process-role assumptions before matching design-taboo knowledge chunks.",
            ["machined_vs_unmachined_surface"] = new Dictionary<string, object?>
            {
                ["core_principle"] = "Treat machining-surface semantics as evidence-grounded candidates only. Surfaces involved in contact, locating, fit, sealing, support, or relative motion may be machined-surface candidates; unrelated surrounding outer surfaces or allowance areas may be unmachined-surface candidates.",
                ["partial_contact_rule"] = "When only a local patch on a larger face has functional contact, mark only that contact patch as a machined-surface candidate and keep the surrounding non-contact region separate.",
                ["high_confidence_evidence"] = new[] {
                    "assembly_contact_or_clearance_relation",
                    "mating_face_pair",
                    "coincident_or_near_coplanar_contact_patch",
                    "bolt_or_pin_connection_nearby",
                    "seal_or_bearing_or_cover_interface",
                    "face_area_ratio_between_contact_patch_and_surrounding_surface"
                },
                ["confidence_policy"] = "High confidence requires assembly contact, PMI, roughness, or process annotation. Geometry-only proximity is medium or low confidence."
            },
            ["casting_part_inference"] = new Dictionary<string, object?>
            {
                ["core_principle"] = "Treat casting semantics as a candidate only when part complexity, manufacturability, local machining need, and shell/rib/boss/cavity evidence support it.",
                ["typical_part_names"] = new[] { "housing", "case", "cover", "base", "bracket", "shell", "support" },
                ["high_confidence_evidence"] = new[] {
                    "material_or_process_label",
                    "bom_or_component_name",
                    "thin_wall_or_shell_structure",
                    "large_irregular_outer_surface",
                    "ribs_or_stiffeners",
                    "bosses_around_holes",
                    "local_machined_pads_on_rough_body",
                    "complex_internal_cavity"
                },
                ["negative_defaults"] = new[] { "shaft", "sleeve", "gear", "bearing", "spacer", "ring", "fastener" },
                ["confidence_policy"] = "High confidence requires material, BOM/name, or process annotation. Geometry-only shell complexity is medium confidence. Shafts, sleeves, gears, rings, and fasteners are not casting candidates unless explicit evidence exists."
            }
        };
    }

    /// <summary>
    /// Fixed dictionary of five retrieval targets. Each primary_view value is one of the twelve
    /// taxonomy ids listed in the contract and twice in BuildPrompt, so renaming a view here means
    /// changing those lists as well.
    /// </summary>
    private static Dictionary<string, object?> BuildKnowledgeRetrievalTargets()
    {
        return new Dictionary<string, object?>
        {
            ["schema"] = "mechanical_semantic_retrieval_targets_v1",
            ["purpose"] = "Split retrieval guidance: part/feature units retrieve the part-design knowledge library, while interface/functional_group units retrieve the assembly/function-group knowledge library. These are not rule ids and must not be copied into retrieval_sentence.",
            ["targets"] = new object[]
            {
                new Dictionary<string, object?>
                {
                    // Only the surface_role_boundary target carries role_definition, and only the
                    // first two carry must_measure_or_estimate, so readers of this JSON must treat
                    // those keys as optional.
                    ["primary_view"] = "part_local_shape",
                    ["semantic_focus"] = "local bosses, steps, flanges, holes, ribs, wall thickness transitions, rounded or sharp transitions, and local material allowance features",
                    ["must_find_roles"] = new[] { "host_part_or_component", "local_feature", "adjacent_boundary_or_transition", "functional_surface_if_any" },
                    ["must_measure_or_estimate"] = new[] { "diameter_or_width_or_height_when_available", "local_margin_or_step_height_when_available", "relative_size_relation_when available", "uncertain_or_missing_measurements" },
                    ["brep_evidence"] = new[] { "FeatureGraph feature ids", "ComponentEvidencePackage component ownership", "section-view local boundaries", "assembly face/contact refs when available", "standard and section images" }
                },
                new Dictionary<string, object?>
                {
                    ["primary_view"] = "surface_role_boundary",
                    ["semantic_focus"] = "machined and unmachined surface boundaries, contact pads, mating surfaces, locating surfaces, register surfaces, and surrounding rough or nonfunctional surfaces",
                    ["role_definition"] = "In the current project convention, a machined face is first inferred from a face or local patch that contacts or mates with another part; non-contact surrounding body surface is only an unmachined candidate.",
                    ["must_find_roles"] = new[] { "host_body", "local_contact_face_as_machined_face_candidate", "surrounding_unmachined_surface_candidate", "raised_boss_or_step" },
                    ["must_measure_or_estimate"] = new[] { "assembly_contact_or_mate_face_pair", "contact_patch_area_or_edge_span", "surrounding_surface_area_or_span", "step_height_between_local_face_and_surrounding_surface", "coplanar_or_near_coplanar_status" },
                    ["brep_evidence"] = new[] { "contact relations as primary machined-face evidence", "mate/contact face ownership", "coplanar or near-coplanar face/edge relations", "adjacent outer boundary edges", "local feature candidate subgraphs", "section patch ownership and roles" }
                },
                new Dictionary<string, object?>
                {
                    ["primary_view"] = "assembly_contact_fit",
                    ["semantic_focus"] = "contacts, fits, coaxial relations, locating relations, fastening interfaces, bearing or shaft interfaces, and assembly clearances",
                    ["must_find_roles"] = new[] { "component_a", "component_b", "contact_or_fit_surface", "locating_or_supporting_role" },
                    ["brep_evidence"] = new[] { "ComponentEvidencePackage contact ids", "AssemblyFaceContacts", "StructuralFaultProbe contact facts", "section-view contact or adjacency relations", "visible image evidence" }
                },
                new Dictionary<string, object?>
                {
                    ["primary_view"] = "disassembly_maintenance_access",
                    ["semantic_focus"] = "assembly and maintenance accessibility, removal paths, blocked fasteners or covers, tool clearance, external openings, and service sequence constraints",
                    ["must_find_roles"] = new[] { "target_part_or_fastener", "access_direction", "blocking_part_or_surface", "available_gap_or_opening" },
                    ["brep_evidence"] = new[] { "outside-adjacent section edges", "standard views", "section images", "component ownership", "assembly contact or enclosure facts" }
                },
                new Dictionary<string, object?>
                {
                    ["primary_view"] = "load_strength_stiffness",
                    ["semantic_focus"] = "thin walls, ribs, supports, stress concentration candidates, unsupported overhangs, abrupt thickness changes, and stiffness paths",
                    ["must_find_roles"] = new[] { "load_bearing_body", "rib_or_support_feature", "weak_transition_or_thin_wall_candidate", "adjacent_constraint_or_force_path_if_known" },
                    ["brep_evidence"] = new[] { "FeatureGraph grouped features", "section geometry", "part images", "component category and review scope" }
                }
            }
        };
    }

    /// <summary>
    /// Relies on a non-empty list, which WriteArtifacts ensures. The primary report is read twice:
    /// once in full under primary, and again as the first summary entry of section_views, because
    /// sectionViews still contains it.
    /// </summary>
    private static Dictionary<string, object?> BuildSemanticFusionEvidence(List<SectionViewReport> sectionViews)
    {
        var primary = sectionViews[0];
        return new Dictionary<string, object?>
        {
            ["schema"] = "mechanical_semantic_fusion_evidence_bridge_v1",
            ["purpose"] = "Carry the Agent4 semantic fusion contract into the AI semantic step. This is evidence and schema guidance only; it is not final diagnosis and does not contain retrieved rule ids.",
            ["primary_report_path"] = primary.ReportPath,
            ["primary"] = ReadSectionSemanticFusionEvidence(primary.ReportPath, includeFullEvidence: true),
            ["section_views"] = sectionViews.Select(v => new Dictionary<string, object?>
            {
                ["id"] = v.Id,
                ["guide_axis"] = v.GuideAxis,
                ["report_path"] = v.ReportPath,
                ["evidence"] = ReadSectionSemanticFusionEvidence(v.ReportPath, includeFullEvidence: false)
            }).ToList()
        };
    }

    /// <summary>
    /// Reads one section report from disk. A missing file is not an error: the result then holds
    /// only the path, the detail label and missing=true, with no summary block. A file that exists
    /// but is not valid JSON makes JsonDocument.Parse throw, and the exception propagates to the
    /// caller.
    /// </summary>
    private static Dictionary<string, object?> ReadSectionSemanticFusionEvidence(string reportPath, bool includeFullEvidence)
    {
        // evidence_detail records which mode built the entry, so a consumer can tell a full
        // primary entry from a secondary summary without checking which keys are present.
        var result = new Dictionary<string, object?>
        {
            ["report_path"] = reportPath,
            ["evidence_detail"] = includeFullEvidence ? "full_primary_brep_semantic_evidence" : "secondary_view_summary_only"
        };
        if (!File.Exists(reportPath))
        {
            result["missing"] = true;
            return result;
        }

        // The document is disposed when the method returns, so any element kept in result must be
        // cloned first; AddJsonPropertyIfPresent does that.
        using var doc = JsonDocument.Parse(File.ReadAllText(reportPath));
        var root = doc.RootElement;
        // Full mode copies eleven heavy sections from the root. Secondary views get only
        // ImageExport, SectionImagePlan and the counts below.
        if (includeFullEvidence)
        {
            AddJsonPropertyIfPresent(result, root, "DocumentKind");
            AddJsonPropertyIfPresent(result, root, "Path");
            AddJsonPropertyIfPresent(result, root, "FeatureGraph");
            AddJsonPropertyIfPresent(result, root, "SemanticFusionContract");
            AddJsonPropertyIfPresent(result, root, "AssemblyComponents");
            AddJsonPropertyIfPresent(result, root, "AssemblyFaces");
            AddJsonPropertyIfPresent(result, root, "ComponentEvidencePackages");
            AddJsonPropertyIfPresent(result, root, "PartImagePlan");
            AddJsonPropertyIfPresent(result, root, "ComponentContextImagePlan");
            AddJsonPropertyIfPresent(result, root, "AssemblyFaceContacts");
            AddJsonPropertyIfPresent(result, root, "AssemblyMates");
        }
        AddJsonPropertyIfPresent(result, root, "ImageExport");
        AddJsonPropertyIfPresent(result, root, "SectionImagePlan");
        // The counts are computed from the parsed root in both modes, so a secondary entry still
        // reports feature and contact totals even though those arrays are not copied. Each count
        // is 0 when its path is missing or is not an array.
        result["summary"] = new Dictionary<string, object?>
        {
            ["feature_count"] = CountArray(root, "FeatureGraph", "Features"),
            ["feature_relation_count"] = CountArray(root, "FeatureGraph", "Relations"),
            ["component_count"] = CountArray(root, "AssemblyComponents"),
            ["component_evidence_package_count"] = CountArray(root, "ComponentEvidencePackages"),
            ["part_image_plan_count"] = CountArray(root, "PartImagePlan"),
            ["assembly_face_contact_count"] = CountArray(root, "AssemblyFaceContacts")
        };
        return result;
    }

    /// <summary>
    /// The property lookup is case-sensitive, since TryGetProperty compares ordinally, and the key
    /// in target keeps the source spelling. Clone detaches the value from its JsonDocument, so it
    /// stays usable after that document is disposed.
    /// </summary>
    private static void AddJsonPropertyIfPresent(Dictionary<string, object?> target, JsonElement root, string propertyName)
    {
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(propertyName, out var value))
            target[propertyName] = value.Clone();
    }

    /// <summary>
    /// Returns the length of a top-level array property. It returns 0 when the root is not an
    /// object, the property is missing, or the property holds anything other than an array, JSON
    /// null included.
    /// </summary>
    private static int CountArray(JsonElement root, string propertyName)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Array)
            return 0;
        return value.GetArrayLength();
    }

    /// <summary>
    /// Two-level variant for paths such as FeatureGraph.Features. It returns 0, without throwing,
    /// when FeatureGraph is missing or is not an object.
    /// </summary>
    private static int CountArray(JsonElement root, string objectPropertyName, string arrayPropertyName)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(objectPropertyName, out var obj) || obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(arrayPropertyName, out var value) || value.ValueKind != JsonValueKind.Array)
            return 0;
        return value.GetArrayLength();
    }

    /// <summary>
    /// Fixed skeleton of the graph the model must return. It is written alone to
    /// mechanical_semantic_graph_contract.json and also embedded in structure. Pipe-separated
    /// strings list the allowed values of a field, each array holds one sample item, and the 0.0
    /// entries show where a confidence number goes.
    /// </summary>
    private static Dictionary<string, object?> BuildMechanicalSemanticGraphContract()
    {
        return new Dictionary<string, object?>
        {
            ["schema"] = "mechanical_semantic_graph_v1",
            ["model_identity"] = new Dictionary<string, object?>
            {
                ["name"] = "string",
                ["source_assembly_path"] = "string",
                ["likely_equipment_type"] = "string",
                ["confidence"] = 0.0,
                ["evidence"] = new[] { "component/edge/region/relation ids" }
            },
            ["nodes"] = new[]
            {
                new Dictionary<string, object?>
                {
                    // type is the coarse node class and semantic_type the mechanical meaning; both
                    // are picked from the listed alternatives.
                    ["id"] = "node_id",
                    ["type"] = "part|feature|face_region|interface|process_role|functional_role|missing_or_uncertain",
                    ["semantic_type"] = "cast_housing|end_cover|machined_register|local_machined_face|surrounding_unmachined_surface|raised_boss|tool_gap|ejector_port|unknown",
                    ["name"] = "human readable Chinese name",
                    ["source_refs"] = new[] { "component names, edge ids, region ids, patch ids, face ids" },
                    ["confidence"] = 0.0,
                    ["evidence"] = "short explanation grounded in B-rep facts"
                }
            },
            ["edges"] = new[]
            {
                new Dictionary<string, object?>
                {
                    // from and to hold node ids, so each graph edge links two entries of the nodes
                    // list above.
                    ["id"] = "edge_id",
                    ["type"] = "contacts|fits_with|coaxial_with|contains|adjacent_to|outside_accessible|supports|locates|is_machined_candidate_of|is_cast_candidate_of|has_boundary_step|missing_required_relation",
                    ["from"] = "node_id",
                    ["to"] = "node_id",
                    ["source_refs"] = new[] { "relation ids or edge/face refs" },
                    ["confidence"] = 0.0,
                    ["evidence"] = "short explanation grounded in B-rep facts"
                }
            },
            ["measurements"] = new[]
            {
                new Dictionary<string, object?>
                {
                    // The units alternatives include model_units and unknown, because a
                    // measurement taken from sketch data is not always in millimetres.
                    ["id"] = "measurement_id",
                    ["type"] = "radius|diameter|axial_span|radial_margin|gap_width|step_height|area_ratio|unknown_threshold",
                    ["value"] = "number or null",
                    ["units"] = "mm|model_units|unitless|unknown",
                    ["source_refs"] = new[] { "dimension ids, cylinder faces, edges, patches" },
                    ["confidence"] = 0.0
                }
            },
            ["local_subgraphs"] = new[]
            {
                new Dictionary<string, object?>
                {
                    // These twelve primary_view ids must match the lists written in BuildPrompt
                    // and the views used in BuildKnowledgeRetrievalTargets.
                    ["id"] = "subgraph_id",
                    ["pattern_type"] = "casting_boss_register_interface|machined_unmachined_surface_boundary|sleeve_removal_access|bearing_support|other",
                    ["primary_view"] = "assembly_contact_fit|disassembly_maintenance_access|drawing_annotation_requirement|feature_pattern|load_strength_stiffness|locating_limit_datum|motion_interference_dof|operation_safety_environment|part_local_shape|surface_role_boundary|system_function_condition|transmission_standard_parameters",
                    ["secondary_views"] = new[] { "optional diagnostic view ids" },
                    ["retrieval_sentence"] = "neutral Chinese fact sentence for knowledge retrieval; no rule id and no fault judgement words",
                    ["inferred_functions"] = new[] { "assembly, locating, support, sealing, machining, maintenance, or motion functions inferred from evidence" },
                    ["inferred_attributes"] = new[]
                    {
                        new Dictionary<string, object?>
                        {
                            // The attribute names listed here are the same as those under
                            // local_semantic_units, so one attribute record format serves both
                            // subgraphs and units.
                            ["name"] = "machined_surface_candidate|unmachined_surface_candidate|locating_face_candidate|contact_face_candidate|tool_access_limited|other",
                            ["value"] = true,
                            ["confidence"] = 0.0,
                            ["reason"] = "short evidence-grounded reason; no final fault judgement",
                            ["source_image_names"] = new[] { "exact image names used for this inference" },
                            ["source_brep_refs"] = new[] { "face/feature/component refs used for this inference" },
                            ["source_relation_refs"] = new[] { "contact/mate/relation refs used for this inference" }
                        }
                    },
                    ["retrieval_fact_tags"] = new[] { "stable model-side fact tags aligned with knowledge required_model_facts; no rule ids" },
                    ["retrieval_relations"] = new[] { "human-readable local relations used for retrieval" },
                    ["image_evidence_names"] = new[] { "exact image names or image plan ids that support this local subgraph" },
                    ["image_observations"] = new[]
                    {
                        new Dictionary<string, object?>
                        {
                            // The sample image name shows the path-like format, folder then
                            // component then view; BuildPrompt's first JSON block uses the same
                            // sample.
                            ["image_name"] = "component_contexts/component_13/isometric",
                            ["observation"] = "what this image shows",
                            ["supports"] = new[] { "role or inferred attribute name" },
                            ["confidence"] = 0.0
                        }
                    },
                    ["node_ids"] = new[] { "node_id" },
                    ["edge_ids"] = new[] { "edge_id" },
                    ["measurement_ids"] = new[] { "measurement_id" },
                    ["roles"] = new[] { "semantic roles grounded by this subgraph" },
                    ["retrieval_keywords"] = new[] { "Chinese and English keywords for knowledge-base retrieval" },
                    ["confidence"] = 0.0,
                    ["evidence"] = new[] { "edge/region/patch/component/relation ids" },
                    ["reason"] = "why this subgraph is suitable for matching a knowledge chunk"
                }
            },
            ["local_semantic_units"] = new[]
            {
                new Dictionary<string, object?>
                {
                    // linked_subgraph_id ties a retrieval unit to its graph evidence in
                    // local_subgraphs, matching the prompt rule that local_subgraphs hold the
                    // graph evidence for local_semantic_units.
                    ["local_id"] = "unit_id",
                    ["linked_subgraph_id"] = "subgraph_id",
                    ["pattern_type"] = "casting_boss_register_interface|machined_unmachined_surface_boundary|sleeve_removal_access|bearing_support|other",
                    ["primary_view"] = "same taxonomy id used by the knowledge index",
                    ["secondary_views"] = new[] { "optional diagnostic view ids" },
                    ["retrieval_sentence"] = "one neutral Chinese fact sentence. This is the primary retrieval unit.",
                    ["retrieval_chain"] = new Dictionary<string, object?>
                    {
                        ["geometric_fact_for_retrieval"] = "human-readable geometric fact generalized for retrieval; no coordinates or raw ids",
                        ["mechanical_role"] = "mechanical role inferred from the geometry, such as internal machined surface, locating boss, contact pad, maintenance opening",
                        ["process_assembly_maintenance_semantics"] = "manufacturing, assembly, disassembly, maintenance, strength, locating, or motion semantics used for retrieval"
                    },
                    ["retrieval_semantic_roles"] = new[] { "retrieval-only semantic role labels; no raw B-rep ids" },
                    ["inferred_functions"] = new[] { "component or local feature functions inferred for retrieval" },
                    ["inferred_attributes"] = new[]
                    {
                        new Dictionary<string, object?>
                        {
                            // Same attribute record as in local_subgraphs, with image, B-rep and
                            // relation sources kept apart so a later step can reload each kind of
                            // evidence separately.
                            ["name"] = "machined_surface_candidate|unmachined_surface_candidate|locating_face_candidate|contact_face_candidate|tool_access_limited|other",
                            ["value"] = true,
                            ["confidence"] = 0.0,
                            ["reason"] = "short evidence-grounded reason; no final fault judgement",
                            ["source_image_names"] = new[] { "exact image names used for this inference" },
                            ["source_brep_refs"] = new[] { "face/feature/component refs used for this inference" },
                            ["source_relation_refs"] = new[] { "contact/mate/relation refs used for this inference" }
                        }
                    },
                    ["retrieval_fact_tags"] = new[] { "through_hole_candidate, entry_face_inclined, small_local_contact_face, surrounding_large_surface, etc." },
                    ["retrieval_relations"] = new[] { "hole enters inclined surface, local contact face is near-coplanar with surrounding surface, etc." },
                    ["image_evidence_names"] = new[] { "exact image names or image plan ids that support this local semantic unit" },
                    ["image_observations"] = new[]
                    {
                        new Dictionary<string, object?>
                        {
                            // This sample uses the component_highlights folder, while the subgraph
                            // sample uses component_contexts; both image families are named as
                            // evidence in the prompt.
                            ["image_name"] = "component_highlights/component_13/isometric",
                            ["observation"] = "what this image supports",
                            ["supports"] = new[] { "retrieval role, function, or inferred attribute name" },
                            ["confidence"] = 0.0
                        }
                    },
                    ["normalized_measurements"] = new object[]
                    {
                        new Dictionary<string, object?>
                        {
                            // value is null in the template, which serializes as JSON null and
                            // signals that a measurement may have no number.
                            ["name"] = "axis_to_face_angle|step_height|diameter|clearance|area_ratio|other",
                            ["value"] = null,
                            ["unit"] = "mm|deg|unitless|unknown",
                            ["confidence"] = 0.0
                        }
                    },
                    ["fact_bundle"] = new Dictionary<string, object?>
                    {
                        ["geometry_description_for_judgement"] = "concrete geometry description used only after retrieval for verification",
                        ["components"] = new[] { "component names or node ids" },
                        ["roles"] = new[] { "local semantic roles" },
                        ["measurements"] = new[] { "measurement ids and values if available" },
                        ["evidence_refs"] = new[] { "edge/region/patch/component/relation ids" },
                        ["uncertainties"] = new[] { "missing facts that affect final judgement" }
                    },
                    ["dedup_key"] = "stable key for this local unit"
                }
            },
            ["semantic_coverage_audit"] = new Dictionary<string, object?>
            {
                ["purpose"] = "machine-checkable audit proving local semantic units were split by coverage, not collapsed into a few generic descriptions",
                ["candidate_anchor_types"] = new[] { "part", "feature", "interface", "functional_group" },
                ["minimum_rules"] = new[]
                {
                    "Create at least one part-level local unit for every nonstandard component instance whose review_scope is part_design_required.",
                    "Create feature-level local units for supported holes, hole groups, slots, bosses, ribs, steps, shafts, sleeves, pads, machining candidates, locating/contact faces, and tool-access candidates.",
                    "Create interface-level local units for supported contacts, fits, coaxial relations, mate relations, support/locating relations, motion pairs, and clearance/accessibility relations.",
                    "Create functional-group local units for each geometry-derived internal component group or connected mechanism group when evidence supports group-level judgement.",
                    "Do not merge separate physical locations just because they share the same feature type; do merge repeated equivalent features into one group when they share owner, role, dimensions, and relation signature."
                },
                ["covered_part_component_ids"] = new[] { "component ids with at least one local semantic unit" },
                ["covered_feature_anchor_ids"] = new[] { "feature ids or face-group ids covered by feature-level units" },
                ["covered_interface_relation_ids"] = new[] { "contact/mate/relation ids covered by interface-level units" },
                ["covered_functional_group_ids"] = new[] { "internal/component group ids covered by group-level units" },
                ["uncovered_candidate_anchors"] = new[]
                {
                    new Dictionary<string, object?> { ["anchor_type"] = "part|feature|interface|functional_group", ["anchor_id"] = "id from B-rep evidence", ["reason_not_covered"] = "standard/context-only component, duplicate equivalent anchor, insufficient evidence, or intentionally excluded" }
                },
                ["local_unit_count_by_anchor_type"] = new Dictionary<string, object?> { ["part"] = 0, ["feature"] = 0, ["interface"] = 0, ["functional_group"] = 0 }
            },
            ["uncertain_roles"] = new[]
            {
                new Dictionary<string, object?>
                {
                    // Each uncertain role names the facts that would settle it, giving the model a
                    // place to put ambiguity instead of guessing.
                    ["role"] = "string",
                    ["candidate_node_ids"] = new[] { "node_id" },
                    ["why_uncertain"] = "string",
                    ["facts_needed"] = new[] { "specific B-rep or metadata facts" }
                }
            },
            ["missing_facts"] = new[] { "specific missing facts that prevent reliable diagnosis" },
            ["evidence_index"] = new[]
            {
                new Dictionary<string, object?>
                {
                    // kind lists dimension as well as the reference kinds cited elsewhere, so
                    // every cited id can be indexed with its type.
                    ["ref"] = "edge/region/patch/component/face/relation id",
                    ["kind"] = "edge|region|patch|component|face|relation|dimension",
                    ["summary"] = "what this evidence supports"
                }
            }
        };
    }

    /// <summary>
    /// Builds the JSON node for one primary-sketch edge. Only X and Y of the start and end points
    /// are used. chord_length_mm is the straight distance between the endpoints, so an arc edge
    /// reports its chord, not its arc length. Example: start (0,0) and end (30,40) give
    /// chord_length_mm 50 and orientation diagonal_or_curve_chord.
    /// </summary>
    private static object BuildEdgeNode(SketchDrawableEdge edge, Bounds bounds)
    {
        var a = Point2(edge.Start);
        var b = Point2(edge.End);
        // The edge's own box in millimetres, with its corners mapped like start_norm and end_norm.
        var box = Bounds.FromPoints(new[] { a, b });
        // width and height below are differences of the normalized corners, rounded to 6 places,
        // so they are in the same space as start_norm and not in millimetres.
        var boxMin = bounds.Normalize(new[] { box.MinX, box.MinY });
        var boxMax = bounds.Normalize(new[] { box.MaxX, box.MaxY });
        return new
        {
            id = edge.Id,
            source_edge_ids = edge.SourceEdgeIds,
            start_vertex = edge.StartVertex,
            end_vertex = edge.EndVertex,
            start_mm = a,
            end_mm = b,
            start_norm = bounds.Normalize(a),
            end_norm = bounds.Normalize(b),
            owner = edge.Owner,
            role = edge.Role,
            chord_length_mm = Math.Round(Distance(a, b), 4),
            orientation = Orientation(a, b),
            bbox_norm = new { min = boxMin, max = boxMax, width = Math.Round(boxMax[0] - boxMin[0], 6), height = Math.Round(boxMax[1] - boxMin[1], 6) },
            attributes = edge.Attributes
        };
    }

    /// <summary>
    /// Scores how complete the extracted facts are. Each of six possible shortfalls adds one
    /// reason, and confidence is 1 minus 0.14 per reason, floored at 0.25 and rounded to 2 places.
    /// Example: a single view with no contact relations gives 2 reasons and 0.72; five reasons give
    /// 0.30, and six hit the 0.25 floor.
    /// </summary>
    public static SelfEvolutionAudit Audit(List<SectionViewReport> sectionViews, JsonElement structuralEvidenceRoot)
    {
        var reasons = new List<string>();
        var sectionEdgeCount = sectionViews.Sum(v => v.Report.SketchGraph.Edges.Count);
        // Relation types are compared exactly and case-sensitively, so a type spelled Contact
        // would not be counted.
        var contactCount = sectionViews.Sum(v => v.Report.SketchGraph.Relations.Count(r => r.Type == "contact"));
        var outsideAdjacencyCount = sectionViews.Sum(v => v.Report.SketchGraph.Relations.Count(r => r.Type == "adjacent_to_outside"));
        // structuralEvidenceRoot must be a JSON array of reports. Any other kind is treated as no
        // reports, which leaves both the component and cylinder counts at 0 and adds both of those
        // reasons.
        var reports = structuralEvidenceRoot.ValueKind == JsonValueKind.Array ? structuralEvidenceRoot.EnumerateArray().ToList() : new List<JsonElement>();
        var componentCount = reports.Sum(report => GetInt(report, "ComponentCount"));
        // Cylinder faces are counted over every component of every report with no cap, while
        // ExtractStructuralFacts keeps only 12 per component, so this total can exceed what the
        // structure lists.
        var cylinderFaceCount = reports.SelectMany(report => GetArray(report, "Components")).SelectMany(c => GetArray(c, "CylinderFaces")).Count();
        if (sectionViews.Count < 2) reasons.Add("Only one section view is available; non-axisymmetric features, ports, slots, and local access gaps may be missed.");
        if (contactCount == 0) reasons.Add("No contact relations were extracted; fit/contact semantics are weak.");
        if (outsideAdjacencyCount == 0) reasons.Add("No outside-adjacent edges were extracted; external accessibility cannot be evaluated.");
        if (componentCount == 0) reasons.Add("No 3D component facts were extracted.");
        if (cylinderFaceCount == 0) reasons.Add("No cylindrical faces were extracted; sleeve/hole/shaft semantics are weak.");
        // Example: two views with 95 edges in total add this reason, while three or more views
        // never do, whatever the edge count.
        if (sectionEdgeCount > 80 && sectionViews.Count < 3) reasons.Add("The section graph is complex; additional section views are recommended.");
        var actions = new List<string>();
        // Only this action depends on the inputs; the other three are always offered. The four
        // names match the supported_next_actions sample in BuildPrompt.
        if (sectionViews.Count < 3) actions.Add("run_additional_section_views");
        actions.Add("summarize_local_candidate_subgraphs");
        actions.Add("compare_component_outer_radii");
        actions.Add("check_outside_adjacency");
        // NeedsMoreFacts is true as soon as any single reason was added, even when confidence
        // stays high.
        return new SelfEvolutionAudit
        {
            NeedsMoreFacts = reasons.Count > 0,
            Confidence = Math.Round(Math.Max(0.25, 1.0 - reasons.Count * 0.14), 2),
            Reasons = reasons,
            SupportedNextActions = actions,
            CurrentFactCoverage = new Dictionary<string, object?>
            {
                ["section_view_count"] = sectionViews.Count,
                ["edge_count_total"] = sectionEdgeCount,
                ["contact_relation_count_total"] = contactCount,
                ["outside_adjacency_count_total"] = outsideAdjacencyCount,
                ["component_count"] = componentCount,
                ["cylinder_face_count"] = cylinderFaceCount
            }
        };
    }

    /// <summary>
    /// Summarizes one view within its own bounds, computed from that view's edges, unlike the edge
    /// nodes and patches, which use the primary bounds. outer_boundary_edges is a deferred query
    /// that runs each time the structure is serialized. Role matching there is exact and
    /// case-sensitive.
    /// </summary>
    private static object BuildSectionViewFacts(SectionViewReport view)
    {
        var sketch = view.Report.SketchGraph;
        var b = Bounds.FromEdges(sketch.Edges);
        return new
        {
            id = view.Id,
            guide_axis = view.GuideAxis,
            report_path = view.ReportPath,
            view_type = "single_center_or_symmetry_section",
            axis_group_id = view.Report.AxisGroupId,
            section_plane = new
            {
                origin_mm = view.Report.SectionPlane.OriginMm,
                axis_mm = view.Report.SectionPlane.AxisMm,
                plane_normal_mm = view.Report.SectionPlane.PlaneNormalMm,
                u_axis_mm = view.Report.SectionPlane.UAxisMm,
                v_axis_mm = view.Report.SectionPlane.VAxisMm,
                policy = "The section should pass through the model centerline or symmetry plane when available; otherwise use the middle position of the model."
            },
            edge_count = sketch.Edges.Count,
            region_count = sketch.Regions.Count,
            relation_type_counts = sketch.Relations.GroupBy(r => r.Type).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase),
            bounds = b.ToDto(),
            owners = sketch.Edges.Select(e => e.Owner).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList(),
            outer_boundary_edges = sketch.Edges.Where(e => e.Role == "outer_boundary_candidate").Select(e => new
            {
                id = e.Id,
                owner = e.Owner,
                role = e.Role,
                source_edge_ids = e.SourceEdgeIds,
                start_mm = Point2(e.Start),
                end_mm = Point2(e.End),
                orientation = Orientation(Point2(e.Start), Point2(e.End)),
                outside_adjacent = IsEdgeOutsideAdjacent(sketch, e)
            })
        };
    }

    /// <summary>
    /// Fixed policy that declares section evidence disabled, with a default section count of 0 and
    /// no required fields. The prompt's rule against citing section views matches this.
    /// </summary>
    private static Dictionary<string, object?> BuildSectionPolicy()
    {
        return new Dictionary<string, object?>
        {
            ["schema"] = "mechanical_section_policy_disabled_v1",
            ["default_section_count"] = 0,
            ["principle"] = "Section B-rep and section images are disabled. Use assembly/component B-rep, standard images, component highlight images, part-file images, internal component group context images, or computed B-rep checks.",
            ["avoid"] = new[] { "Do not request section images.", "Do not cite section_view_id or section planes.", "Do not use section evidence in fact_bundle." },
            ["required_fact_bundle_fields_when_section_used"] = Array.Empty<string>()
        };
    }

    /// <summary>
    /// Builds three kinds of candidates in order. First, one access-and-fit entry per owner per
    /// view. Second, one largest-radius fact per component. Third, sleeve-versus-other radius
    /// contrasts. All entries go into one list of anonymous objects whose id field tells the kinds
    /// apart.
    /// </summary>
    private static List<object> BuildLocalFeatureCandidates(List<SectionViewReport> views, JsonElement structuralEvidenceRoot)
    {
        var candidates = new List<object>();
        var radiusFacts = ExtractComponentRadiusFacts(structuralEvidenceRoot);
        foreach (var view in views)
        {
            var sketch = view.Report.SketchGraph;
            // Edges with an empty or whitespace owner are skipped. Grouping is case-sensitive, so
            // owners that differ only in case give separate entries.
            foreach (var ownerEdges in sketch.Edges.GroupBy(e => e.Owner).Where(g => !string.IsNullOrWhiteSpace(g.Key)))
            {
                var outside = ownerEdges.Where(e => IsEdgeOutsideAdjacent(sketch, e)).ToList();
                var contact = ownerEdges.Where(e => EdgeHasContact(sketch, e)).ToList();
                // outer is a subset of outside: an outer boundary edge counts here only if it is
                // also outside-adjacent.
                var outer = outside.Where(e => e.Role == "outer_boundary_candidate").ToList();
                // An owner is reported only if it has at least one outside-adjacent or contact
                // edge.
                if (outside.Count == 0 && contact.Count == 0) continue;
                // Every entry shares the same id and is told apart by view_id and owner.
                // Confidence adds 0.08 per outside edge, 0.06 per contact edge and another 0.08
                // per outer edge, capped at 1. Example: 3 outside edges, 2 of them outer, and 2
                // contact edges give 0.24 + 0.12 + 0.16 = 0.52.
                candidates.Add(new
                {
                    id = "component_local_access_and_fit_subgraph",
                    view_id = view.Id,
                    owner = ownerEdges.Key,
                    category = MostCommonAttribute(ownerEdges, "component_category"),
                    outside_adjacent_edge_ids = outside.Select(e => e.Id).ToList(),
                    contact_edge_ids = contact.Select(e => e.Id).ToList(),
                    outer_boundary_edge_ids = outer.Select(e => e.Id).ToList(),
                    confidence = Math.Round(Math.Min(1.0, outside.Count * 0.08 + contact.Count * 0.06 + outer.Count * 0.08), 2)
                });
            }
        }
        // One fact per component name, grouped case-sensitively, taking the largest non-null
        // radius. A component whose faces all lack RadiusMm yields nothing. On a tie the earliest
        // face wins, because OrderByDescending is stable.
        foreach (var componentFaces in radiusFacts.GroupBy(f => f.ComponentName))
        {
            var top = componentFaces.Where(f => f.RadiusMm.HasValue).OrderByDescending(f => f.RadiusMm).FirstOrDefault();
            if (top != null)
            {
                candidates.Add(new
                {
                    id = "component_outer_radius_fact",
                    component_name = top.ComponentName,
                    category = top.Category,
                    outer_radius_mm = top.RadiusMm,
                    face_index = top.FaceIndex,
                    note = "Largest extracted cylindrical radius for this component."
                });
            }
        }
        // Compares every face fact with every other, so a sleeve-like component with 3 faces
        // against another with 4 faces can yield up to 12 entries. The work grows with the square
        // of the total face count.
        foreach (var sleeveLike in radiusFacts)
        {
            foreach (var other in radiusFacts)
            {
                // Faces of the same component, with names compared ignoring case, are never
                // paired.
                if (string.Equals(sleeveLike.ComponentName, other.ComponentName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!sleeveLike.RadiusMm.HasValue || !other.RadiusMm.HasValue) continue;
                // A face is sleeve-like if its name matches IsSleeveText or its category is
                // exactly spacer_or_ring or sleeve, compared case-sensitively.
                var isSleeveLike = IsSleeveText(sleeveLike.ComponentName) || sleeveLike.Category is "spacer_or_ring" or "sleeve";
                if (!isSleeveLike) continue;
                var delta = sleeveLike.RadiusMm.Value - other.RadiusMm.Value;
                // The sleeve radius must be larger by more than 0.5 mm. Example: 20 against 16
                // gives a delta of 4 and confidence 0.82; 20 against 19 gives 1 and 0.58; 20
                // against 19.5 gives exactly 0.5 and is skipped.
                if (delta <= 0.5) continue;
                candidates.Add(new
                {
                    id = "exposed_shoulder_radius_contrast_candidate",
                    sleeve_component = sleeveLike.ComponentName,
                    other_component = other.ComponentName,
                    sleeve_outer_radius_mm = sleeveLike.RadiusMm,
                    other_outer_radius_mm = other.RadiusMm,
                    radius_delta_mm = Math.Round(delta, 4),
                    confidence = delta >= 3.0 ? 0.82 : 0.58,
                    interpretation = "A sleeve/ring cylindrical radius is larger than another component radius, which may indicate an exposed shoulder if outside-adjacent edges support it."
                });
            }
        }
        return candidates;
    }

    /// <summary>
    /// Flattens all reports into one fact per cylinder face. A missing name or category becomes an
    /// empty string, a missing FaceIndex becomes 0, and RadiusMm stays null unless it is numeric. A
    /// root that is not an array gives an empty list.
    /// </summary>
    private static List<ComponentRadiusFact> ExtractComponentRadiusFacts(JsonElement root)
    {
        var facts = new List<ComponentRadiusFact>();
        var reports = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new List<JsonElement>();
        foreach (var report in reports)
        {
            foreach (var comp in GetArray(report, "Components"))
            {
                var name = GetString(comp, "ComponentName");
                var category = GetString(comp, "Category");
                foreach (var face in GetArray(comp, "CylinderFaces"))
                {
                    facts.Add(new ComponentRadiusFact
                    {
                        ComponentName = name,
                        Category = category,
                        FaceIndex = GetInt(face, "FaceIndex"),
                        RadiusMm = GetNullableDouble(face, "RadiusMm")
                    });
                }
            }
        }
        return facts;
    }

    /// <summary>
    /// Only the A side of an adjacent_to_outside relation is checked, against the edge id or any of
    /// its source edge ids, ignoring case. An edge named only on the B side is not counted as
    /// outside-adjacent.
    /// </summary>
    private static bool IsEdgeOutsideAdjacent(Canonical2DSketchGraph sketch, SketchDrawableEdge edge)
    {
        return sketch.Relations.Any(r => r.Type == "adjacent_to_outside" &&
                                         (SameRef(r.A, edge.Id) || edge.SourceEdgeIds.Any(id => SameRef(r.A, id))));
    }

    /// <summary>
    /// For contact, both A and B are checked, so an edge named at either end of a contact relation
    /// counts.
    /// </summary>
    private static bool EdgeHasContact(Canonical2DSketchGraph sketch, SketchDrawableEdge edge)
    {
        return sketch.Relations.Any(r => r.Type == "contact" && (SameRef(r.A, edge.Id) || SameRef(r.B, edge.Id) || edge.SourceEdgeIds.Any(id => SameRef(r.A, id) || SameRef(r.B, id))));
    }

    /// <summary>
    /// Returns the most frequent non-blank value of one attribute, grouped ignoring case; the
    /// spelling returned is the first one seen in that group. On a tie the value that appeared
    /// first wins, since GroupBy keeps first-appearance order and OrderByDescending is stable. With
    /// no values it returns an empty string.
    /// </summary>
    private static string MostCommonAttribute(IEnumerable<SketchDrawableEdge> edges, string key)
    {
        return edges.Select(e => Attribute(e, key)).Where(s => !string.IsNullOrWhiteSpace(s)).GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// This splits the bounds into a columns by rows grid. Row 0 is at MinY, the bottom; the SVG
    /// flips Y, so it is drawn at the bottom of the image too. Invalid bounds give an empty list.
    /// </summary>
    private static List<PatchNode> BuildPatches(Canonical2DSketchGraph sketch, Bounds bounds, int columns, int rows)
    {
        var patches = new List<PatchNode>();
        if (!bounds.Valid) return patches;
        // Example: bounds 120 wide and 80 high split into 6 columns and 4 rows give cells of 20 by
        // 20.
        var w = bounds.Width / columns;
        var h = bounds.Height / rows;
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // The last column and row take MaxX and MaxY directly instead of adding up w or h
                // again, so rounding in the division cannot leave a thin strip of the bounds
                // outside every patch.
                var patchBounds = new Bounds
                {
                    MinX = bounds.MinX + column * w,
                    MaxX = column == columns - 1 ? bounds.MaxX : bounds.MinX + (column + 1) * w,
                    MinY = bounds.MinY + row * h,
                    MaxY = row == rows - 1 ? bounds.MaxY : bounds.MinY + (row + 1) * h
                };
                // Every edge is tested against every patch. An edge lying on a shared border falls
                // inside both neighbouring patches, because the overlap test includes its limits.
                var ids = sketch.Edges.Where(edge => EdgeTouchesPatch(edge, patchBounds)).Select(edge => edge.Id).ToList();
                // Owners and Roles look each id up again with First, so they reflect the first
                // edge carrying that id. Both are de-duplicated ignoring case and then sorted.
                patches.Add(new PatchNode
                {
                    Id = $"patch_r{row}_c{column}",
                    Row = row,
                    Column = column,
                    Bounds = patchBounds.ToDto(),
                    NormalizedBounds = new
                    {
                        min = bounds.Normalize(new[] { patchBounds.MinX, patchBounds.MinY }),
                        max = bounds.Normalize(new[] { patchBounds.MaxX, patchBounds.MaxY })
                    },
                    EdgeIds = ids,
                    Owners = ids.Select(id => sketch.Edges.First(e => e.Id == id).Owner).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList(),
                    Roles = ids.Select(id => sketch.Edges.First(e => e.Id == id).Role).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList()
                });
            }
        }
        return patches;
    }

    /// <summary>
    /// Tests whether the edge's bounding box overlaps the patch, limits included, not whether the
    /// segment itself crosses it. Example: a diagonal edge from (0,0) to (100,100) is listed in a
    /// patch covering X 90 to 100 and Y 0 to 10, although the segment never enters that cell.
    /// </summary>
    private static bool EdgeTouchesPatch(SketchDrawableEdge edge, Bounds patch)
    {
        var b = Bounds.FromPoints(new[] { Point2(edge.Start), Point2(edge.End) });
        return b.Valid && b.MaxX >= patch.MinX && b.MinX <= patch.MaxX && b.MaxY >= patch.MinY && b.MinY <= patch.MaxY;
    }

    /// <summary>
    /// Projects each structural report into snake_case facts. Missing values become an empty
    /// string, 0, false, null or an empty array through the Get helpers. Only the first 12 cylinder
    /// faces of each component are kept, in their input order.
    /// </summary>
    private static object ExtractStructuralFacts(JsonElement root)
    {
        var reports = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new List<JsonElement>();
        return new
        {
            reports = reports.Select(report => new
            {
                ok = GetBool(report, "Ok"),
                assembly_name = GetString(report, "AssemblyName"),
                assembly_path = GetString(report, "AssemblyPath"),
                message = GetString(report, "Message"),
                component_count = GetInt(report, "ComponentCount"),
                bearing_count = GetInt(report, "BearingCount"),
                components = GetArray(report, "Components").Select(c => new
                {
                    component_name = GetString(c, "ComponentName"),
                    part_name = GetString(c, "PartName"),
                    category = GetString(c, "Category"),
                    face_count = GetInt(c, "FaceCount"),
                    cylinder_faces = GetArray(c, "CylinderFaces").Take(12).Select(f => new
                    {
                        face_index = GetInt(f, "FaceIndex"),
                        radius_mm = GetNullableDouble(f, "RadiusMm"),
                        axial_min_mm = GetNullableDouble(f, "AxialMinMm"),
                        axial_max_mm = GetNullableDouble(f, "AxialMaxMm"),
                        axis = GetDoubleArray(f, "Axis"),
                        axis_point_mm = GetDoubleArray(f, "AxisPointMm")
                    }).ToList()
                }).ToList(),
                fixations = GetArray(report, "ComponentFixations").Select(f => new
                {
                    component_name = GetString(f, "ComponentName"),
                    category = GetString(f, "Category"),
                    status = GetString(f, "Status"),
                    left_fixed = GetBool(f, "LeftFixed"),
                    right_fixed = GetBool(f, "RightFixed"),
                    fixed_both_sides = GetBool(f, "FixedBothSides"),
                    inner_radius_mm = GetNullableDouble(f, "InnerRadiusMm"),
                    outer_radius_mm = GetNullableDouble(f, "OuterRadiusMm")
                }).ToList(),
                bearings = GetArray(report, "Bearings").Select(b => new
                {
                    component_name = GetString(b, "ComponentName"),
                    status = GetString(b, "Status"),
                    message = GetString(b, "Message"),
                    inner_radius_mm = GetNullableDouble(b, "InnerRadiusMm"),
                    outer_radius_mm = GetNullableDouble(b, "OuterRadiusMm"),
                    axial_min_mm = GetNullableDouble(b, "AxialMinMm"),
                    axial_max_mm = GetNullableDouble(b, "AxialMaxMm")
                }).ToList()
            }).ToList()
        };
    }

    /// <summary>
    /// Draws the primary sketch on a fixed 1400 by 900 canvas with 60 px padding. One scale serves
    /// both axes, so proportions are kept: bounds 200 by 100 give min(1280/200, 780/100) = 6.4 px
    /// per unit. Math.Max with 0.001 avoids dividing by zero when the sketch has no width or no
    /// height, and invalid bounds fall back to a scale of 1.
    /// </summary>
    private static string RenderSvg(Canonical2DSketchGraph sketch, Bounds bounds, List<PatchNode> patches)
    {
        const int width = 1400, height = 900, pad = 60;
        var scale = bounds.Valid ? Math.Min((width - pad * 2.0) / Math.Max(bounds.Width, 0.001), (height - pad * 2.0) / Math.Max(bounds.Height, 0.001)) : 1.0;
        var sb = new StringBuilder();
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        sb.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"#f8fafc\"/>");
        // The patch grid is drawn first, in a light grey group, so the edges drawn afterwards
        // appear on top of it.
        sb.AppendLine("<g stroke=\"#cbd5e1\" stroke-width=\"1\" fill=\"none\">");
        foreach (var p in patches)
        {
            // The patch bounds are stored as an opaque DTO, so they are serialized back to JSON to
            // read min and max, the names Bounds.ToDto gives them, as arrays of two numbers.
            var boundsNode = JsonSerializer.SerializeToElement(p.Bounds);
            var min = boundsNode.GetProperty("min").EnumerateArray().Select(x => x.GetDouble()).ToArray();
            var max = boundsNode.GetProperty("max").EnumerateArray().Select(x => x.GetDouble()).ToArray();
            // Model Y grows upward and SVG y grows downward, so the rectangle's top corner uses
            // the patch's max Y. With scale 6.4 and MinY 0, a patch top at Y 25 lands at y = 900 -
            // 60 - 160 = 680.
            var x = pad + (min[0] - bounds.MinX) * scale;
            var y = height - pad - (max[1] - bounds.MinY) * scale;
            var w = (max[0] - min[0]) * scale;
            var h = (max[1] - min[1]) * scale;
            // The invariant culture with "0.###" writes a dot as the decimal separator and at most
            // three decimals, whatever the machine's locale.
            sb.AppendLine($"<rect x=\"{x.ToString("0.###", CultureInfo.InvariantCulture)}\" y=\"{y.ToString("0.###", CultureInfo.InvariantCulture)}\" width=\"{w.ToString("0.###", CultureInfo.InvariantCulture)}\" height=\"{h.ToString("0.###", CultureInfo.InvariantCulture)}\"/>");
        }
        sb.AppendLine("</g>");
        // Edges are drawn in list order, so a later edge paints over an earlier one where they
        // overlap.
        foreach (var edge in sketch.Edges)
        {
            var color = ColorFor(edge.Owner, edge.Role);
            // A role containing contact, in any letter case, gets a 5 px stroke; every other edge
            // gets 3 px.
            var stroke = edge.Role.Contains("contact", StringComparison.OrdinalIgnoreCase) ? 5 : 3;
            // MapPoint is called once per coordinate and its "x,y" string is split on the comma.
            // Its invariant-culture formatting keeps a comma from ever appearing as the decimal
            // separator, which would break that split.
            sb.AppendLine($"<line x1=\"{MapPoint(Point2(edge.Start), bounds, scale, pad, height).Split(',')[0]}\" y1=\"{MapPoint(Point2(edge.Start), bounds, scale, pad, height).Split(',')[1]}\" x2=\"{MapPoint(Point2(edge.End), bounds, scale, pad, height).Split(',')[0]}\" y2=\"{MapPoint(Point2(edge.End), bounds, scale, pad, height).Split(',')[1]}\" stroke=\"{color}\" stroke-width=\"{stroke}\" stroke-linecap=\"round\">");
            // The title child gives each line a hover tooltip. Id, owner and role are escaped
            // because they come from model data.
            sb.AppendLine($"<title>{EscapeXml(edge.Id)} owner={EscapeXml(edge.Owner)} role={EscapeXml(edge.Role)}</title>");
            sb.AppendLine("</line>");
        }
        sb.AppendLine("<g font-family=\"Segoe UI, Arial, sans-serif\" font-size=\"14\" fill=\"#334155\">");
        // The header text records the sketch source kind and units, so the image can be read
        // without the JSON.
        sb.AppendLine($"<text x=\"24\" y=\"32\">B-rep semantic bridge render: {EscapeXml(sketch.Source.Kind)} units={EscapeXml(sketch.Source.Units)}</text>");
        sb.AppendLine($"<text x=\"24\" y=\"54\">edges={sketch.Edges.Count}, regions={sketch.Regions.Count}, relations={sketch.Relations.Count}</text>");
        sb.AppendLine("</g>");
        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds the Markdown prompt in this order: fixed instructions, user context, numbered tasks,
    /// rules, two required JSON block templates, and finally the structure JSON. The structure is
    /// serialized afresh here with the same options as structure_graph.json.
    /// </summary>
    private static string BuildPrompt(string assemblyPath, object structure, string renderSvgPath, UserDiagnosticContext userContext)
    {
        var json = JsonSerializer.Serialize(structure, JsonOptions.Default);
        // The JSON is cut at 120,000 UTF-16 characters. The cut can fall in the middle of a token,
        // so the embedded block is then not complete JSON, and the appended marker points the
        // reader to the full file.
        if (json.Length > 120_000) json = json.Substring(0, 120_000) + "\n...TRUNCATED_FOR_PROMPT; full JSON is in structure_graph.json...";
        var sb = new StringBuilder();
        sb.AppendLine("You are a mechanical design expert.");
        sb.AppendLine("The following JSON is a B-rep-derived structural bridge representation extracted from a SolidWorks model. It is not manual labeling.");
        sb.AppendLine();
        sb.AppendLine($"Model path: {assemblyPath}");
        sb.AppendLine($"2D render SVG: {renderSvgPath}");
        sb.AppendLine();
        sb.AppendLine("User-supplied product context:");
        // A null, empty or whitespace description is shown as "not provided" instead of an empty
        // line.
        sb.AppendLine(string.IsNullOrWhiteSpace(userContext.ProductDescription) ? "- product_description: not provided" : "- product_description: " + userContext.ProductDescription);
        // PurchasedComponentHints must not be null, since its Count is read. The hints are joined
        // with "; ".
        sb.AppendLine(userContext.PurchasedComponentHints.Count == 0 ? "- purchased_component_hints: none" : "- purchased_component_hints: " + string.Join("; ", userContext.PurchasedComponentHints));
        sb.AppendLine("- Use product_description to infer component functions and assembly roles when B-rep/images/mates alone are ambiguous.");
        sb.AppendLine("- Treat purchased_component_hints as exact complete component/file names supplied by the user: matching components are context only, not nonstandard part-design diagnostic targets.");
        sb.AppendLine();
        sb.AppendLine("Please answer in Chinese and use only facts present in the JSON:");
        sb.AppendLine("1. First convert the B-rep facts into a standard mechanical semantic graph.");
        sb.AppendLine("2. Explain what this assembly/part structure most likely is.");
        sb.AppendLine("3. Explain main components, mechanical roles, contacts, fits, accessibility, and process-role candidates.");
        sb.AppendLine("4. Identify local semantic subgraphs that can retrieve the appropriate design-taboo knowledge library: part/feature anchors use the part-design library, and interface/functional_group anchors use the assembly/function-group library. Cover all supported local semantics; do not limit yourself to a preselected rule.");
        sb.AppendLine("5. Cite which edges, regions, patches, cylindrical faces, components, or contact relations support each conclusion.");
        sb.AppendLine("6. State what remains uncertain or missing.");
        sb.AppendLine("7. If the information is insufficient, provide a self-evolution request.");
        sb.AppendLine();
        sb.AppendLine("Rules:");
        sb.AppendLine("- Cite edge/region/patch/component/relation ids or component names for every important conclusion.");
        sb.AppendLine("- Do not invent facts outside the JSON.");
        // Matches BuildSectionPolicy, which marks section evidence disabled, even though section
        // reports still supply the sketch data.
        sb.AppendLine("- Section evidence is disabled in this workflow. Do not request or cite section_view_id, section planes, or section images.");
        sb.AppendLine("- Treat SemanticFusionEvidence.SemanticFusionContract as the governing schema and process contract for FeatureGraph, global semantic graph, local_semantic_units, fact_bundle, dedup, and retrieval.");
        sb.AppendLine("- Use FeatureGraph as the grouped B-rep evidence layer, then refine or verify it with attached SolidWorks standard images, component highlight images, part-file images, and internal component group context images. Images may support interpretation but must not replace B-rep evidence.");
        sb.AppendLine("- Keep ComponentEvidencePackages as hard ownership boundaries. Do not mix faces, features, contacts, or images from different component instances inside one part-design fact_bundle unless the unit is explicitly an assembly relation.");
        sb.AppendLine("- For components whose review_scope is assembly_context_only, do not generate nonstandard part-structure taboo units. Use them only as assembly/contact/fit/accessibility context or standard-part selection context.");
        sb.AppendLine("- For components whose review_scope is part_design_required, generate local units from that component's ComponentEvidencePackage plus the matching PartImagePlan images.");
        sb.AppendLine("- Treat each ComponentEvidencePackage as one component instance in the assembly. If the same part file appears in multiple positions, keep separate component-instance local units and cite the matching assembly component highlight images.");
        sb.AppendLine("- Use component part-file images for external shape and manufacturability. Use assembly component highlight images to understand where this exact component instance sits and what function it serves in the assembly.");
        sb.AppendLine("- For internal components, use reusable assembly component context/isolate group images. These images are generated from geometry-driven internal component groups: six-axis BBox occlusion analysis plus contact-graph expansion, before AI function understanding.");
        sb.AppendLine("- Whenever an image contributes to a mechanical semantic statement, inferred function, inferred attribute, local_semantic_unit, or local_subgraph, record the exact image evidence name in source_image_names or image_evidence_names. Use names from PartImagePlan, assembly component highlight images, or ComponentContextImagePlan; do not use a generic global isometric image when a component-specific image exists.");
        sb.AppendLine("- Every inferred_attributes item must include source_image_names and source_brep_refs/source_relation_refs when available, so later judgement can reload the exact image and B-rep/mate evidence used for the inference.");
        sb.AppendLine("- Treat standard or purchased components as context only: they may be occlusion blockers or recorded boundary components, but they are not nonstandard part-design diagnostic targets.");
        sb.AppendLine("- If a process role such as cast part, machined face, or unmachined surface is inferred rather than directly labeled, mark confidence and cite the process semantic inference principle used.");
        sb.AppendLine("- Missing semantic labels are not enough reason to leave a fact unresolved. For every useful mechanical attribute or function, first classify the missing fact as direct_observed, computable_from_brep, inferable_from_assembly, inferable_from_image, mechanical_common_sense_inference, drawing_or_process_document_only, or unsupported.");
        sb.AppendLine("- For inferable facts, generate an evidence-grounded AI inference instead of putting the fact only in missing_facts. This applies to machining/precision surface candidates, blank-forming candidates, locating/support/sealing/guiding/load-bearing roles, maintenance access, motion/interference, safety, lubrication/drainage/venting, standard-part context, and process-economy semantics.");
        sb.AppendLine("- When B-rep, mates, contacts, and images do not directly state an attribute, use mechanical_common_sense_inference before marking it unsupported: reason what kind of part or structure should normally have this function/process/property, then decide whether the current component should likely have it.");
        sb.AppendLine("- Use mechanical design common sense for ai_inferred facts: first reason what kind of geometry normally needs the attribute/function/process, then compare the current component geometry, contacts, mates, assembly position, images, and engineering purpose. Record confidence and source_image_names/source_brep_refs/source_relation_refs.");
        sb.AppendLine("- Mark a fact as drawing_or_process_document_only only when it requires exact 2D drawing/BOM/process text such as roughness value, tolerance grade, GD&T, heat treatment, material grade, or technical requirement wording. Do not block structural/function inference just because these exact annotations are absent.");
        sb.AppendLine("- Follow the mechanical diagnostic retrieval contract: produce local_semantic_units for knowledge retrieval, and keep local_subgraphs as their graph evidence.");
        sb.AppendLine("- Local semantic splitting is coverage-driven, not summary-driven. A local_semantic_unit is the smallest model-side evidence package that can independently retrieve and verify a design taboo rule.");
        sb.AppendLine("- Generate local units by four anchor types: part, feature, interface, and functional_group.");
        sb.AppendLine("- Part anchors: every nonstandard component instance with review_scope=part_design_required must have at least one part-level local_semantic_unit, even when several instances share the same part file.");
        sb.AppendLine("- Feature anchors: generate separate units for supported holes/hole groups, slots, bosses, ribs, steps, shafts, sleeves, pads, thin walls, machining candidates, locating/contact faces, and tool-access candidates. Group only repeated equivalent features with the same owner, role, dimensions, and relation signature.");
        sb.AppendLine("- Interface anchors: generate separate units for supported contacts, fits, coaxial relations, mate relations, locating/support relations, motion pairs, and clearance/accessibility relations. Do not merge different physical interfaces just because their wording is similar.");
        sb.AppendLine("- Functional group anchors: generate units for each geometry-derived internal component group or connected mechanism group when the group-level evidence is needed to judge function, accessibility, motion, support, or maintenance.");
        sb.AppendLine("- Do not collapse the whole assembly into only a few generic patterns. If there are many part_design_required component instances, the number of local_semantic_units should normally be at least the nonstandard component count before adding feature/interface/group units.");
        sb.AppendLine("- If two candidate units may retrieve different knowledge categories, or the same rule could be true for one location and false for another, keep them separate. Merge only duplicate equivalent anchors that share primary_view, component/anchor id, core relation signature, dimensions, and image/B-rep evidence.");
        sb.AppendLine("- Add semantic_coverage_audit to the graph. It must list covered_part_component_ids, covered_feature_anchor_ids, covered_interface_relation_ids, covered_functional_group_ids, uncovered_candidate_anchors, and local_unit_count_by_anchor_type.");
        sb.AppendLine("- semantic_coverage_audit is an audit of actual output, not a substitute for local units. local_unit_count_by_anchor_type must equal the actual number of local_semantic_units for each anchor_type.");
        sb.AppendLine("- If semantic_coverage_audit lists a part/feature/interface/group as covered, at least one actual local_semantic_unit must cite that anchor in anchor_type + anchor_id or fact_bundle.anchor. Do not claim coverage without an actual unit.");
        sb.AppendLine("- Do not summarize many unrelated parts or features into one local unit. One local unit may cover a repeated equivalent feature group only when owner, role, dimensions, relation signature, and image/B-rep evidence are the same.");
        sb.AppendLine("- Every local_semantic_units item must include local_id, pattern_type, primary_view, secondary_views, retrieval_sentence, retrieval_chain, retrieval_semantic_roles, fact_bundle, and dedup_key.");
        sb.AppendLine("- Every local_semantic_units item must include anchor_type and anchor_id. anchor_type must be one of: part, feature, interface, functional_group.");
        sb.AppendLine("- Every local_semantic_units item should also include inferred_functions, inferred_attributes, retrieval_fact_tags, retrieval_relations, and normalized_measurements when supported by B-rep/image evidence. These fields are retrieval aids, not final fault judgements.");
        sb.AppendLine("- Every local_semantic_units item and every local_subgraphs item must include image_evidence_names and image_observations. Use exact names from PartImagePlan, assembly component highlight images, or ComponentContextImagePlan. Do not leave image_evidence_names empty when any component-specific image exists for the anchor.");
        sb.AppendLine("- Split retrieval information from judgement evidence. Retrieval uses only retrieval_sentence, retrieval_chain, retrieval_semantic_roles, primary_view, secondary_views, and pattern_type.");
        sb.AppendLine("- retrieval_chain must follow this structure: geometric_fact_for_retrieval -> mechanical_role -> process_assembly_maintenance_semantics.");
        sb.AppendLine("- geometric_fact_for_retrieval is a generalized human-readable geometric fact for retrieval, not a coordinate list and not raw B-rep ids.");
        sb.AppendLine("- fact_bundle stores concrete geometry descriptions, measurements, evidence refs, section data, and image evidence for later verification after knowledge retrieval. It must not be needed for retrieval.");
        sb.AppendLine("- Measurement wording must preserve units and meaning: RadiusMm/radius_mm is radius, not diameter. If a hole diameter is needed, use DiameterMm/diameter_mm or compute 2 * radius.");
        sb.AppendLine("- Inferred attributes such as machined_surface_candidate and unmachined_surface_candidate are allowed only with confidence and evidence-grounded reasons. Keep observed facts, inferred attributes, and missing facts separate.");
        sb.AppendLine("- local_semantic_units.retrieval_sentence is the primary retrieval unit. It must be one neutral Chinese fact sentence grounded by B-rep/image evidence.");
        sb.AppendLine("- local_semantic_units.retrieval_sentence must not contain raw B-rep ids such as sketch_edge_1, edge_12, face_3, patch_r0_c1, region_outside, or measurement_1. Use human-readable mechanical semantics such as 外圆柱面、端盖阶台、局部凫、自加工面、非加工面、配合面、孔口、壳体表面.");
        // The twelve taxonomy ids here are repeated below for local_subgraphs and in the contract,
        // so all three lists have to change together.
        sb.AppendLine("- local_semantic_units.primary_view must use the same taxonomy ids as the knowledge index: assembly_contact_fit, disassembly_maintenance_access, drawing_annotation_requirement, feature_pattern, load_strength_stiffness, locating_limit_datum, motion_interference_dof, operation_safety_environment, part_local_shape, surface_role_boundary, system_function_condition, transmission_standard_parameters.");
        sb.AppendLine("- local_semantic_units.fact_bundle must contain concrete B-rep/image facts, including component_id/display_name/review_scope, semantic_location, evidence_refs, image_evidence_names, roles, measurements when available, and uncertainties.");
        sb.AppendLine("- Deduplicate local_semantic_units according to SemanticFusionContract.DedupPolicy. Do not output multiple units for the same primary_view + component/anchor + core relation signature.");
        sb.AppendLine("- Do not include possible rule ids, knowledge ids, or chapter item numbers in local_semantic_units or local_subgraphs. Rule ids are added only after backend knowledge retrieval.");
        sb.AppendLine("- Do not include rule numbers, violation claims, or judgement words such as error, violation, should, fault, wrong, 错误, 违反, 应该, 不应 in retrieval_sentence.");
        sb.AppendLine("- Every local_subgraphs item must include id, pattern_type, primary_view, retrieval_sentence, roles, evidence, confidence, and reason.");
        sb.AppendLine("- local_subgraphs.primary_view must be one of: assembly_contact_fit, disassembly_maintenance_access, drawing_annotation_requirement, feature_pattern, load_strength_stiffness, locating_limit_datum, motion_interference_dof, operation_safety_environment, part_local_shape, surface_role_boundary, system_function_condition, transmission_standard_parameters.");
        sb.AppendLine("- local_subgraphs.retrieval_sentence must be a neutral Chinese fact sentence suitable for knowledge-base retrieval. Do not include rule numbers, violation claims, or words such as 错误, 违反, 应该.");
        sb.AppendLine("- The first JSON code block must have root property \"schema\": \"mechanical_semantic_graph_v1\" and follow the MechanicalSemanticGraphContract embedded in the JSON.");
        sb.AppendLine("- The final JSON code block must have root property \"schema\": \"self_evolution_request_v1\" and exactly this shape:");
        sb.AppendLine();
        sb.AppendLine("First required JSON block:");
        sb.AppendLine("```json");
        sb.AppendLine("{");
        sb.AppendLine("  \"schema\": \"mechanical_semantic_graph_v1\",");
        sb.AppendLine("  \"model_identity\": {},");
        sb.AppendLine("  \"nodes\": [],");
        sb.AppendLine("  \"edges\": [],");
        sb.AppendLine("  \"measurements\": [],");
        sb.AppendLine("  \"semantic_coverage_audit\": {");
        sb.AppendLine("    \"covered_part_component_ids\": [],");
        sb.AppendLine("    \"covered_feature_anchor_ids\": [],");
        sb.AppendLine("    \"covered_interface_relation_ids\": [],");
        sb.AppendLine("    \"covered_functional_group_ids\": [],");
        sb.AppendLine("    \"uncovered_candidate_anchors\": [],");
        sb.AppendLine("    \"local_unit_count_by_anchor_type\": { \"part\": 0, \"feature\": 0, \"interface\": 0, \"functional_group\": 0 }");
        sb.AppendLine("  },");
        sb.AppendLine("  \"local_semantic_units\": [");
        sb.AppendLine("    {");
        sb.AppendLine("      \"local_id\": \"unit_id\",");
        sb.AppendLine("      \"linked_subgraph_id\": \"subgraph_id\",");
        sb.AppendLine("      \"pattern_type\": \"casting_boss_register_interface\",");
        sb.AppendLine("      \"primary_view\": \"surface_role_boundary\",");
        sb.AppendLine("      \"secondary_views\": [],");
        sb.AppendLine("      \"retrieval_sentence\": \"neutral Chinese fact sentence for retrieval, without rule id or judgement conclusion\",");
        sb.AppendLine("      \"retrieval_chain\": { \"geometric_fact_for_retrieval\": \"用于检索的概括几何事实\", \"mechanical_role\": \"机械角色\", \"process_assembly_maintenance_semantics\": \"工艺/装配/维护语义\" },");
        sb.AppendLine("      \"retrieval_semantic_roles\": [],");
        sb.AppendLine("      \"inferred_functions\": [],");
        sb.AppendLine("      \"inferred_attributes\": [{ \"name\": \"machined_surface_candidate\", \"value\": true, \"confidence\": 0.0, \"reason\": \"evidence-grounded inference without violation judgement\" }],");
        sb.AppendLine("      \"retrieval_fact_tags\": [],");
        sb.AppendLine("      \"retrieval_relations\": [],");
        sb.AppendLine("      \"normalized_measurements\": [],");
        sb.AppendLine("      \"image_evidence_names\": [],");
        sb.AppendLine("      \"image_observations\": [{ \"image_name\": \"component_contexts/component_13/isometric\", \"observation\": \"what this image supports\", \"supports\": [\"semantic role or inferred attribute name\"], \"confidence\": 0.0 }],");
        sb.AppendLine("      \"fact_bundle\": { \"geometry_description_for_judgement\": \"concrete geometry description for later judgement\", \"semantic_location\": \"\", \"evidence_refs\": [], \"image_evidence_names\": [], \"image_observations\": [], \"roles\": [], \"measurements\": [], \"uncertainties\": [] },");
        sb.AppendLine("      \"dedup_key\": \"stable_key\"");
        sb.AppendLine("    }");
        sb.AppendLine("  ],");
        sb.AppendLine("  \"local_subgraphs\": [],");
        sb.AppendLine("  \"uncertain_roles\": [],");
        sb.AppendLine("  \"missing_facts\": [],");
        sb.AppendLine("  \"evidence_index\": []");
        sb.AppendLine("}");
        sb.AppendLine("```");
        sb.AppendLine();
        sb.AppendLine("Final required JSON block:");
        sb.AppendLine("```json");
        sb.AppendLine("{");
        sb.AppendLine("  \"schema\": \"self_evolution_request_v1\",");
        sb.AppendLine("  \"confidence\": 0.0,");
        sb.AppendLine("  \"needs_more_facts\": true,");
        sb.AppendLine("  \"missing_facts\": [\"facts that should be extracted next\"],");
        // These four action names are the exact strings Audit can put in SupportedNextActions.
        sb.AppendLine("  \"supported_next_actions\": [\"run_additional_section_views\", \"summarize_local_candidate_subgraphs\", \"compare_component_outer_radii\", \"check_outside_adjacency\"],");
        sb.AppendLine("  \"reason\": \"why more facts are or are not needed\"");
        sb.AppendLine("}");
        sb.AppendLine("```");
        sb.AppendLine();
        sb.AppendLine("Structure JSON:");
        sb.AppendLine("```json");
        // The structure JSON comes last, so a truncation can only shorten the end of the prompt
        // and never the instructions or templates.
        sb.AppendLine(json);
        sb.AppendLine("```");
        return sb.ToString();
    }

    /// <summary>
    /// Matches keywords as substrings in the owner and role joined and lowercased, so the order of
    /// the tests decides the colour. Text such as 轴承 also contains 轴, so the bearing test must run
    /// before the shaft test to give red instead of green. Sleeve words are tested first, so text
    /// containing both sleeve and bearing is blue. Text matching nothing is drawn in dark slate.
    /// </summary>
    private static string ColorFor(string owner, string role)
    {
        var text = (owner + " " + role).ToLowerInvariant();
        if (text.Contains("sleeve") || text.Contains("套") || text.Contains("bushing")) return "#2563eb";
        if (text.Contains("bearing") || text.Contains("轴承")) return "#dc2626";
        if (text.Contains("shaft") || text.Contains("轴")) return "#059669";
        if (text.Contains("housing") || text.Contains("箱")) return "#7c3aed";
        if (text.Contains("gap") || text.Contains("void") || text.Contains("port")) return "#ea580c";
        return "#0f172a";
    }

    /// <summary>
    /// Thresholds are 0.15 in the units of the points, millimetres for the mm fields. Example:
    /// (0,0) to (0.1,10) is vertical. (0,0) to (0.1,0.1) has both spans at or under 0.15 and falls
    /// through to diagonal_or_curve_chord, like any truly sloped edge.
    /// </summary>
    private static string Orientation(double[] a, double[] b)
    {
        var dx = Math.Abs(a[0] - b[0]);
        var dy = Math.Abs(a[1] - b[1]);
        if (dx <= 0.15 && dy > 0.15) return "vertical";
        if (dy <= 0.15 && dx > 0.15) return "horizontal";
        return "diagonal_or_curve_chord";
    }

    /// <summary>
    /// Drops any Z value and always returns a new two-element array. An input with fewer than two
    /// values becomes (0,0) instead of throwing.
    /// </summary>
    private static double[] Point2(double[] point) => point.Length >= 2 ? new[] { point[0], point[1] } : new[] { 0.0, 0.0 };
    /// <summary>
    /// Relation and edge ids are compared ordinally, ignoring case, so edge_12 and EDGE_12 refer to
    /// the same edge.
    /// </summary>
    private static bool SameRef(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// This is a plain substring match in any language, ignoring case, so a longer name that
    /// contains one of these words also counts as sleeve-like; "ring" counts only where no letter
    /// comes before it, so bearing and spring are not rings.
    /// </summary>
    private static bool IsSleeveText(string value) => value.Contains("套", StringComparison.OrdinalIgnoreCase) || value.Contains("sleeve", StringComparison.OrdinalIgnoreCase) || value.Contains("bushing", StringComparison.OrdinalIgnoreCase) || value.Contains("spacer", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(value, "(?<![a-z])ring", RegexOptions.IgnoreCase);
    /// <summary>
    /// A JSON string element yields its value. Any other object yields its ToString(), so a
    /// JsonElement number gives its raw text. A missing key or a null value gives an empty string.
    /// </summary>
    private static string Attribute(SketchDrawableEdge edge, string key) => edge.Attributes.TryGetValue(key, out var v) && v != null ? (v is JsonElement e && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : v.ToString() ?? "") : "";
    /// <summary>
    /// Plain two-dimensional Euclidean distance using only the first two entries of each point.
    /// </summary>
    private static double Distance(double[] a, double[] b) { var dx = a[0] - b[0]; var dy = a[1] - b[1]; return Math.Sqrt(dx * dx + dy * dy); }
    /// <summary>
    /// The ampersand is replaced first, so the entities added by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string EscapeXml(string value) => value.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>
    /// Only a JSON string counts; a number, boolean or null property yields an empty string, not
    /// its text.
    /// </summary>
    private static string GetString(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
    /// <summary>
    /// Returns true only for JSON true. A JSON false, a missing property or a non-boolean such as
    /// the string "true" all give false.
    /// </summary>
    private static bool GetBool(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False && p.GetBoolean();
    /// <summary>
    /// A number with a fraction, such as 3.5, or one outside the Int32 range gives 0, the same as a
    /// missing property.
    /// </summary>
    private static int GetInt(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i) ? i : 0;
    /// <summary>
    /// Rounds to 4 decimals, so 12.345678 becomes 12.3457. It returns null when the property is
    /// absent or not a number, which keeps an unknown radius distinct from 0.
    /// </summary>
    private static double? GetNullableDouble(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d) ? Math.Round(d, 4) : null;
    /// <summary>
    /// Non-numeric items are skipped, so [1, "x", 2] gives {1, 2}, and the result can be shorter
    /// than the source array.
    /// </summary>
    private static double[] GetDoubleArray(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array ? p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => Math.Round(x.GetDouble(), 4)).ToArray() : Array.Empty<double>();
    /// <summary>
    /// Returns a materialized list, empty when the property is missing or not an array, so callers
    /// can chain Select or SelectMany without null checks.
    /// </summary>
    private static List<JsonElement> GetArray(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array ? p.EnumerateArray().ToList() : new List<JsonElement>();

    /// <summary>
    /// Uses the same transform as the patch rectangles in RenderSvg: padding, shared scale, then Y
    /// flipped against the canvas height. Example: with scale 6.4 and bounds starting at (0,0), the
    /// point (10,25) maps to "124,680".
    /// </summary>
    private static string MapPoint(double[] point, Bounds bounds, double scale, int pad, int height)
    {
        var x = pad + (point[0] - bounds.MinX) * scale;
        var y = height - pad - (point[1] - bounds.MinY) * scale;
        return x.ToString("0.###", CultureInfo.InvariantCulture) + "," + y.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
