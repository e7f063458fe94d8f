/*
 * Checks and reshapes the JSON produced for one mechanical component. It validates a
 * local-subgraph block against a ComponentPromptPlan and returns a list of problem messages. It
 * extracts a neighbor-detail request limited to the plan's adjacent components and builds subgraph
 * objects from local semantic units. It also collects image paths for the component and its
 * requested neighbors, resolves adjacent component ids from contact and mate relations by instance
 * name or full path, and builds neighbor summaries and face references. The read helpers return
 * empty strings, empty lists or null instead of throwing when a property is missing or has the
 * wrong type.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// The id is linked_subgraph_id, with "sg_" plus local_id passed to FirstNonEmpty as the
    /// fallback; for example, a unit with local_id "u3" and no linked id gets "sg_u3". Confidence
    /// is fixed at 0.5 for every generated subgraph.
    /// </summary>
    private static JsonObject BuildSubgraphFromUnit(JsonObject unit)
    {
        return new JsonObject
        {
            ["id"] = FirstNonEmpty(NodeString(unit, "linked_subgraph_id"), "sg_" + NodeString(unit, "local_id")),
            ["pattern_type"] = NodeString(unit, "pattern_type"),
            ["primary_view"] = NodeString(unit, "primary_view"),
            ["retrieval_sentence"] = NodeString(unit, "retrieval_sentence"),
            ["roles"] = CloneNode(unit["retrieval_semantic_roles"]) ?? new JsonArray(),
            ["evidence"] = CloneNode(unit["fact_bundle"]) ?? new JsonObject(),
            ["confidence"] = 0.5,
            ["reason"] = "generated from normalized local_semantic_unit"
        };
    }

    /// <summary>
    /// Only units with a non-blank linked_subgraph_id produce a subgraph, and only the first unit
    /// for each id counts, ignoring case. Units "SG_A" and "sg_a" yield one subgraph, built from
    /// the first. Array items that are not objects are skipped by OfType.
    /// </summary>
    private static JsonArray BuildSubgraphsForLocalUnits(JsonArray units)
    {
        var result = new JsonArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonObject unit in units.OfType<JsonObject>())
        {
            var id = NodeString(unit, "linked_subgraph_id");
            if (string.IsNullOrWhiteSpace(id) || !seen.Add(id))
            {
                continue;
            }

            result.Add(BuildSubgraphFromUnit(unit));
        }

        return result;
    }

    /// <summary>
    /// Lowercases the joined parts, turns each run of characters outside a-z, digits, underscore,
    /// hyphen and the CJK unified range into a single underscore, then trims underscores. For
    /// example, "Shaft-1", "Feature", "Hole 2" gives "shaft-1_feature_hole 2" and then
    /// "sg_shaft-1_feature_hole_2". If nothing survives (componentId "#", anchorType "#", anchorId
    /// "" becomes "____" and then ""), eight hex characters of a new Guid are used, so that id
    /// differs on every call.
    /// </summary>
    private static string StableLocalSubgraphId(string componentId, string anchorType, string anchorId)
    {
        var raw = $"{FirstNonEmpty(componentId, "component")}_{FirstNonEmpty(anchorType, "anchor")}_{anchorId}".ToLowerInvariant();
        var sanitized = Regex.Replace(raw, @"[^a-z0-9_\-\u4e00-\u9fff]+", "_").Trim('_');
        return "sg_" + FirstNonEmpty(sanitized, Guid.NewGuid().ToString("N")[..8]);
    }

    private static JsonNode? CloneNode(JsonNode? node)
    {
        // Round-tripping through JSON text yields a new, parentless tree that can be attached
        // elsewhere.
        return node is null ? null : JsonNode.Parse(node.ToJsonString());
    }

    /// <summary>
    /// Only JSON string values count: a number, bool, object, null or missing property gives "".
    /// For example, {"local_id": 7} reads as "".
    /// </summary>
    private static string NodeString(JsonObject obj, string property)
    {
        return obj.TryGetPropertyValue(property, out JsonNode? node) && node is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : "";
    }

    /// <summary>
    /// Arrays are joined with ", " and blank items are dropped; anything else goes through
    /// JsonNodeText, which flattens nested arrays the same way.
    /// </summary>
    private static string JoinNodeValues(JsonNode? node)
    {
        if (node is JsonArray array)
        {
            return string.Join(", ", array.Select(JsonNodeText).Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        return JsonNodeText(node);
    }

    private static string JsonNodeText(JsonNode? node)
    {
        if (node is null)
        {
            return "";
        }

        // Unquoted string content is returned as is; for example, ["a", ["b", ""], 3] becomes "a,
        // b, 3".
        if (node is JsonValue value && value.TryGetValue<string>(out var text))
        {
            return text;
        }

        if (node is JsonArray array)
        {
            return string.Join(", ", array.Select(JsonNodeText).Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        // Numbers, booleans and objects are written as JSON text using the shared
        // JsonOptions.Default settings.
        return node.ToJsonString(JsonOptions.Default);
    }

    /// <summary>
    /// Returns an empty request when the text is blank, does not parse, or has no object-valued
    /// neighbor_detail_request. The catch returns the same instance, so fields set before an
    /// exception keep their values.
    /// </summary>
    private static NeighborDetailRequest ExtractNeighborDetailRequest(string localJson, ComponentPromptPlan plan)
    {
        var request = new NeighborDetailRequest();
        if (string.IsNullOrWhiteSpace(localJson))
        {
            return request;
        }

        try
        {
            using var document = JsonDocument.Parse(localJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("neighbor_detail_request", out var requestJson) || requestJson.ValueKind != JsonValueKind.Object)
            {
                return request;
            }

            // The kind check comes first because GetBoolean throws on non-boolean values. Only a
            // literal JSON true sets the flag; the string "true" does not.
            request.NeedsNeighborDetail = requestJson.TryGetProperty("needs_neighbor_detail", out var needs) &&
                                          (needs.ValueKind == JsonValueKind.True || needs.ValueKind == JsonValueKind.False) &&
                                          needs.GetBoolean();
            // Requested ids are kept only if they are in the plan's adjacent list, ignoring case,
            // and duplicates keep their first spelling. Adjacent ["C2","C5"] with requested
            // ["c2","C9","C2"] gives ["c2"].
            request.ComponentIds = ReadStringArrayValue(requestJson, "component_ids")
                .Where(id => plan.AdjacentComponentIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            request.Reason = ReadString(requestJson, "reason");
        }
        catch
        {
            return request;
        }

        return request;
    }

    /// <summary>
    /// Collects every problem found instead of stopping at the first, so an empty list means the
    /// block passed. Parse errors and any other exception become one message added after those
    /// already collected.
    /// </summary>
    private static List<string> ValidateComponentLocalSubgraphContract(string localJson, ComponentPromptPlan plan)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(localJson))
        {
            result.Add("missing mechanical_component_local_subgraph_v1 JSON block");
            return result;
        }

        try
        {
            using var document = JsonDocument.Parse(localJson);
            var root = document.RootElement;
            var schema = ReadString(root, "schema");
            // Two schema names are accepted. The component_id check below applies only to the
            // local-subgraph schema, so a graph-schema block may name any component.
            if (!schema.Equals("mechanical_component_local_subgraph_v1", StringComparison.OrdinalIgnoreCase) &&
                !schema.Equals("mechanical_semantic_graph_v1", StringComparison.OrdinalIgnoreCase))
            {
                result.Add($"unexpected schema: {schema}");
            }

            if (!ReadString(root, "component_id").Equals(plan.ComponentId, StringComparison.OrdinalIgnoreCase)
                && schema.Equals("mechanical_component_local_subgraph_v1", StringComparison.OrdinalIgnoreCase))
            {
                result.Add($"component_id must be {plan.ComponentId}");
            }

            // ReadArray clones the elements, which keeps them usable while the loop runs and
            // regardless of the document's disposal at the end of the try.
            var units = ReadArray(root, "local_semantic_units");
            if (units.Count == 0)
            {
                result.Add("local_semantic_units is missing or empty");
            }

            var subgraphs = ReadArray(root, "local_subgraphs");
            if (subgraphs.Count == 0)
            {
                result.Add("local_subgraphs is missing or empty");
            }

            // Each plan feature's "Id" forms the target set. Blank ids are dropped, so a feature
            // without an id is never required.
            var requiredFeatureIds = plan.Features
                .Select(feature => ReadString(feature, "Id"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var dedupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var featureAnchors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var unitIndex = 0;
            foreach (var unit in units)
            {
                unitIndex++;
                // A unit without local_id or id is named by its 1-based position, such as "#3", in
                // messages.
                var unitName = FirstNonEmpty(ReadString(unit, "local_id"), ReadString(unit, "id"), $"#{unitIndex}");
                var anchorType = ReadString(unit, "anchor_type");
                var anchorId = FirstNonEmpty(ReadString(unit, "anchor_id"), ReadFactBundleAnchorId(unit));
                var retrievalSentence = ReadString(unit, "retrieval_sentence");
                var dedupKey = ReadString(unit, "dedup_key");
                // Feature anchors are recorded before the other checks, so a unit that fails them
                // still counts toward the target-feature comparison after the loop.
                if (anchorType.Equals("feature", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(anchorId))
                {
                    featureAnchors.Add(anchorId);
                }

                if (string.IsNullOrWhiteSpace(ReadString(unit, "primary_view")))
                {
                    result.Add($"{unitName}: primary_view is empty");
                }

                if (string.IsNullOrWhiteSpace(anchorType))
                {
                    result.Add($"{unitName}: anchor_type is empty");
                }
                else if (!IsAllowedAnchorType(anchorType))
                {
                    result.Add($"{unitName}: invalid anchor_type {anchorType}");
                }

                if (string.IsNullOrWhiteSpace(anchorId))
                {
                    result.Add($"{unitName}: anchor_id or fact_bundle.anchor.id is required");
                }

                if (string.IsNullOrWhiteSpace(retrievalSentence))
                {
                    result.Add($"{unitName}: retrieval_sentence is empty");
                }

                if (HasJudgementWords(retrievalSentence))
                {
                    result.Add($"{unitName}: retrieval_sentence contains judgement words");
                }

                if (HasTechnicalBrepReference(retrievalSentence))
                {
                    result.Add($"{unitName}: retrieval_sentence contains raw B-rep ids");
                }

                // Dedup keys must be unique across all units, ignoring case. The first occurrence
                // is accepted and later ones are reported: "KEY" then "key" flags the second.
                if (string.IsNullOrWhiteSpace(dedupKey))
                {
                    result.Add($"{unitName}: dedup_key is empty");
                }
                else if (!dedupKeys.Add(dedupKey))
                {
                    result.Add($"{unitName}: duplicate dedup_key {dedupKey}");
                }

                // The three retrieval_chain fields are checked only when the chain is an object;
                // otherwise a single missing message stands for all three.
                if (!unit.TryGetProperty("retrieval_chain", out var retrievalChain) || retrievalChain.ValueKind != JsonValueKind.Object)
                {
                    result.Add($"{unitName}: retrieval_chain is missing");
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(ReadString(retrievalChain, "geometric_fact_for_retrieval")))
                    {
                        result.Add($"{unitName}: retrieval_chain.geometric_fact_for_retrieval is empty");
                    }

                    if (string.IsNullOrWhiteSpace(ReadString(retrievalChain, "mechanical_role")))
                    {
                        result.Add($"{unitName}: retrieval_chain.mechanical_role is empty");
                    }

                    if (string.IsNullOrWhiteSpace(ReadString(retrievalChain, "process_assembly_maintenance_semantics")))
                    {
                        result.Add($"{unitName}: retrieval_chain.process_assembly_maintenance_semantics is empty");
                    }
                }

                // When fact_bundle is absent, TryGetProperty leaves factBundle as a default
                // JsonElement, and that value is what the image-evidence count below receives.
                if (!unit.TryGetProperty("fact_bundle", out var factBundle) || factBundle.ValueKind != JsonValueKind.Object)
                {
                    result.Add($"{unitName}: fact_bundle is missing");
                }

                // Image evidence may sit on the unit or inside fact_bundle; a non-empty list in
                // either place passes.
                if (CountArray(unit, "image_evidence_names") == 0 && CountArray(factBundle, "image_evidence_names") == 0)
                {
                    result.Add($"{unitName}: image_evidence_names is empty");
                }
            }

            // The comparison runs both ways: each target feature needs an anchor, and no feature
            // anchor may fall outside the targets. Targets {F1,F2} with anchors {f1,F3} report F2
            // as missing and F3 as not in the batch. The results are sorted so message order is
            // deterministic.
            foreach (var missing in requiredFeatureIds.Except(featureAnchors, StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
            {
                result.Add($"missing batch target feature anchor: {missing}");
            }

            foreach (var invalid in featureAnchors.Except(requiredFeatureIds, StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
            {
                result.Add($"feature anchor is not in current batch target_features: {invalid}");
            }

            // The request object must be present even when no neighbor detail is wanted;
            // ExtractNeighborDetailRequest reads this same property.
            if (!root.TryGetProperty("neighbor_detail_request", out var neighborRequest) || neighborRequest.ValueKind != JsonValueKind.Object)
            {
                result.Add("neighbor_detail_request is missing");
            }
        }
        catch (Exception ex)
        {
            result.Add($"component local subgraph JSON cannot be parsed: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// A non-positive maxImages returns early without touching the disk. Plan images whose
    /// output_path exists come first, and requested-neighbor images are added to them before
    /// ranking.
    /// </summary>
    private static List<string> CollectComponentImagePaths(string outputDir, ComponentPromptPlan plan, IReadOnlyList<string> requestedNeighborIds, int maxImages)
    {
        if (maxImages <= 0)
        {
            return new List<string>();
        }

        var primary = plan.AvailableImages
            .Select(image => ReadString(image, "output_path"))
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (requestedNeighborIds.Count > 0 && Directory.Exists(outputDir))
        {
            var requested = requestedNeighborIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The extension is compared ignoring case, so ".PNG" qualifies.
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp" };
            // Neighbor images are found by id: any image file under outputDir whose full path
            // holds a requested id as a whole token, ignoring case, is added.
            primary.AddRange(Directory.EnumerateFiles(outputDir, "*.*", SearchOption.AllDirectories)
                .Where(path => allowed.Contains(Path.GetExtension(path)))
                .Where(path => requested.Any(id => ContainsId(path, id)))
                .Where(File.Exists));
        }

        // Plan and neighbor images are ranked together by ImagePriority and then by path. A
        // neighbor image can therefore push a plan image past the maxImages cut.
        return primary
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ImagePriority)
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Take(maxImages)
            .ToList();
    }

    /// <summary>
    /// Returns an empty list when the element is not an object or the property is not an array.
    /// Each item is cloned, so it stays valid after its JsonDocument is disposed.
    /// </summary>
    private static List<JsonElement> ReadArray(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.Array)
        {
            return new List<JsonElement>();
        }

        return value.EnumerateArray().Select(item => item.Clone()).ToList();
    }

    /// <summary>
    /// Walks the property names in order through nested objects. An empty path returns true with
    /// the element itself, and any failed step leaves value as default.
    /// </summary>
    private static bool TryGetPath(JsonElement element, out JsonElement value, params string[] path)
    {
        value = element;
        foreach (var item in path)
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(item, out value))
            {
                value = default;
                return false;
            }
        }

        return true;
    }

    private static List<string> ReadStringArrayValue(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }

        // Non-string items and empty strings are dropped, but whitespace-only strings stay: ["a",
        // 1, "", " "] gives ["a", " "].
        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString() ?? "")
            .Where(item => item.Length > 0)
            .ToList();
    }

    /// <summary>
    /// A contact touches the package when either its A side or its B side names the package.
    /// </summary>
    private static bool ComponentTouchesContact(JsonElement package, JsonElement contact)
    {
        return SameComponentByNameAndPath(package, ReadString(contact, "ComponentA"), ReadString(contact, "ComponentPathA")) ||
               SameComponentByNameAndPath(package, ReadString(contact, "ComponentB"), ReadString(contact, "ComponentPathB"));
    }

    private static bool ComponentTouchesMate(JsonElement package, JsonElement mate)
    {
        return SameComponentByNameAndPath(package, ReadString(mate, "ComponentA"), ReadString(mate, "ComponentPathA")) ||
               SameComponentByNameAndPath(package, ReadString(mate, "ComponentB"), ReadString(mate, "ComponentPathB"));
    }

    /// <summary>
    /// An instance-name match is tried first, ignoring case. Otherwise both paths are resolved with
    /// Path.GetFullPath against the current directory and compared ignoring case, so
    /// "parts/a.sldprt" and "./parts/A.SLDPRT" match. The blank checks keep empty strings out of
    /// GetFullPath.
    /// </summary>
    private static bool SameComponentByNameAndPath(JsonElement package, string instanceName, string path)
    {
        var packageName = ReadString(package, "InstanceName");
        var packagePath = ReadString(package, "Path");
        if (!string.IsNullOrWhiteSpace(packageName) && packageName.Equals(instanceName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(packagePath) &&
               !string.IsNullOrWhiteSpace(path) &&
               Path.GetFullPath(packagePath).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
    }

    private static string FaceEvidenceRef(JsonElement face)
    {
        var componentName = ReadString(face, "ComponentName");
        var faceIndex = ReadInt(face, "FaceIndex");
        // Produces a reference such as "Bracket:face#4", or "" when there is no component name.
        return string.IsNullOrWhiteSpace(componentName) ? "" : $"{componentName}:face#{faceIndex}";
    }

    /// <summary>
    /// Each relation is tried in both directions, so the package can sit on either side. The result
    /// is a deduplicated set sorted ignoring case, which gives the prompt a stable order.
    /// </summary>
    private static List<string> ResolveAdjacentComponentIds(
        JsonElement package,
        IReadOnlyList<JsonElement> contacts,
        IReadOnlyList<JsonElement> mates,
        IReadOnlyDictionary<string, JsonElement> componentsByInstance)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var contact in contacts)
        {
            AddNeighborFromSides(contact, "ComponentA", "ComponentPathA", "ComponentB", package, componentsByInstance, result);
            AddNeighborFromSides(contact, "ComponentB", "ComponentPathB", "ComponentA", package, componentsByInstance, result);
        }

        foreach (var mate in mates)
        {
            AddNeighborFromSides(mate, "ComponentA", "ComponentPathA", "ComponentB", package, componentsByInstance, result);
            AddNeighborFromSides(mate, "ComponentB", "ComponentPathB", "ComponentA", package, componentsByInstance, result);
        }

        return result.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void AddNeighborFromSides(
        JsonElement relation,
        string targetNameProperty,
        string targetPathProperty,
        string neighborNameProperty,
        JsonElement package,
        IReadOnlyDictionary<string, JsonElement> componentsByInstance,
        HashSet<string> result)
    {
        // Nothing is added unless the chosen side of the relation is the package itself.
        if (!SameComponentByNameAndPath(package, ReadString(relation, targetNameProperty), ReadString(relation, targetPathProperty)))
        {
            return;
        }

        var neighborInstance = ReadString(relation, neighborNameProperty);
        // The neighbor is looked up only by instance name, under whatever key comparer the
        // dictionary was built with. A neighbor whose id equals the package's ComponentId is
        // skipped, so a part related to itself is not listed as its own neighbor.
        if (componentsByInstance.TryGetValue(neighborInstance, out var neighbor))
        {
            var neighborId = ReadString(neighbor, "Id");
            if (!string.IsNullOrWhiteSpace(neighborId) &&
                !neighborId.Equals(ReadString(package, "ComponentId"), StringComparison.OrdinalIgnoreCase))
            {
                result.Add(neighborId);
            }
        }
    }

    private static JsonElement BuildNeighborSummary(JsonElement component)
    {
        var id = ReadString(component, "Id");
        var instanceName = ReadString(component, "InstanceName");
        var displayName = ReadString(component, "DisplayName");
        var category = ReadString(component, "Category");
        var reviewScope = ReadString(component, "ReviewScope");
        var faceCount = ReadInt(component, "FaceCount");
        var cylinderFaceCount = ReadInt(component, "CylinderFaceCount");
        // A missing or non-array BBoxMm is written as null.
        JsonElement? bbox = component.TryGetProperty("BBoxMm", out var bboxValue) && bboxValue.ValueKind == JsonValueKind.Array
            ? bboxValue.Clone()
            : null;

        // The anonymous type's member names are serialized as written, so the output uses keys
        // such as faceCount and bboxMm.
        return JsonSerializer.SerializeToElement(new
        {
            id,
            instanceName,
            displayName,
            category,
            reviewScope,
            faceCount,
            cylinderFaceCount,
            bboxMm = bbox
        });
    }

    /// <summary>
    /// The relation matches when either side refers to the package or to the given component.
    /// </summary>
    private static bool RelationTouchesComponent(JsonElement relation, JsonElement package, JsonElement component)
    {
        return RelationSideMatchesComponent(relation, "A", package, component) ||
               RelationSideMatchesComponent(relation, "B", package, component);
    }

    private static bool RelationSideMatchesComponent(JsonElement relation, string side, JsonElement package, JsonElement component)
    {
        var componentName = ReadString(relation, $"Component{side}");
        var componentPath = ReadString(relation, $"ComponentPath{side}");
        // Passing a default JsonElement as package skips the package test and compares only
        // against the component.
        if (package.ValueKind != JsonValueKind.Undefined && SameComponentByNameAndPath(package, componentName, componentPath))
        {
            return true;
        }

        var instanceName = ReadString(component, "InstanceName");
        var path = ReadString(component, "Path");
        // The && operators bind tighter than ||, so this is an instance-name match, or else a
        // full-path match when both paths are non-blank.
        return !string.IsNullOrWhiteSpace(instanceName) && instanceName.Equals(componentName, StringComparison.OrdinalIgnoreCase) ||
               !string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(componentPath) &&
               Path.GetFullPath(path).Equals(Path.GetFullPath(componentPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Yields lazily, for each side that matches: "Name:face#N" when the numeric Face field is
    /// positive, then every side-specific string containing "face#". The same reference can
    /// therefore appear more than once.
    /// </summary>
    private static IEnumerable<string> ReadNeighborRelationFaceRefs(JsonElement relation, JsonElement package, JsonElement component)
    {
        foreach (var side in new[] { "A", "B" })
        {
            if (!RelationSideMatchesComponent(relation, side, package, component))
            {
                continue;
            }

            var componentName = ReadString(relation, $"Component{side}");
            var face = ReadInt(relation, $"Face{side}");
            if (!string.IsNullOrWhiteSpace(componentName) && face > 0)
            {
                yield return $"{componentName}:face#{face}";
            }

            foreach (var value in ReadSideStringValues(relation, side))
            {
                if (value.Contains("face#", StringComparison.OrdinalIgnoreCase))
                {
                    yield return value;
                }
            }
        }
    }

    private static IEnumerable<string> ReadSideStringValues(JsonElement element, string side)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }

        foreach (var property in element.EnumerateObject())
        {
            // A property belongs to a side when its name ends with the side letter or contains
            // Face, Entity or Reference followed by it, ignoring case; "ComponentA" and
            // "FaceA_Ref" both qualify for side A.
            if (!property.Name.EndsWith(side, StringComparison.OrdinalIgnoreCase)
                && !property.Name.Contains($"Face{side}", StringComparison.OrdinalIgnoreCase)
                && !property.Name.Contains($"Entity{side}", StringComparison.OrdinalIgnoreCase)
                && !property.Name.Contains($"Reference{side}", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only string values and the string items of arrays are yielded; nested objects are
            // not searched.
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                yield return property.Value.GetString() ?? "";
            }
            else if (property.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in property.Value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        yield return item.GetString() ?? "";
                    }
                }
            }
        }
    }

    /// <summary>
    /// A default element means there is no plan, and it returns null. Image paths come from
    /// OutputPath properties at any depth and are deduplicated and sorted ignoring case.
    /// </summary>
    private static object? BuildNeighborImagePlanRef(JsonElement partImagePlan)
    {
        if (partImagePlan.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }

        return new
        {
            componentId = ReadString(partImagePlan, "ComponentId"),
            partImagePlanId = FirstNonEmpty(ReadString(partImagePlan, "PartImagePlanId"), ReadString(partImagePlan, "Id")),
            imagePaths = CollectStringProperties(partImagePlan, "OutputPath")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    /// <summary>
    /// Gathers values depth-first in document order into one shared list.
    /// </summary>
    private static List<string> CollectStringProperties(JsonElement element, string propertyName)
    {
        var values = new List<string>();
        CollectStringProperties(element, propertyName, values);
        return values;
    }

    private static void CollectStringProperties(JsonElement element, string propertyName, List<string> values)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                // The property name is compared ignoring case, so "outputPath" also matches. Blank
                // values are skipped.
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.String)
                {
                    var value = property.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        values.Add(value);
                    }
                }

                // Recursion continues into every value, including matched ones, so OutputPath keys
                // nested inside other objects or arrays are found too.
                CollectStringProperties(property.Value, propertyName, values);
            }

            return;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                CollectStringProperties(item, propertyName, values);
            }
        }
    }
}
