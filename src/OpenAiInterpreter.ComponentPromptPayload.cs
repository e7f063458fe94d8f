/*
 * Writes one component's evidence as a set of JSON files in its evidence directory, and builds the
 * prompt payload object that points back to those files. WriteComponentEvidenceDirectory writes
 * the target identity, B-rep, direct relations, functional-group context, image policy, one file
 * per adjacent neighbor, a manifest and a function profile. WriteComponentPromptPayloadFile
 * serializes BuildComponentPromptPayload into a caller-named file in the same directory. The
 * payload repeats the file paths and counts that the manifest holds, so both depend on the same
 * fixed file names and on SanitizeFileName giving the same neighbor file name each time. Every
 * file is written with JsonOptions.Default as UTF-8 without a byte order mark.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// Fills plan.EvidenceDirectory from the plan alone; outputDir is used only to make the
    /// manifest's two paths relative. Files of the same name from an earlier run are overwritten,
    /// but neighbor files for ids no longer adjacent are not removed here.
    /// </summary>
    private static void WriteComponentEvidenceDirectory(string outputDir, ComponentPromptPlan plan)
    {
        Directory.CreateDirectory(plan.EvidenceDirectory);
        // The neighbors folder is created even when there are no adjacent components, so the
        // manifest's "neighbors/" entry always names an existing folder.
        var neighborsDir = Path.Combine(plan.EvidenceDirectory, "neighbors");
        Directory.CreateDirectory(neighborsDir);

        WriteJsonFile(Path.Combine(plan.EvidenceDirectory, "target_component.json"), new
        {
            schema = "component_target_identity_v1",
            target_component_id = plan.ComponentId,
            instance_name = plan.InstanceName,
            display_name = plan.DisplayName,
            component = plan.Component,
            package = plan.Package
        });

        WriteJsonFile(Path.Combine(plan.EvidenceDirectory, "target_brep.json"), new
        {
            schema = "component_target_brep_v1",
            target_component_id = plan.ComponentId,
            note = "Only features and faces owned by this exact component instance are included.",
            features = plan.Features,
            faces = plan.Faces
        });

        WriteJsonFile(Path.Combine(plan.EvidenceDirectory, "assembly_relations.json"), new
        {
            schema = "component_direct_assembly_relations_v1",
            target_component_id = plan.ComponentId,
            note = "Only direct contacts and mates where this component participates are included.",
            adjacent_component_ids = plan.AdjacentComponentIds,
            contacts = plan.Contacts,
            mates = plan.Mates,
            adjacent_component_summaries = plan.NeighborSummaries
        });

        WriteJsonFile(Path.Combine(plan.EvidenceDirectory, "functional_group_context.json"), new
        {
            schema = "component_functional_group_context_file_v1",
            target_component_id = plan.ComponentId,
            note = "Only this component's functional groups and relation-scoped interface faces are included.",
            functional_group_context = plan.FunctionalGroupContext
        });

        // Holds no image requests of its own; part-check evidence passes through
        // BuildPartCheckEvidenceWithoutOldImages so its image_views, image_refs and images keys
        // are dropped, and only plan.AvailableImages is offered.
        WriteJsonFile(Path.Combine(plan.EvidenceDirectory, "images.json"), new
        {
            schema = "component_image_evidence_v1",
            target_component_id = plan.ComponentId,
            note = "Post-functional-group part-level checking uses only all-face highlight images generated under functional_group_evidence/<group_id>/all_face_highlights. Initial extraction images and part_check reused images are excluded.",
            initial_image_plan = new
            {
                restricted = true,
                note = "Initial extraction or direct part image plans are not allowed in the post-functional-group part-level checking stage."
            },
            part_check_evidence = BuildPartCheckEvidenceWithoutOldImages(plan.PartCheckEvidence),
            requested_images = Array.Empty<object>(),
            available_target_images = plan.AvailableImages
        });

        // The case-insensitive set makes ids such as "Bracket1" and "BRACKET1" yield a single
        // neighbor file. Enumeration order does not matter here because each neighbor is written
        // to its own file.
        var adjacentIds = plan.AdjacentComponentIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var neighborId in adjacentIds)
        {
            // FirstOrDefault yields a default JsonElement (ValueKind Undefined) when nothing
            // matches, which is why the component field below checks ValueKind. The package and
            // image plan are passed on unchecked to the helpers.
            var neighborComponent = plan.NeighborComponents.FirstOrDefault(c => ReadString(c, "Id").Equals(neighborId, StringComparison.OrdinalIgnoreCase));
            var neighborPackage = plan.NeighborPackages.FirstOrDefault(p => ReadString(p, "ComponentId").Equals(neighborId, StringComparison.OrdinalIgnoreCase));
            var neighborImagePlan = plan.NeighborPartImagePlans.FirstOrDefault(p => ReadString(p, "ComponentId").Equals(neighborId, StringComparison.OrdinalIgnoreCase));
            // Contacts and mates are filtered separately by RelationTouchesComponent against the
            // neighbor's package and component. Clone gives each kept element its own backing
            // data, independent of the document it came from.
            var relatedContacts = plan.Contacts.Where(r => RelationTouchesComponent(r, neighborPackage, neighborComponent)).Select(r => r.Clone()).ToList();
            var relatedMates = plan.Mates.Where(r => RelationTouchesComponent(r, neighborPackage, neighborComponent)).Select(r => r.Clone()).ToList();
            // Face refs from both relation lists are merged, deduplicated ignoring case (Distinct
            // keeps the first spelling seen) and sorted. For example, "B:face#3", "b:FACE#3" and
            // "B:face#1" become ["B:face#1", "B:face#3"].
            var neighborRelationFaceRefs = relatedContacts
                .Concat(relatedMates)
                .SelectMany(r => ReadNeighborRelationFaceRefs(r, neighborPackage, neighborComponent))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The file is named from the sanitized id; BuildComponentPromptPayload rebuilds this
            // same path when it lists neighbor detail files.
            WriteJsonFile(Path.Combine(neighborsDir, SanitizeFileName(neighborId) + ".json"), new
            {
                schema = "component_neighbor_detail_v1",
                target_component_id = plan.ComponentId,
                neighbor_component_id = neighborId,
                load_rule = "Do not include this neighbor detail in the first prompt. Load it only when neighbor_detail_request explicitly asks for this component.",
                note = "Relation-scoped neighbor evidence only. Full neighbor B-rep package is intentionally excluded.",
                component = neighborComponent.ValueKind == JsonValueKind.Undefined ? null : (object)BuildNeighborSummary(neighborComponent),
                related_contacts = relatedContacts,
                related_mates = relatedMates,
                relation_face_refs = neighborRelationFaceRefs,
                image_plan = BuildNeighborImagePlanRef(neighborImagePlan),
                excluded_full_neighbors = new[] { "full_neighbor_component_brep_package", "unrelated_neighbor_features", "unrelated_neighbor_faces", "unrelated_neighbor_images" }
            });
        }

        // Both paths are relative to outputDir, with backslashes turned into forward slashes. For
        // example, outputDir "out" and evidence directory "out\comp\c1" give "comp/c1". The counts
        // block matches the one in the prompt payload field for field.
        WriteJsonFile(Path.Combine(plan.EvidenceDirectory, "manifest.json"), new
        {
            schema = "component_evidence_manifest_v1",
            target_component_id = plan.ComponentId,
            target_instance_name = plan.InstanceName,
            target_display_name = plan.DisplayName,
            evidence_dir = Path.GetRelativePath(outputDir, plan.EvidenceDirectory).Replace('\\', '/'),
            full_package_path = Path.GetRelativePath(outputDir, plan.EvidencePath).Replace('\\', '/'),
            included_files = new
            {
                target_component = "target_component.json",
                target_brep = "target_brep.json",
                assembly_relations = "assembly_relations.json",
                functional_group_context = "functional_group_context.json",
                component_function_profile = "component_function_profile.json",
                images = "images.json",
                neighbors = "neighbors/"
            },
            counts = new
            {
                features = plan.Features.Count,
                faces = plan.Faces.Count,
                contacts = plan.Contacts.Count,
                mates = plan.Mates.Count,
                functional_groups = CountFunctionalGroups(plan),
                images = plan.AvailableImages.Count,
                adjacent_components = plan.AdjacentComponentIds.Count
            },
            rules = new[]
            {
                "First-round component analysis may use only target_component.json, target_brep.json, assembly_relations.json, functional_group_context.json, images.json, and adjacent summaries.",
                "Functional-group analysis may use functional_group_context.json, which contains only relation-scoped interface faces and mates/contacts.",
                "Neighbor detail files under neighbors/ are excluded unless the AI explicitly requests them through neighbor_detail_request.",
                "No global ComponentEvidencePackages, global faces, global features, or unrelated component images are included."
            }
        });

        // Written last, after the manifest that already lists component_function_profile.json. The
        // same ComponentFunctionProfileForPrompt call also feeds the prompt payload.
        WriteJsonFile(Path.Combine(plan.EvidenceDirectory, "component_function_profile.json"), ComponentFunctionProfileForPrompt(plan));
    }

    /// <summary>
    /// Returns the length of the "groups" array in the functional-group context, or 0 when that key
    /// is absent or is not an array. For example, three entries under "groups" give 3, and
    /// "groups": {} gives 0.
    /// </summary>
    private static int CountFunctionalGroups(ComponentPromptPlan plan)
    {
        return plan.FunctionalGroupContext["groups"] is JsonArray arr ? arr.Count : 0;
    }

    /// <summary>
    /// Builds the payload fresh on each call and writes it under the caller's file name beside the
    /// evidence files. The directory is created first so the write does not depend on
    /// WriteComponentEvidenceDirectory having run.
    /// </summary>
    private static void WriteComponentPromptPayloadFile(ComponentPromptPlan plan, bool includeNeighborDetails, IReadOnlyList<string> requestedNeighborIds, string fileName)
    {
        Directory.CreateDirectory(plan.EvidenceDirectory);
        var path = Path.Combine(plan.EvidenceDirectory, fileName);
        File.WriteAllText(path, JsonSerializer.Serialize(BuildComponentPromptPayload(plan, includeNeighborDetails, requestedNeighborIds), JsonOptions.Default), new UTF8Encoding(false));
    }

    private static void WriteJsonFile(string path, object value)
    {
        // Creates the parent folder before writing; a null directory name falls back to the
        // current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions.Default), new UTF8Encoding(false));
    }

    /// <summary>
    /// Returns an anonymous object whose shape is the prompt payload. It embeds the plan's evidence
    /// directly and also lists the paths of the evidence files, so the evidence is available in
    /// both forms.
    /// </summary>
    private static object BuildComponentPromptPayload(ComponentPromptPlan plan, bool includeNeighborDetails, IReadOnlyList<string> requestedNeighborIds)
    {
        // An explicit request list wins; an empty one means every adjacent component. For example,
        // an empty list with adjacent ids ["B", "C"] gives {B, C}, while a request of ["c"] gives
        // {c} only. Requested ids are not checked against the adjacent list.
        var requested = requestedNeighborIds.Count > 0
            ? requestedNeighborIds.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : plan.AdjacentComponentIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The evidence-location text is chosen by IsPartDocument. Neighbor file paths in
        // loaded_neighbor_detail_files and requested_neighbor_detail appear only when
        // includeNeighborDetails is true; otherwise they are an empty list and null.
        // neighbor_component_ids and neighbor_detail_files follow the set's own enumeration order,
        // while neighbor_details is sorted, so their orders can differ.
        return new
        {
            schema = "component_local_subgraph_prompt_input_v1",
            diagnostic_stage = plan.DiagnosticStage,
            knowledge_scope = plan.KnowledgeScope,
            full_evidence_location = plan.IsPartDocument
                ? "Single-part checking: only part/feature units are allowed and only the part-design knowledge library is used."
                : "Assembly group-internal part checking: functional-group checking has already run; only part/feature units are allowed and only the part-design knowledge library is used.",
            evidence_files = new
            {
                evidence_dir = plan.EvidenceDirectory,
                manifest = Path.Combine(plan.EvidenceDirectory, "manifest.json"),
                target_component = Path.Combine(plan.EvidenceDirectory, "target_component.json"),
                target_brep = Path.Combine(plan.EvidenceDirectory, "target_brep.json"),
                assembly_relations = Path.Combine(plan.EvidenceDirectory, "assembly_relations.json"),
                functional_group_context = Path.Combine(plan.EvidenceDirectory, "functional_group_context.json"),
                component_function_profile = Path.Combine(plan.EvidenceDirectory, "component_function_profile.json"),
                images = Path.Combine(plan.EvidenceDirectory, "images.json"),
                neighbors_dir = Path.Combine(plan.EvidenceDirectory, "neighbors"),
                loaded_neighbor_detail_files = includeNeighborDetails
                    ? requested.Select(id => Path.Combine(plan.EvidenceDirectory, "neighbors", SanitizeFileName(id) + ".json")).ToList()
                    : new List<string>()
            },
            component_function_profile = ComponentFunctionProfileForPrompt(plan),
            function_context_boundary = new
            {
                note = "Function-block context and selected inspection cards guide local evidence extraction only. They are not direct violation judgements.",
                product_description = plan.ProductDescription,
                purchased_component_hints = plan.PurchasedComponentHints,
                functional_block_context = plan.FunctionalBlockContext,
                part_function_profile = plan.PartFunctionProfile,
                assembly_function_profile = plan.AssemblyFunctionProfile,
                functional_group_context = plan.FunctionalGroupContext,
                matched_inspection_cards = plan.MatchedInspectionCards
            },
            preloaded_subgraph_frame = new
            {
                reference_resolution_order = "exact_by_component_instance_and_explicit_ids",
                functional_group_context = "none",
                target_faces = "component-scoped evidence directory",
                seed_faces_from_plan = "ComponentEvidencePackage.FaceRefs matched against AssemblyFaces as '<ComponentName>:face#<FaceIndex>'; falls back to same component only when FaceRefs is empty.",
                seed_features_from_plan = "ComponentEvidencePackage.FeatureIds matched against FeatureGraph.Features; falls back to same component only when FeatureIds is empty.",
                seed_relations_from_plan = "ComponentEvidencePackage.ContactIds/MateIds matched exactly; falls back to direct same-component relation scan only when ids are empty.",
                functional_group_instruction = "Functional-group diagnostics are generated before this component prompt. Here functional_group_context is read-only background context and must not produce functional_group/interface units.",
                image_view_instruction = "Part-level checking may use component-local B-rep faces/features from the initial extraction, but image evidence is restricted to functional_group_all_face_highlight images generated after functional-group split. Do not use initial extraction images or part_check reused images.",
                adjacent_context = "summary_only",
                neighbor_detail_file = "only when AI returns neighbor_detail_request.needs_neighbor_detail=true"
            },
            counts = new
            {
                features = plan.Features.Count,
                faces = plan.Faces.Count,
                contacts = plan.Contacts.Count,
                mates = plan.Mates.Count,
                functional_groups = CountFunctionalGroups(plan),
                images = plan.AvailableImages.Count,
                adjacent_components = plan.AdjacentComponentIds.Count
            },
            chunk = new
            {
                batch_id = plan.BatchId,
                index = plan.BatchIndex,
                count = plan.BatchCount,
                target_feature_ids = plan.BatchFeatureIds,
                note = "Mandatory. Every target_features item in this batch must produce one local_semantic_units item and one linked local_subgraphs item."
            },
            output_scope = "Generate part/feature-level diagnostic subgraphs directly for one component instance after functional-group checking has completed. Do not generate a global mechanical semantic graph or functional-group/interface units.",
            submission_constraints = new
            {
                diagnostic_stage = plan.DiagnosticStage,
                knowledge_scope = plan.KnowledgeScope,
                allowed_local_subgraph_types = new[] { "part", "feature" },
                prohibited_subgraph_types = new[] { "interface", "functional_group" },
                knowledge_library_rule = "part-design knowledge library only"
            },
            target_component = plan.Component,
            target_package = plan.Package,
            functional_group_context = plan.FunctionalGroupContext,
            part_check_evidence = BuildPartCheckEvidenceWithoutOldImages(plan.PartCheckEvidence),
            target_features = plan.Features,
            target_faces = plan.Faces,
            image_plan = new
            {
                restricted = true,
                note = "Use only functional_group_all_face_highlight images in this post-functional-group part-level stage."
            },
            requested_images = Array.Empty<object>(),
            reuse_image_refs = plan.AvailableImages,
            adjacent_contacts = plan.Contacts,
            adjacent_mates = plan.Mates,
            adjacent_components = plan.NeighborSummaries,
            neighbor_rules = new
            {
                neighbor_dependency_rule = "Use only target component B-rep, functional_group_all_face_highlight images, direct contacts/mates as part context, and adjacent summaries.",
                neighbor_detail_protocol = "Always output neighbor_detail_request. If a subgraph depends on neighbor geometry, set needs_neighbor_detail=true and list required component_ids.",
                inspection_focus = new[] { "mating face geometry", "motion pair", "occlusion/access path", "installation clearance", "coaxial relation", "support/locating relation"}
            },
            requested_neighbor_detail = includeNeighborDetails ? new
            {
                neighbor_component_ids = requested,
                note = "Only relation-scoped neighbor evidence is included. Full neighbor B-rep packages are excluded.",
                neighbor_detail_files = requested.Select(id => Path.Combine(plan.EvidenceDirectory, "neighbors", SanitizeFileName(id) + ".json")).ToList(),
                neighbor_details = BuildRequestedNeighborDetails(plan, requested)
            } : null
        };
    }

    /// <summary>
    /// Returns a copy of part-check evidence with its old image keys removed. An Undefined element
    /// becomes {"status":"missing"}, and any other non-object value (array, string, null) is
    /// returned as a clone with no image policy added.
    /// </summary>
    private static JsonElement BuildPartCheckEvidenceWithoutOldImages(JsonElement partCheckEvidence)
    {
        if (partCheckEvidence.ValueKind != JsonValueKind.Object)
            return partCheckEvidence.ValueKind == JsonValueKind.Undefined
                ? JsonSerializer.SerializeToElement(new { status = "missing" }, JsonOptions.Default)
                : partCheckEvidence.Clone();

        // Converts the element to a mutable JsonObject so keys can be removed. The empty-object
        // fallback only applies if that conversion does not yield an object.
        if (JsonSerializer.SerializeToNode(partCheckEvidence, JsonOptions.Default) is not JsonObject obj)
            obj = new JsonObject();

        // Removing a key that is absent is harmless, so the three removals run unconditionally.
        // For example, {"status":"ok","images":[1],"image_refs":[2]} keeps only "status" before
        // image_policy is added.
        obj.Remove("image_views");
        obj.Remove("image_refs");
        obj.Remove("images");
        // Any existing image_policy value is overwritten, so the result always carries this exact
        // text.
        obj["image_policy"] = "All initial extraction images and part_check reused images are excluded from the post-functional-group part-level checking stage. Use available_target_images with image_kind=functional_group_all_face_highlight only.";
        // Converts back to a JsonElement so that this method's return type is the same on every
        // path.
        return JsonSerializer.SerializeToElement(obj, JsonOptions.Default);
    }

    /// <summary>
    /// Builds the inline counterpart of the neighbor files written by
    /// WriteComponentEvidenceDirectory, using the same lookups and filtering. These entries use the
    /// key "excluded" and carry no load_rule or target id.
    /// </summary>
    private static List<object> BuildRequestedNeighborDetails(ComponentPromptPlan plan, IReadOnlySet<string> requested)
    {
        var list = new List<object>();
        // Sorting ignoring case makes the output order stable across runs regardless of the set's
        // internal order.
        foreach (var neighborId in requested.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            // Ids with no matching component, package or image plan still produce an entry; the
            // component is null and the helpers receive default elements.
            var neighborComponent = plan.NeighborComponents.FirstOrDefault(c => ReadString(c, "Id").Equals(neighborId, StringComparison.OrdinalIgnoreCase));
            var neighborPackage = plan.NeighborPackages.FirstOrDefault(p => ReadString(p, "ComponentId").Equals(neighborId, StringComparison.OrdinalIgnoreCase));
            var neighborImagePlan = plan.NeighborPartImagePlans.FirstOrDefault(p => ReadString(p, "ComponentId").Equals(neighborId, StringComparison.OrdinalIgnoreCase));
            var relatedContacts = plan.Contacts.Where(r => RelationTouchesComponent(r, neighborPackage, neighborComponent)).Select(r => r.Clone()).ToList();
            var relatedMates = plan.Mates.Where(r => RelationTouchesComponent(r, neighborPackage, neighborComponent)).Select(r => r.Clone()).ToList();
            var neighborRelationFaceRefs = relatedContacts
                .Concat(relatedMates)
                .SelectMany(r => ReadNeighborRelationFaceRefs(r, neighborPackage, neighborComponent))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Relations and face refs are computed exactly as at the matching step in
            // WriteComponentEvidenceDirectory, so the inline entries and the on-disk files agree
            // for the same plan.
            list.Add(new
            {
                neighbor_component_id = neighborId,
                note = "Relation-scoped neighbor evidence only.",
                component = neighborComponent.ValueKind == JsonValueKind.Undefined ? null : (object)BuildNeighborSummary(neighborComponent),
                related_contacts = relatedContacts,
                related_mates = relatedMates,
                relation_face_refs = neighborRelationFaceRefs,
                image_plan = BuildNeighborImagePlanRef(neighborImagePlan),
                excluded = new[] { "full_neighbor_component_brep_package", "unrelated_neighbor_features", "unrelated_neighbor_faces", "unrelated_neighbor_images" }
            });
        }
        // Has one entry per requested id. An empty set yields an empty list, not null.
        return list;
    }
}
