/*
 * Builds the assembly-level JSON that describes functional-group interfaces, using the
 * per-component prompt plans. A case-insensitive component lookup comes first; each B-rep contact
 * and SolidWorks mate is resolved through it into an interface record. Keyword and threshold
 * helpers label each record with an evidence class, a certainty and a functional hint. The
 * finished interface array can then be used to group components into connected sets by
 * breadth-first search. A separate fallback path turns already-described functional groups into
 * low-confidence local subgraph entries, each carrying a message.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// Each group with a non-blank group_id gets one semantic unit and one subgraph, paired by a
    /// shared numbered id. Groups with blank ids are skipped before the counter moves, so numbering
    /// has no gaps: if the second of three groups is blank, the others get fg_subgraph_001 and
    /// fg_subgraph_002.
    /// </summary>
    private static JsonObject BuildFallbackFunctionalGroupLocalSubgraphs(IReadOnlyList<JsonObject> groups, string message)
    {
        var localSemanticUnits = new JsonArray();
        var localSubgraphs = new JsonArray();
        var index = 0;
        foreach (var group in groups)
        {
            var groupId = NodeString(group, "group_id");
            if (string.IsNullOrWhiteSpace(groupId)) continue;
            index++;
            // The 000 format pads to three digits, so index 7 becomes fg_subgraph_007. Index 1000
            // simply prints as 1000.
            var subgraphId = $"fg_subgraph_{index:000}";
            localSemanticUnits.Add(new JsonObject
            {
                ["local_id"] = $"fg_unit_{index:000}",
                ["linked_subgraph_id"] = subgraphId,
                ["diagnostic_stage"] = DiagnosticFlowTerms.StageFunctionalGroupCheck,
                ["knowledge_scope"] = DiagnosticFlowTerms.KnowledgeScopeAssembly,
                ["anchor_type"] = "functional_group",
                ["anchor_id"] = groupId,
                ["pattern_type"] = "functional_group_interface",
                ["primary_view"] = "assembly_contact_fit",
                ["retrieval_sentence"] = groupId + " 包含基于接触和配合关系形成的功能接口。",
                ["retrieval_chain"] = new JsonObject
                {
                    ["geometric_fact_for_retrieval"] = "功能组包含接触、配合或位置邻接接口。",
                    ["mechanical_role"] = "功能组接口承担定位、支撑、连接、导向或传力等装配作用。",
                    ["process_assembly_maintenance_semantics"] = "功能组接口需要后续与装配知识库详细判定块对比。",
                },
                ["inspection_card_refs"] = new JsonArray(),
                ["evidence_refs"] = new JsonArray(groupId),
            });
            // The source group and its interfaces go through CloneJsonNode instead of being
            // attached directly, because a System.Text.Json node can belong to only one parent. A
            // group without an interfaces entry gets an empty array.
            localSubgraphs.Add(new JsonObject
            {
                ["id"] = subgraphId,
                ["group_id"] = groupId,
                ["pattern_type"] = "functional_group_interface",
                ["primary_view"] = "assembly_contact_fit",
                ["retrieval_sentence"] = groupId + " 包含基于接触和配合关系形成的功能接口。",
                ["roles"] = new JsonArray(),
                ["evidence"] = new JsonArray(CloneJsonNode(group)),
                ["critical_interfaces"] = CloneJsonNode(group["interfaces"]) ?? new JsonArray(),
                ["confidence"] = "low",
                ["reason"] = "fallback: " + message,
            });
        }

        // The envelope allows only functional_group and interface anchors and forbids part and
        // feature. missing_facts stays empty on this fallback path.
        return new JsonObject
        {
            ["schema"] = "functional_group_local_subgraphs_v1",
            ["generation_mode"] = "fallback_after_functional_group_description",
            ["diagnostic_stage"] = DiagnosticFlowTerms.StageFunctionalGroupCheck,
            ["knowledge_scope"] = DiagnosticFlowTerms.KnowledgeScopeAssembly,
            ["allowed_anchor_types"] = new JsonArray("functional_group", "interface"),
            ["forbidden_anchor_types"] = new JsonArray("part", "feature"),
            ["message"] = message,
            ["local_semantic_units"] = localSemanticUnits,
            ["local_subgraphs"] = localSubgraphs,
            ["missing_facts"] = new JsonArray(),
        };
    }

    /// <summary>
    /// Maps every non-blank identifying string of a plan (id, instance name, display name, package
    /// Path and FileName) to that plan, so relations can name a component in any of these forms.
    /// Keys compare case-insensitively. When two plans share a key, the later plan overwrites the
    /// earlier one.
    /// </summary>
    private static Dictionary<string, ComponentPromptPlan> BuildComponentLookup(IReadOnlyList<ComponentPromptPlan> plans)
    {
        var result = new Dictionary<string, ComponentPromptPlan>(StringComparer.OrdinalIgnoreCase);
        foreach (var plan in plans)
        {
            void Add(string? key)
            {
                if (!string.IsNullOrWhiteSpace(key)) result[key] = plan;
            }

            Add(plan.ComponentId);
            Add(plan.InstanceName);
            Add(plan.DisplayName);
            Add(ReadString(plan.Package, "Path"));
            Add(ReadString(plan.Package, "FileName"));
        }

        return result;
    }

    /// <summary>
    /// Emits contact records first, then mate records, into one array. Both passes share the added
    /// set, whose keys carry a contact: or mate: prefix, so a contact and a mate may reuse the same
    /// id. Duplicate ids within one kind are dropped after the first.
    /// </summary>
    private static JsonArray BuildFunctionGroupInterfaces(
        IReadOnlyList<ComponentPromptPlan> plans,
        IReadOnlyDictionary<string, ComponentPromptPlan> componentLookup)
    {
        var array = new JsonArray();
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var contact in plans.SelectMany(plan => plan.Contacts))
        {
            // The fallback number comes from added.Count, which counts contacts and mates
            // together. It also counts ids whose relation was later skipped. After three recorded
            // contacts, an unnamed mate becomes mate_004.
            var id = FirstNonEmpty(ReadString(contact, "Id"), $"contact_{added.Count + 1:000}");
            if (!added.Add("contact:" + id)) continue;

            var first = ResolveRelationComponent(componentLookup,
                ReadString(contact, "ComponentA"),
                ReadString(contact, "ComponentDisplayNameA"),
                ReadString(contact, "ComponentPathA"),
                ReadString(contact, "ComponentFileNameA"));
            var second = ResolveRelationComponent(componentLookup,
                ReadString(contact, "ComponentB"),
                ReadString(contact, "ComponentDisplayNameB"),
                ReadString(contact, "ComponentPathB"),
                ReadString(contact, "ComponentFileNameB"));
            // A relation is kept when at least one side resolves to a known plan. The unresolved
            // side is written with an empty component id.
            if (first == null && second == null) continue;

            var faceA = ReadInt(contact, "FaceA");
            var faceB = ReadInt(contact, "FaceB");
            // A contact with no positive face index on either side carries no face-level evidence,
            // so it is dropped. One positive face is enough to keep the contact.
            if (faceA <= 0 && faceB <= 0) continue;

            // The face reference prefers the raw ComponentA/B string over the resolved instance
            // name. Face 12 on component P gives P:face#12; a non-positive face gives an empty
            // string.
            array.Add(new JsonObject
            {
                ["relation_id"] = id,
                ["relation_type"] = "brep_contact",
                ["relation_source"] = "brep_geometry_contact",
                ["evidence_class"] = ClassifyBrepInterfaceEvidence(contact),
                ["contact_certainty"] = EstimateBrepInterfaceCertainty(contact),
                ["functional_interface_hint"] = InferFunctionalInterfaceHint(contact),
                ["relation_role"] = FirstNonEmpty(ReadString(contact, "MateRole"), ReadString(contact, "ContactKind"), "contact"),
                ["geometric_contact_basis"] = "B-rep face pair spatial relation such as near-zero gap, coplanar/parallel normals, overlapping planar regions, coaxial cylinders, matching radius, positional coincidence, or direct contact candidate.",
                ["component_a_id"] = first?.ComponentId ?? "",
                ["component_a_name"] = FirstNonEmpty(ReadString(contact, "ComponentDisplayNameA"), ReadString(contact, "ComponentA")),
                ["face_a_ref"] = faceA <= 0 ? "" : $"{FirstNonEmpty(ReadString(contact, "ComponentA"), first?.InstanceName)}:face#{faceA}",
                ["face_a_kind"] = ReadString(contact, "FaceKindA"),
                ["face_a_role"] = FirstNonEmpty(ReadString(contact, "FaceRoleA"), ReadString(contact, "SurfaceProcessRoleA")),
                ["component_b_id"] = second?.ComponentId ?? "",
                ["component_b_name"] = FirstNonEmpty(ReadString(contact, "ComponentDisplayNameB"), ReadString(contact, "ComponentB")),
                ["face_b_ref"] = faceB <= 0 ? "" : $"{FirstNonEmpty(ReadString(contact, "ComponentB"), second?.InstanceName)}:face#{faceB}",
                ["face_b_kind"] = ReadString(contact, "FaceKindB"),
                ["face_b_role"] = FirstNonEmpty(ReadString(contact, "FaceRoleB"), ReadString(contact, "SurfaceProcessRoleB")),
                ["process_pair"] = new JsonObject
                {
                    ["a"] = ReadString(contact, "SurfaceProcessRoleA"),
                    ["b"] = ReadString(contact, "SurfaceProcessRoleB"),
                    ["confidence_a"] = ReadString(contact, "ProcessConfidenceA"),
                    ["confidence_b"] = ReadString(contact, "ProcessConfidenceB"),
                },
                ["fit_metrics"] = new JsonObject
                {
                    ["gap_mm"] = ReadNullableNumber(contact, "GapMm"),
                    ["normal_dot"] = ReadNullableNumber(contact, "NormalDot"),
                    ["overlap_measure_mm2"] = ReadNullableNumber(contact, "OverlapMeasureMm2"),
                    ["axis_distance_mm"] = ReadNullableNumber(contact, "AxisDistanceMm"),
                    ["axial_overlap_mm"] = ReadNullableNumber(contact, "AxialOverlapMm"),
                    ["radius_a_mm"] = ReadNullableNumber(contact, "RadiusAmm"),
                    ["radius_b_mm"] = ReadNullableNumber(contact, "RadiusBmm"),
                    ["confidence"] = ReadNullableNumber(contact, "Confidence"),
                },
                ["evidence"] = FirstNonEmpty(ReadString(contact, "Evidence"), ReadString(contact, "ProcessBasisA"), ReadString(contact, "ProcessBasisB")),
                ["diagnostic_use"] = "Use this B-rep-derived interface to judge functional-group design even when there is no explicit SolidWorks mate: locating/support/fit/transmission/sealing/guiding/fastening and whether the participating faces are appropriate.",
            });
        }

        // Mates need no face indices and always get explicit evidence and certainty. Their face
        // refs are empty, so concrete faces can only come from contact entries.
        foreach (var mate in plans.SelectMany(plan => plan.Mates))
        {
            var id = FirstNonEmpty(ReadString(mate, "Id"), $"mate_{added.Count + 1:000}");
            if (!added.Add("mate:" + id)) continue;

            var first = ResolveRelationComponent(componentLookup,
                ReadString(mate, "ComponentA"),
                ReadString(mate, "ComponentDisplayNameA"),
                ReadString(mate, "ComponentPathA"),
                ReadString(mate, "ComponentFileNameA"));
            var second = ResolveRelationComponent(componentLookup,
                ReadString(mate, "ComponentB"),
                ReadString(mate, "ComponentDisplayNameB"),
                ReadString(mate, "ComponentPathB"),
                ReadString(mate, "ComponentFileNameB"));
            if (first == null && second == null) continue;

            array.Add(new JsonObject
            {
                ["relation_id"] = id,
                ["relation_type"] = "solidworks_mate",
                ["relation_source"] = "solidworks_mate",
                ["evidence_class"] = "explicit_mate",
                ["contact_certainty"] = "explicit",
                ["functional_interface_hint"] = InferMateFunctionalInterfaceHint(mate),
                ["relation_role"] = FirstNonEmpty(ReadString(mate, "MateTypeName"), ReadString(mate, "MateName"), "mate"),
                ["component_a_id"] = first?.ComponentId ?? "",
                ["component_a_name"] = FirstNonEmpty(ReadString(mate, "ComponentDisplayNameA"), ReadString(mate, "ComponentA")),
                ["face_a_ref"] = "",
                ["component_b_id"] = second?.ComponentId ?? "",
                ["component_b_name"] = FirstNonEmpty(ReadString(mate, "ComponentDisplayNameB"), ReadString(mate, "ComponentB")),
                ["face_b_ref"] = "",
                ["evidence"] = FirstNonEmpty(ReadString(mate, "Evidence"), "solidworks_mate"),
                ["diagnostic_use"] = "Mate relation is included as functional-group relation evidence; use contact entries for concrete face refs when available.",
            });
        }

        return array;
    }

    /// <summary>
    /// The checks run from most to least specific and the first match wins. The cylindrical and
    /// planar checks need a matching word in the combined kind text plus all of their metrics.
    /// Example: kind cylinder, axis distance 0.02, axial overlap 5, radii 10 and 10 gives
    /// brep_coaxial_fit.
    /// </summary>
    private static string ClassifyBrepInterfaceEvidence(JsonElement contact)
    {
        var kindA = ReadString(contact, "FaceKindA");
        var kindB = ReadString(contact, "FaceKindB");
        var gap = ReadNullableNumber(contact, "GapMm");
        var normal = ReadNullableNumber(contact, "NormalDot");
        var overlap = ReadNullableNumber(contact, "OverlapMeasureMm2");
        var axisDistance = ReadNullableNumber(contact, "AxisDistanceMm");
        var axialOverlap = ReadNullableNumber(contact, "AxialOverlapMm");
        var radiusA = ReadNullableNumber(contact, "RadiusAmm");
        var radiusB = ReadNullableNumber(contact, "RadiusBmm");
        // Kind text joins contact kind, mate role and both face kinds into one string. A keyword
        // in any of them can trigger the shape branches below.
        var kindText = $"{ReadString(contact, "ContactKind")} {ReadString(contact, "MateRole")} {kindA} {kindB}".ToLowerInvariant();

        if ((kindText.Contains("cyl") || kindText.Contains("圆柱"))
            && axisDistance.HasValue && axisDistance.Value <= 0.05
            && axialOverlap.HasValue && axialOverlap.Value > 0
            && radiusA.HasValue && radiusA.Value > 0
            && radiusB.HasValue && radiusB.Value > 0)
        {
            return "brep_coaxial_fit";
        }

        // Comparing the absolute normal dot to 1 accepts both parallel and opposed normals. A dot
        // of -0.95 gives a difference of 0.05, within 0.08, so it passes.
        if ((kindText.Contains("plane") || kindText.Contains("planar") || kindText.Contains("平面"))
            && gap.HasValue && gap.Value <= 0.05
            && normal.HasValue && Math.Abs(Math.Abs(normal.Value) - 1.0) <= 0.08
            && overlap.HasValue && overlap.Value > 0)
        {
            return "brep_planar_contact";
        }

        // Without a recognised shape word, a gap of 0.05 mm or less is still reported, but only as
        // a generic near-zero-gap contact.
        if (gap.HasValue && gap.Value <= 0.05)
        {
            return "brep_near_zero_gap_contact";
        }

        // This looser axis check (0.1 instead of 0.05) needs no cylinder keyword or radii. It
        // catches alignments the strict coaxial test rejected.
        if (axisDistance.HasValue && axisDistance.Value <= 0.1 && axialOverlap.HasValue && axialOverlap.Value > 0)
        {
            return "brep_coaxial_or_aligned_candidate";
        }

        return "brep_spatial_contact_candidate";
    }

    /// <summary>
    /// An explicit Confidence of 0.45 or more decides the result before any geometry is checked.
    /// Confidence 0.5 with gap 0.01 and positive overlap returns medium, not high. A lower or
    /// missing confidence falls through to the gap, overlap and axis tests.
    /// </summary>
    private static string EstimateBrepInterfaceCertainty(JsonElement contact)
    {
        var confidence = ReadNullableNumber(contact, "Confidence");
        if (confidence.HasValue && confidence.Value >= 0.80)
        {
            return "high";
        }

        if (confidence.HasValue && confidence.Value >= 0.45)
        {
            return "medium";
        }

        var gap = ReadNullableNumber(contact, "GapMm");
        var overlap = ReadNullableNumber(contact, "OverlapMeasureMm2");
        var axisDistance = ReadNullableNumber(contact, "AxisDistanceMm");
        if (gap.HasValue && gap.Value <= 0.02 && overlap.HasValue && overlap.Value > 0)
        {
            return "high";
        }

        if ((gap.HasValue && gap.Value <= 0.05) || (axisDistance.HasValue && axisDistance.Value <= 0.05))
        {
            return "medium";
        }

        return "low";
    }

    /// <summary>
    /// Role, kind, process-role and evidence texts are joined, and the first keyword group that
    /// matches picks the hint. Order therefore matters: text holding both cylinder and bearing
    /// returns the centering hint, not the supporting one.
    /// </summary>
    private static string InferFunctionalInterfaceHint(JsonElement contact)
    {
        var text = string.Join(" ",
            ReadString(contact, "MateRole"),
            ReadString(contact, "ContactKind"),
            ReadString(contact, "FaceRoleA"),
            ReadString(contact, "FaceRoleB"),
            ReadString(contact, "SurfaceProcessRoleA"),
            ReadString(contact, "SurfaceProcessRoleB"),
            ReadString(contact, "Evidence"));

        // Lowercasing only affects the Latin keywords; each group also checks Chinese substrings,
        // which are unaffected by case.
        text = text.ToLowerInvariant();
        if (text.Contains("seal") || text.Contains("密封"))
        {
            return "sealing_interface";
        }

        if (text.Contains("guide") || text.Contains("slide") || text.Contains("导向") || text.Contains("滑动"))
        {
            return "guiding_or_sliding_interface";
        }

        if (text.Contains("coax") || text.Contains("cyl") || text.Contains("同轴") || text.Contains("圆柱"))
        {
            return "centering_or_rotational_fit_interface";
        }

        if (text.Contains("locat") || text.Contains("datum") || text.Contains("定位"))
        {
            return "locating_interface";
        }

        if (text.Contains("support") || text.Contains("bearing") || text.Contains("支撑"))
        {
            return "supporting_interface";
        }

        if (text.Contains("fasten") || text.Contains("bolt") || text.Contains("螺"))
        {
            return "fastening_interface";
        }

        return "contact_or_load_transfer_interface";
    }

    /// <summary>
    /// Reads mate type, name and evidence together and returns on the first match. A mate named
    /// both coincident and parallel is classed as locating or flush.
    /// </summary>
    private static string InferMateFunctionalInterfaceHint(JsonElement mate)
    {
        var text = $"{ReadString(mate, "MateTypeName")} {ReadString(mate, "MateName")} {ReadString(mate, "Evidence")}".ToLowerInvariant();
        if (text.Contains("coincident") || text.Contains("重合")) return "locating_or_flush_mate_interface";
        if (text.Contains("concentric") || text.Contains("同心") || text.Contains("同轴")) return "centering_or_rotational_fit_interface";
        if (text.Contains("distance") || text.Contains("距离")) return "clearance_or_positioning_mate_interface";
        if (text.Contains("parallel") || text.Contains("平行")) return "orientation_constraint_interface";
        return "explicit_assembly_constraint_interface";
    }

    /// <summary>
    /// Builds an undirected graph over the plans' non-blank component ids; each interface whose two
    /// ids are both known adds one edge. Interfaces with a blank or unknown id add no edge.
    /// </summary>
    private static List<List<string>> BuildRelationConnectedGroups(IReadOnlyList<ComponentPromptPlan> plans, JsonArray interfaces)
    {
        var validIds = plans
            .Select(plan => plan.ComponentId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var adjacency = validIds.ToDictionary(id => id, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

        foreach (var item in interfaces.OfType<JsonObject>())
        {
            var first = NodeString(item, "component_a_id");
            var second = NodeString(item, "component_b_id");
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second) || !validIds.Contains(first) || !validIds.Contains(second)) continue;
            adjacency[first].Add(second);
            adjacency[second].Add(first);
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<List<string>>();
        // Walking ids in sorted order and marking nodes seen before they are queued keeps each
        // component in exactly one group. It also keeps group order stable from run to run.
        foreach (var id in validIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
        {
            if (!seen.Add(id)) continue;
            var queue = new Queue<string>();
            var group = new List<string>();
            queue.Enqueue(id);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                group.Add(current);
                foreach (var next in adjacency[current])
                {
                    if (seen.Add(next)) queue.Enqueue(next);
                }
            }
            // A single-component group survives only if some interface names it on either side,
            // such as a contact whose other side did not resolve. This test scans the whole
            // interface array for every group.
            if (group.Count > 1 || interfaces.OfType<JsonObject>().Any(item => NodeString(item, "component_a_id").Equals(id, StringComparison.OrdinalIgnoreCase) || NodeString(item, "component_b_id").Equals(id, StringComparison.OrdinalIgnoreCase)))
                result.Add(group.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList());
        }

        return result;
    }

    /// <summary>
    /// Keys are tried in the order given, and the first non-blank key found in the lookup wins.
    /// Callers pass id, display name, path, then file name.
    /// </summary>
    private static ComponentPromptPlan? ResolveRelationComponent(IReadOnlyDictionary<string, ComponentPromptPlan> lookup, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(key) && lookup.TryGetValue(key, out var plan)) return plan;
        }

        return null;
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property or any non-number value. A quoted
    /// string such as "0.5" therefore counts as absent, not as a number.
    /// </summary>
    private static double? ReadNullableNumber(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number))
        {
            return null;
        }

        return number;
    }

    /// <summary>
    /// Returns an empty string when the plan has no assembly function profile, so callers need no
    /// null check before reading a property.
    /// </summary>
    private static string ComponentProfileString(ComponentPromptPlan plan, string property) =>
        plan.AssemblyFunctionProfile == null ? "" : NodeString(plan.AssemblyFunctionProfile, property);
}
