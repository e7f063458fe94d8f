/*
 * Collects the functional groups recorded on component prompt plans and turns each into evidence:
 * a B-rep subset of its member parts, a per-face highlight plan, interface face-ref lookups, image
 * filtering by those refs, and a Markdown summary. It also asks a Responses or Chat Completions
 * endpoint for a description of each group. That request step reads any interface_subset.json
 * under functional_group_evidence/<sanitized group id> to build a prompt, saves the prompt and raw
 * reply, and pulls a schema-tagged JSON object out of the reply. It then writes JSON and Markdown
 * files and assigns the descriptions back onto the plans. If any of that fails, fallback
 * descriptions are written and assigned through the same calls.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// Merges the group lists of all plans, keeping the first group seen for each group_id
    /// (case-insensitive) and dropping groups whose id is blank. Example: plan A holds G1 and g2,
    /// plan B holds g1 and G3; the result is A's G1, g2 and G3, sorted by id ignoring case.
    /// </summary>
    private static List<JsonObject> UniqueFunctionalGroups(IReadOnlyList<ComponentPromptPlan> plans)
    {
        var all = new List<JsonObject>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var plan in plans)
        {
            // A plan whose context has no "groups" array adds nothing, and OfType below silently
            // skips array entries that are not objects.
            if (plan.FunctionalGroupContext["groups"] is not JsonArray arr)
            {
                continue;
            }
            foreach (var group in arr.OfType<JsonObject>())
            {
                var id = NodeString(group, "group_id");
                if (!string.IsNullOrWhiteSpace(id) && seen.Add(id))
                {
                    // A copy is stored rather than the plan's own node; if the copy does not come
                    // back as a JsonObject, the original node is kept instead.
                    all.Add(CloneJsonNode(group) as JsonObject ?? group);
                }
            }
        }
        // Sorting reads group_id again from each stored object, so the order is case-insensitive
        // by id, not the order of discovery.
        return all.OrderBy(group => NodeString(group, "group_id"), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds the per-group B-rep document by copying, for each member plan sorted by ComponentId,
    /// its path, B-rep source, function profile and cloned features, faces, contacts and mates.
    /// Nothing is re-extracted here; the group object itself is embedded as a clone under
    /// source_group. An empty member list yields an empty member_parts array.
    /// </summary>
    private static JsonObject BuildFunctionalGroupPartBrepSubset(string groupId, JsonObject group, IReadOnlyList<ComponentPromptPlan> memberPlans)
    {
        var parts = new JsonArray();
        foreach (var plan in memberPlans.OrderBy(plan => plan.ComponentId, StringComparer.OrdinalIgnoreCase))
        {
            parts.Add(new JsonObject
            {
                ["component_id"] = plan.ComponentId,
                ["instance_name"] = plan.InstanceName,
                ["display_name"] = plan.DisplayName,
                ["component_path"] = ReadString(plan.Package, "Path"),
                ["brep_source"] = ReadString(plan.Package, "BrepSource"),
                ["reuse_policy"] = "B-rep faces/features are copied from the initial assembly SectionBrepExtractor report; this file is a functional-group split, not a new extraction.",
                ["function_profile"] = CloneJsonNode(plan.AssemblyFunctionProfile) ?? new JsonObject(),
                ["features"] = JsonSerializer.SerializeToNode(plan.Features.Select(item => item.Clone()).ToList(), JsonOptions.Default),
                ["faces"] = JsonSerializer.SerializeToNode(plan.Faces.Select(item => item.Clone()).ToList(), JsonOptions.Default),
                ["direct_contact_relations"] = JsonSerializer.SerializeToNode(plan.Contacts.Select(item => item.Clone()).ToList(), JsonOptions.Default),
                ["direct_mate_relations"] = JsonSerializer.SerializeToNode(plan.Mates.Select(item => item.Clone()).ToList(), JsonOptions.Default)
            });
        }
        // The usage_policy text steers later readers toward interface_subset.json for group
        // descriptions, keeping this full-face file for part-level checks.
        return new JsonObject
        {
            ["schema"] = "functional_group_part_brep_subset_v1",
            ["group_id"] = groupId,
            ["generation_stage"] = "after_functional_group_split",
            ["usage_policy"] = "Use this full group-split B-rep evidence for later part-style checks inside the functional group. Functional-group description should still use interface_subset.json instead of all faces.",
            ["source_group"] = CloneJsonNode(group),
            ["member_parts"] = parts
        };
    }

    /// <summary>
    /// Plans one isometric highlight image per face of every member component, with components
    /// sorted by ComponentId and faces by FaceIndex. Example: group "G1", component "c7" and face
    /// index 12 give feature_id face_0012 and plan_id G1_c7_face_0012. The output directory is
    /// &lt;groupRelativeDir&gt;/all_face_highlights/c7 and the file stem is face_0012.
    /// </summary>
    private static JsonObject BuildFunctionalGroupAllFaceHighlightPlanGroup(
        string groupId,
        string groupRelativeDir,
        IReadOnlyList<ComponentPromptPlan> memberPlans)
    {
        var components = new JsonArray();
        foreach (var plan in memberPlans.OrderBy(plan => plan.ComponentId, StringComparer.OrdinalIgnoreCase))
        {
            // The component path prefers the package's Path and falls back to the component's own
            // Path.
            var componentPath = FirstNonEmpty(ReadString(plan.Package, "Path"), ReadString(plan.Component, "Path"));
            var faces = new JsonArray();
            foreach (var face in plan.Faces.OrderBy(face => ReadInt(face, "FaceIndex")))
            {
                var faceRef = FaceEvidenceRef(face);
                var faceIndex = ReadInt(face, "FaceIndex");
                // Faces with no evidence ref, or with an index of zero or less (which includes a
                // missing index if ReadInt yields 0), get no highlight entry.
                if (string.IsNullOrWhiteSpace(faceRef) || faceIndex <= 0)
                {
                    continue;
                }
                // The 0000 format pads to four digits, so 7 becomes face_0007; indices above 9999
                // print in full and break the fixed width.
                var featureId = $"face_{faceIndex:0000}";
                faces.Add(new JsonObject
                {
                    ["plan_id"] = $"{SanitizeFileName(groupId)}_{SanitizeFileName(plan.ComponentId)}_{featureId}",
                    ["face_ref"] = faceRef,
                    ["face_index"] = faceIndex,
                    ["face_kind"] = ReadString(face, "FaceKind"),
                    ["feature_id"] = featureId,
                    ["views"] = new JsonArray("isometric"),
                    ["preferred_direction_mm"] = new JsonArray(1d, 1d, 1d),
                    ["output_relative_directory"] = Path.Combine(groupRelativeDir, "all_face_highlights", SanitizeFileName(plan.ComponentId)).Replace('\\', '/'),
                    ["output_file_stem"] = featureId
                });
            }
            // face_count is taken from all of the plan's faces, including skipped ones, so it can
            // exceed the length of the faces array.
            components.Add(new JsonObject
            {
                ["component_id"] = plan.ComponentId,
                ["instance_name"] = plan.InstanceName,
                ["display_name"] = plan.DisplayName,
                ["component_path"] = componentPath,
                ["face_count"] = plan.Faces.Count,
                ["faces"] = faces
            });
        }
        return new JsonObject
        {
            ["group_id"] = groupId,
            ["directory"] = groupRelativeDir,
            ["components"] = components
        };
    }

    /// <summary>
    /// Reads component_id from each object in member_components, drops blank ids, removes
    /// case-insensitive duplicates (keeping the first spelling) and sorts. A group without that
    /// array gives an empty list.
    /// </summary>
    private static List<string> FunctionalGroupMemberIds(JsonObject group)
    {
        var ids = new List<string>();
        if (group["member_components"] is not JsonArray arr)
        {
            return ids;
        }
        foreach (var item in arr.OfType<JsonObject>())
        {
            var id = NodeString(item, "component_id");
            if (!string.IsNullOrWhiteSpace(id))
            {
                ids.Add(id);
            }
        }
        return ids.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Maps each component id to the face refs it contributes to any interface of the group, taking
    /// both the a side and the b side of every relation. Keys and refs compare ignoring case.
    /// Example: {component_a_id: c1, face_a_ref: f3, component_b_id: c2, face_b_ref: f9} yields c1
    /// → {f3} and c2 → {f9}.
    /// </summary>
    private static Dictionary<string, HashSet<string>> InterfaceFaceRefsByComponent(JsonObject group)
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        if (group["interfaces"] is not JsonArray arr)
        {
            return result;
        }
        foreach (var item in arr.OfType<JsonObject>())
        {
            Add(NodeString(item, "component_a_id"), NodeString(item, "face_a_ref"));
            Add(NodeString(item, "component_b_id"), NodeString(item, "face_b_ref"));
        }
        return result;

        // A side with a blank component id or face ref is skipped on its own, so the other side of
        // the same interface is still recorded.
        void Add(string componentId, string faceRef)
        {
            if (string.IsNullOrWhiteSpace(componentId) || string.IsNullOrWhiteSpace(faceRef))
            {
                return;
            }
            if (!result.TryGetValue(componentId, out var refs))
            {
                refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                result[componentId] = refs;
            }
            refs.Add(faceRef);
        }
    }

    /// <summary>
    /// Lazily yields the images whose highlight or blocking-face refs share at least one ref with
    /// faceRefs. The check runs only when the sequence is enumerated.
    /// </summary>
    private static IEnumerable<JsonElement> FilterImagesByFaceRefs(IEnumerable<JsonElement> images, IReadOnlySet<string> faceRefs)
    {
        foreach (var image in images)
        {
            var refs = ReadStringArrayValue(image, "highlight_face_refs")
                .Concat(ReadStringArrayValue(image, "highlight_blocking_face_refs"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Overlaps uses the comparer of refs, so matching ignores case. An image that lists no
            // refs at all is never returned, even when faceRefs is empty.
            if (refs.Count > 0 && refs.Overlaps(faceRefs))
            {
                yield return image;
            }
        }
    }

    /// <summary>
    /// Writes a short Markdown evidence page: a title with the group id, a fixed note that only
    /// fit-related interface faces are included, and a line per member (in the order given) with
    /// its function introduction. It ends with one line per interface giving the relation id and
    /// both component names with their face refs in backticks.
    /// </summary>
    private static string BuildFunctionalGroupEvidenceMarkdown(string groupId, IReadOnlyList<ComponentPromptPlan> memberPlans, JsonObject group)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# {groupId} 功能组证据");
        sb.AppendLine();
        sb.AppendLine("## 接口子集");
        sb.AppendLine("只包含配合/接触/同轴/贴合/近零间隙等功能组判断相关面。");
        sb.AppendLine();
        sb.AppendLine("## 组内零件");
        foreach (var plan in memberPlans)
        {
            sb.AppendLine($"- {plan.ComponentId} {plan.DisplayName}: {ComponentProfileString(plan, "function_introduction")}");
        }
        sb.AppendLine();
        sb.AppendLine("## 关键接口");
        // When the group has no interfaces array, the key-interface heading is still written, just
        // with no items under it.
        if (group["interfaces"] is JsonArray arr)
        {
            foreach (var item in arr.OfType<JsonObject>())
            {
                sb.AppendLine($"- {NodeString(item, "relation_id")}: {NodeString(item, "component_a_name")} `{NodeString(item, "face_a_ref")}` <-> {NodeString(item, "component_b_name")} `{NodeString(item, "face_b_ref")}`");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Runs the whole group-description step and always routes the result through
    /// AssignFunctionalGroupDescriptions, whether it came from the model or from a fallback.
    /// </summary>
    private static async Task GenerateFunctionalGroupDescriptionsAsync(string model, string outputDir, IReadOnlyList<ComponentPromptPlan> plans, DiagnosticContextArtifacts diagnosticContext, HttpClient http, string baseUrl, string apiMode)
    {
        var contextDir = Path.Combine(outputDir, "diagnostic_context");
        Directory.CreateDirectory(contextDir);
        var jsonPath = Path.Combine(contextDir, "functional_group_descriptions.json");
        var markdownPath = Path.Combine(contextDir, "functional_group_descriptions.md");
        var promptPath = Path.Combine(contextDir, "functional_group_descriptions_prompt.md");
        var rawPath = Path.Combine(contextDir, "functional_group_descriptions_response.json");
        // The output paths are set on the shared context before any work, so they are recorded
        // even when a fallback is written.
        diagnosticContext.FunctionalGroupDescriptionsPath = jsonPath;
        diagnosticContext.FunctionalGroupDescriptionsMarkdownPath = markdownPath;

        var groups = UniqueFunctionalGroups(plans);
        // Falls back without a request when there are no groups or every plan is a part document.
        // Unlike the other two paths, this one does not call AssignFunctionalGroupInspectionCards.
        if (groups.Count == 0 || plans.All(plan => plan.IsPartDocument))
        {
            var fallback = BuildFallbackFunctionalGroupDescriptions(groups, "disabled_or_no_groups", "No assembly functional groups were available.");
            WriteJsonFile(jsonPath, fallback);
            File.WriteAllText(markdownPath, BuildFunctionalGroupDescriptionsMarkdown(fallback));
            AssignFunctionalGroupDescriptions(plans, fallback);
            return;
        }

        try
        {
            // Built inside the try, so an unreadable interface_subset.json ends in the fallback.
            var prompt = BuildFunctionalGroupDescriptionPrompt(outputDir, plans, groups, diagnosticContext);
            File.WriteAllText(promptPath, prompt);
            // Only the exact value "responses" selects the Responses request and endpoint; any
            // other apiMode goes to chat/completions with an empty array as the third argument.
            object request = apiMode == "responses"
                ? BuildResponsesRequest(model, prompt)
                : BuildChatCompletionsRequest(model, prompt, Array.Empty<string>());
            var endpoint = apiMode == "responses" ? baseUrl + "/responses" : baseUrl + "/chat/completions";
            using var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions.Default), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(endpoint, content);
            var raw = await response.Content.ReadAsStringAsync();
            // The raw body is saved before the status check, so error replies also stay on disk
            // for inspection.
            File.WriteAllText(rawPath, raw);
            if (!response.IsSuccessStatusCode)
            {
                // The exception is caught below, and its message becomes the reason stored in the
                // fallback.
                throw new InvalidOperationException($"OpenAI API returned {(int)response.StatusCode}: {response.ReasonPhrase}");
            }
            var text = ExtractResponseText(raw);
            // The reply text must contain a JSON object carrying this schema name; otherwise the
            // step fails into the fallback.
            var json = ExtractJsonObjectWithSchema(text, "functional_group_descriptions_v1");
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException("functional_group_descriptions_v1 JSON was not found in AI response.");
            }
            // The normalized JSON is written first and then read back, so the Markdown and the
            // plan assignments use exactly what is on disk. Clone keeps the root usable after the
            // document is disposed.
            File.WriteAllText(jsonPath, NormalizeFunctionalGroupDescriptionsJson(json));
            using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
            var root = doc.RootElement.Clone();
            File.WriteAllText(markdownPath, BuildFunctionalGroupDescriptionsMarkdown(root));
            AssignFunctionalGroupDescriptions(plans, root);
            AssignFunctionalGroupInspectionCards(plans, 5);
        }
        catch (Exception ex)
        {
            // Catches every failure in the try, including HTTP, I/O, prompt-input parsing and
            // extraction errors, and records ex.Message as the fallback reason.
            var fallback = BuildFallbackFunctionalGroupDescriptions(groups, "diagnostic_context_fallback", ex.Message);
            WriteJsonFile(jsonPath, fallback);
            File.WriteAllText(markdownPath, BuildFunctionalGroupDescriptionsMarkdown(fallback));
            AssignFunctionalGroupDescriptions(plans, fallback);
            AssignFunctionalGroupInspectionCards(plans, 5);
        }
    }

    /// <summary>
    /// Builds the prompt by serializing an anonymous input object and embedding it in a fixed
    /// instruction text. That text tells the model to use only member function profiles and
    /// relation-scoped interface evidence, and to answer with a single fenced
    /// functional_group_descriptions_v1 object.
    /// </summary>
    private static string BuildFunctionalGroupDescriptionPrompt(
        string outputDir,
        IReadOnlyList<ComponentPromptPlan> plans,
        IReadOnlyList<JsonObject> groups,
        DiagnosticContextArtifacts diagnosticContext)
    {
        // The static scout rules are inlined as text when the file exists and as an empty string
        // otherwise.
        var input = new
        {
            schema = "functional_group_description_input_v1",
            task = "Generate detailed functional descriptions for each functional group before design-fault judgement.",
            source_artifacts = new
            {
                component_function_introductions = diagnosticContext.ComponentFunctionIntroductionsPath,
                functional_group_relationships = diagnosticContext.FunctionalGroupRelationshipsPath,
                functional_group_static_scout_rules = diagnosticContext.FunctionalGroupStaticScoutRulesPath
            },
            evidence_boundary = "This input intentionally excludes all_face_highlights and other full-face image manifests. Functional-group descriptions use component function profiles, interface/contact/mate B-rep facts, and static scout rules only.",
            static_scout_rules = File.Exists(diagnosticContext.FunctionalGroupStaticScoutRulesPath) ? File.ReadAllText(diagnosticContext.FunctionalGroupStaticScoutRulesPath) : "",
            groups = groups.Select(group =>
            {
                var groupId = NodeString(group, "group_id");
                // The evidence directory uses the same sanitized group id as the folder name that
                // other steps write into.
                var evidenceDir = Path.Combine(outputDir, "functional_group_evidence", SanitizeFileName(groupId));
                var interfaceSubsetPath = Path.Combine(evidenceDir, "interface_subset.json");
                var partBrepPath = Path.Combine(evidenceDir, "group_part_brep.json");
                // A missing interface_subset.json gives null. A malformed one makes JsonNode.Parse
                // throw, which propagates to the caller's catch.
                var interfaceSubset = File.Exists(interfaceSubsetPath) ? JsonNode.Parse(File.ReadAllText(interfaceSubsetPath)) : null;
                // Member ids are resolved to plans by case-insensitive ComponentId, taking the
                // first match; ids with no matching plan are dropped from members.
                return new
                {
                    group_id = groupId,
                    interface_subset_path = interfaceSubsetPath,
                    full_brep_path = partBrepPath,
                    full_brep_usage = "Only use relation-scoped faces/features already present in interface_subset for this description. The full B-rep path is recorded for traceability and later part-level checks; do not load all faces or all face highlight images here.",
                    members = FunctionalGroupMemberIds(group)
                        .Select(id => plans.FirstOrDefault(plan => plan.ComponentId.Equals(id, StringComparison.OrdinalIgnoreCase)))
                        .Where(plan => plan != null)
                        .Select(plan => new
                        {
                            component_id = plan!.ComponentId,
                            instance_name = plan.InstanceName,
                            display_name = plan.DisplayName,
                            assembly_function_profile = plan.AssemblyFunctionProfile
                        })
                        .ToList(),
                    interface_subset = interfaceSubset
                };
            }).ToList()
        };
        // The input is serialized with the shared JsonOptions.Default, so naming and formatting
        // match the other JSON written by this class.
        var inputJson = JsonSerializer.Serialize(input, JsonOptions.Default);
        // In this $$ raw string only {{...}} interpolates, so the single braces of the schema
        // example stay literal and only inputJson is inserted.
        return $$"""
You are a mechanical assembly function analyst. Answer in Chinese.

Task:
- For each functional group, use only the member function profiles and the relation-scoped interface evidence.
- Describe how the group achieves its function in an evidence-grounded way: which parts participate, which exact face pairs or mate relations provide locating/support/fit/transmission/sealing/guiding/fastening, and what should be checked later.
- For every critical interface, state relation_id, evidence_class, relation_source, participating components, face_pair, mechanical role, function_realization, and judgement_relevance.
- Distinguish explicit SolidWorks mates from B-rep-derived contacts, planar coincident/flush contacts, coaxial cylindrical fits, and near-zero-gap spatial contacts.
- Use the assembly/function-group static scout rules to make the description retrieval-oriented for assembly-interface and functional-group risks.
- Do not use full part evidence for this group-level description except as a file reference for later part-level checks.
- Do not load or reference all_face_highlights, all_face_highlight_export_manifest, or images of every face. They are reserved for the later part-level checking stage.
- Do not judge final design errors here. Produce detailed functional descriptions for downstream judgement.
- Treat B-rep-derived contacts/coincident faces/coaxial fits/near-zero-gap candidates as valid functional interfaces even without explicit SolidWorks mates.
- Return exactly one fenced JSON object. No prose outside the JSON block.

Return schema:
```json
{
  "schema": "functional_group_descriptions_v1",
  "generation_mode": "ai_from_component_functions_and_interface_subset",
  "diagnostic_stage": "functional_group_check",
  "knowledge_scope": "assembly_knowledge",
  "groups": [
    {
      "group_id": "functional_group_001",
      "diagnostic_stage": "functional_group_check",
      "knowledge_scope": "assembly_knowledge",
      "function_summary": "该功能组整体实现什么功能",
      "member_component_functions": [
        { "component_id": "component_1", "function_in_group": "该零件在功能组中的作用" }
      ],
      "working_principle": "零件之间通过哪些接触/配合/同轴/贴合关系实现功能",
      "critical_interfaces": [
        {
          "relation_id": "contact_x",
          "evidence_class": "explicit_mate|brep_planar_contact|brep_coaxial_fit|brep_near_zero_gap_contact|brep_spatial_contact_candidate",
          "relation_source": "solidworks_mate|brep_geometry_contact",
          "component_pair": ["component_a", "component_b"],
          "interface_function": "定位/支撑/导向/密封/传力等",
          "face_pair": "human-readable face pair",
          "function_realization": "说明这个面-面关系如何实现功能组功能",
          "judgement_relevance": "说明为什么这个接口是功能组设计合理性判定关键",
          "evidence_refs": ["real relation ids or face refs"]
        }
      ],
      "interface_realization_steps": ["按接口顺序说明该功能组如何从零件功能画像和面-面关系实现整体功能"],
      "group_level_judgement_focus": ["后续功能组设计判定需要关注的点"],
      "part_level_followup_scope": ["该组内后续需要做零件式查错的零件"],
      "evidence_refs": ["real group ids, component ids, relation ids, face refs, image names"],
      "confidence": "low|medium|high"
    }
  ]
}
```

Input evidence:
```json
{{inputJson}}
```
""";
    }
}
