/*
 * Turns a structure graph JSON file into one prompt plan per component package whose ReviewScope
 * is part_design_required, and writes each plan's evidence folder and round-one prompt input. The
 * lookups built near the top of BuildComponentPromptPlans are shared by every iteration. Each plan
 * gets the features, faces, contacts, mates, neighbours, images and part-check evidence tied to
 * its component. BuildCoverageSeeds then turns the plan's features into numbered review seeds. It
 * uses keyword rules on feature type to choose an inspection focus and a primary view.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

internal static partial class OpenAiInterpreter
{
    private static List<ComponentPromptPlan> BuildComponentPromptPlans(string structureGraphPath, string outputDir)
    {
        // The document is disposed when the method returns, so every element kept in a plan or
        // lookup is cloned and can still be used afterwards.
        using var doc = JsonDocument.Parse(File.ReadAllText(structureGraphPath));
        var root = doc.RootElement;
        // Without semantic_fusion_evidence.primary there is nothing to review, so the method returns
        // an empty list and writes no evidence folders.
        if (!TryGetPath(root, out var packageRoot, "semantic_fusion_evidence", "primary"))
            return new List<ComponentPromptPlan>();

        // user_product_context is looked up once per value, and the out variable is reused; if the
        // context is missing, all three values stay empty.
        var productDescription = TryGetPath(root, out var userRoot, "user_product_context") ? ReadString(userRoot, "product_description") : "";
        var purchasedHints = TryGetPath(root, out userRoot, "user_product_context") ? ReadStringArrayValue(userRoot, "purchased_component_hints") : new List<string>();
        var partFunctionProfile = TryGetPath(root, out userRoot, "user_product_context") ? ReadString(userRoot, "part_function_profile") : "";

        // The package's own DocumentKind is the first candidate. The second is "part" only when
        // Path ends in .SLDPRT in any case, such as "Bracket.sldprt", and is empty otherwise.
        var documentKind = FirstNonEmpty(ReadString(packageRoot, "DocumentKind"), Path.GetExtension(ReadString(packageRoot, "Path")).Equals(".SLDPRT", StringComparison.OrdinalIgnoreCase) ? "part" : "");
        var componentEvidenceDir = Path.Combine(outputDir, "component_evidence");
        Directory.CreateDirectory(componentEvidenceDir);

        var assemblyComponents = ReadArray(packageRoot, "AssemblyComponents");
        var componentPackages = ReadArray(packageRoot, "ComponentEvidencePackages");
        var partImagePlans = ReadArray(packageRoot, "PartImagePlan");
        var contextPlans = ReadArray(packageRoot, "ComponentContextImagePlan");
        var contacts = ReadArray(packageRoot, "AssemblyFaceContacts");
        var mates = ReadArray(packageRoot, "AssemblyMates");
        var faces = ReadArray(packageRoot, "AssemblyFaces");
        var renderViews = TryGetPath(packageRoot, out var imageExport, "ImageExport") ? ReadArray(imageExport, "Views") : new List<JsonElement>();
        var partCheckByComponent = LoadPartCheckEvidenceByComponent(outputDir);
        var graphFeatures = TryGetPath(packageRoot, out var featureGraph, "FeatureGraph") ? ReadArray(featureGraph, "Features") : new List<JsonElement>();
        // Ids are matched case-insensitively, and ToDictionary throws if two components share an
        // Id that differs only in case.
        var componentsById = assemblyComponents
            .Select(c => new { Id = ReadString(c, "Id"), Value = c })
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .ToDictionary(x => x.Id, x => x.Value.Clone(), StringComparer.OrdinalIgnoreCase);
        // Unlike the Id lookup, duplicate instance names do not throw; GroupBy keeps only the
        // first component for each name.
        var componentsByName = assemblyComponents
            .Select(c => new { InstanceName = ReadString(c, "InstanceName"), Value = c })
            .Where(x => !string.IsNullOrWhiteSpace(x.InstanceName))
            .GroupBy(x => x.InstanceName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Value.Clone(), StringComparer.OrdinalIgnoreCase);
        // Packages of every ReviewScope are indexed here, so a package that gets no plan of its
        // own can still be listed as a neighbour. A repeated ComponentId makes ToDictionary throw.
        var packagesById = componentPackages
            .Select(p => new { ComponentId = ReadString(p, "ComponentId"), Value = p })
            .Where(x => !string.IsNullOrWhiteSpace(x.ComponentId))
            .ToDictionary(x => x.ComponentId, x => x.Value.Clone(), StringComparer.OrdinalIgnoreCase);
        var partPlansByComponentId = partImagePlans
            .Select(p => new { ComponentId = ReadString(p, "ComponentId"), Value = p })
            .Where(x => !string.IsNullOrWhiteSpace(x.ComponentId))
            .ToDictionary(x => x.ComponentId, x => x.Value.Clone(), StringComparer.OrdinalIgnoreCase);
        var plans = new List<ComponentPromptPlan>();

        // Only packages with ReviewScope part_design_required produce plans, compared without
        // regard to case.
        foreach (var package in componentPackages.Where(p => ReadString(p, "ReviewScope").Equals("part_design_required", StringComparison.OrdinalIgnoreCase)))
        {
            var componentId = ReadString(package, "ComponentId");
            var instanceName = ReadString(package, "InstanceName");
            var displayName = FirstNonEmpty(ReadString(package, "DisplayName"), instanceName, componentId);
            // When the Id is absent, component stays default with ValueKind Undefined, and the
            // plan falls back to the package; partPlan works the same way.
            componentsById.TryGetValue(componentId, out var component);
            partPlansByComponentId.TryGetValue(componentId, out var partPlan);
            var featureIds = ReadStringArrayValue(package, "FeatureIds").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var faceRefs = ReadStringArrayValue(package, "FaceRefs").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var contactIds = ReadStringArrayValue(package, "ContactIds").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var mateIds = ReadStringArrayValue(package, "MateIds").ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A feature is kept if its Id is listed. Name and path matching is used only when the
            // package lists no FeatureIds at all, so a single listed id turns that fallback off.
            var selectedFeatures = graphFeatures
                .Where(f => featureIds.Contains(ReadString(f, "Id")) || (featureIds.Count == 0 && SameComponentByNameAndPath(package, ReadString(f, "ComponentName"), ReadString(f, "ComponentPath"))))
                .Select(f => f.Clone())
                .ToList();
            // Faces are matched on FaceEvidenceRef rather than an Id field, with the same
            // name-and-path fallback when FaceRefs is empty.
            var selectedFaces = faces
                .Where(f => faceRefs.Contains(FaceEvidenceRef(f)) || (faceRefs.Count == 0 && SameComponentByNameAndPath(package, ReadString(f, "ComponentName"), ReadString(f, "ComponentPath"))))
                .Select(f => f.Clone())
                .ToList();
            // With no listed ContactIds, every contact that ComponentTouchesContact accepts for
            // this package is taken; mates below follow the same rule.
            var selectedContacts = contacts
                .Where(c => contactIds.Contains(ReadString(c, "Id")) || (contactIds.Count == 0 && ComponentTouchesContact(package, c)))
                .Select(c => c.Clone())
                .ToList();
            var selectedMates = mates
                .Where(m => mateIds.Contains(ReadString(m, "Id")) || (mateIds.Count == 0 && ComponentTouchesMate(package, m)))
                .Select(m => m.Clone())
                .ToList();
            // Neighbours come only from the selected contacts and mates, with the instance-name
            // lookup passed in.
            var adjacentComponentIds = ResolveAdjacentComponentIds(package, selectedContacts, selectedMates, componentsByName);
            // Each neighbour list drops ids missing from its own lookup, so the three lists can
            // differ in length and are not aligned by index.
            var neighborPackages = adjacentComponentIds.Where(packagesById.ContainsKey).Select(id => packagesById[id]).ToList();
            var neighborComponents = adjacentComponentIds.Where(componentsById.ContainsKey).Select(id => componentsById[id]).ToList();
            var neighborPartPlans = adjacentComponentIds.Where(partPlansByComponentId.ContainsKey).Select(id => partPlansByComponentId[id]).ToList();
            partCheckByComponent.TryGetValue(componentId, out var currentPartCheck);
            // Rendered views come first; part-check images are appended only when part-check
            // evidence for this component is a JSON object.
            var images = renderViews
                .Where(v => ImageBelongsToComponent(v, componentId, package))
                .Select(v => BuildImageEvidenceRef(outputDir, v))
                .ToList();
            if (currentPartCheck.ValueKind == JsonValueKind.Object)
                images.AddRange(BuildPartCheckImageEvidenceRefs(outputDir, currentPartCheck));
            // Missing inputs get placeholders, so every plan has these fields set. An unknown
            // component falls back to a copy of the package. A missing part image plan becomes
            // {skip_single_part_images: true}, and missing part-check evidence becomes {judgement:
            // "missing"}. Context image plans are matched on TargetComponentId, and neighbour
            // summaries come only from neighbours found among the assembly components.
            var plan = new ComponentPromptPlan
            {
                ComponentId = componentId,
                InstanceName = instanceName,
                DisplayName = displayName,
                DocumentKind = documentKind,
                Component = component.ValueKind == JsonValueKind.Undefined ? package.Clone() : component.Clone(),
                Package = package.Clone(),
                PartImagePlan = partPlan.ValueKind == JsonValueKind.Undefined ? JsonSerializer.SerializeToElement(new { skip_single_part_images = true }) : partPlan.Clone(),
                Features = selectedFeatures,
                Faces = selectedFaces,
                Contacts = selectedContacts,
                Mates = selectedMates,
                ContextImagePlans = contextPlans.Where(p => ReadString(p, "TargetComponentId").Equals(componentId, StringComparison.OrdinalIgnoreCase)).Select(p => p.Clone()).ToList(),
                PartCheckEvidence = currentPartCheck.ValueKind == JsonValueKind.Object ? currentPartCheck.Clone() : JsonSerializer.SerializeToElement(new { judgement = "missing" }),
                AvailableImages = images,
                AdjacentComponentIds = adjacentComponentIds,
                NeighborSummaries = neighborComponents.Select(BuildNeighborSummary).ToList(),
                NeighborPackages = neighborPackages,
                NeighborComponents = neighborComponents,
                NeighborPartImagePlans = neighborPartPlans,
                ProductDescription = productDescription,
                UserPartFunctionProfile = partFunctionProfile,
                PurchasedComponentHints = purchasedHints
            };
            // This runs after the initializer because BuildCoverageSeeds reads the plan's
            // Features, Faces, AvailableImages and ComponentId.
            plan.CoverageSeeds = BuildCoverageSeeds(plan);
            // Both paths are set before the two writes below, which receive the finished plan; the
            // directory name is the sanitized component id under component_evidence.
            plan.EvidenceDirectory = Path.Combine(componentEvidenceDir, SanitizeFileName(componentId));
            plan.EvidencePath = Path.Combine(plan.EvidenceDirectory, "prompt_input_round1.json");
            WriteComponentEvidenceDirectory(outputDir, plan);
            WriteComponentPromptPayloadFile(plan, false, Array.Empty<string>(), "prompt_input_round1.json");
            plans.Add(plan);
        }

        // Files are written in package order, but the returned list is sorted by instance name and
        // then id, ignoring case, so its order does not depend on the order of the JSON.
        return plans
            .OrderBy(p => p.InstanceName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.ComponentId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
    /// <summary>
    /// Builds at most one seed per distinct feature Id, in feature order. A whole-part seed is the
    /// fallback, and the result is cut to 80 seeds.
    /// </summary>
    private static List<CoverageSeedDraft> BuildCoverageSeeds(ComponentPromptPlan plan)
    {
        var seeds = new List<CoverageSeedDraft>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var feature in plan.Features)
        {
            var id = ReadString(feature, "Id");
            var type = ReadString(feature, "Type");
            // Features with a blank Id or Type are skipped before the duplicate check, so they
            // never reserve an id.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(type))
                continue;
            var focus = InspectionFocusForFeatureType(type);
            if (string.IsNullOrWhiteSpace(focus))
                continue;
            // The duplicate check comes after the focus check. If an id first appears with an
            // unmapped type such as "chamfer" and later with "hole", the later one still gets a
            // seed.
            if (!seen.Add(id))
                continue;
            // Numbers follow the seeds actually added, so skipped features leave no gaps; the
            // third seed added is "seed_003".
            seeds.Add(new CoverageSeedDraft
            {
                SeedId = $"seed_{seeds.Count + 1:000}",
                AnchorType = "feature",
                AnchorId = id,
                FeatureType = type,
                PrimaryView = PrimaryViewForFeatureType(type),
                InspectionFocus = focus,
                EvidenceRefs = ReadStringArrayValue(feature, "FaceRefs"),
                GeometrySummary = SummarizeFeatureGeometry(feature)
            });
        }
        // This also covers an empty Features list. For example, 3 features with no mapped type, 12
        // faces and 4 images give "features=3; faces=12; images=4".
        if (seeds.Count == 0)
        {
            seeds.Add(new CoverageSeedDraft
            {
                SeedId = "seed_001",
                AnchorType = "part",
                AnchorId = plan.ComponentId,
                FeatureType = "whole_part",
                PrimaryView = "part_local_shape",
                InspectionFocus = "whole part shape and visible local manufacturing candidates",
                EvidenceRefs = new List<string>(),
                GeometrySummary = $"features={plan.Features.Count}; faces={plan.Faces.Count}; images={plan.AvailableImages.Count}"
            });
        }
        // The cap is applied after numbering, so seeds past the 80th are dropped and the kept ones
        // still run from seed_001 to seed_080.
        return seeds.Take(80).ToList();
    }
    /// <summary>
    /// Lower-cased substring tests are checked in order, and the first match wins. So
    /// "cylindrical_hole" gets the hole text, "counterbore_step" gets the step text, and a type
    /// matching no keyword returns "", which means no seed.
    /// </summary>
    private static string InspectionFocusForFeatureType(string type)
    {
        var t = type.ToLowerInvariant();
        if (t.Contains("hole"))
            return "hole or hole group: diameter, axis, entrance face, through or blind state, spacing, nearby planes, and machining/access evidence";
        if (t.Contains("cylindrical"))
            return "cylindrical surface: diameter, axis, length, internal or external role, coaxial grouping, and machining/access evidence";
        if (t.Contains("unknown") || t.Contains("complex") || t.Contains("transition"))
            return "complex or unknown local surface: highlighted face identity, transition shape, partial bore or chamfer possibility, adjacent boundaries, and tool-access risk evidence";
        if (t.Contains("planar") || t.Contains("surface_candidate"))
            return "planar surface candidate: area, neighboring faces, step boundary, hole entry relation, and machining boundary evidence";
        if (t.Contains("slot") || t.Contains("groove"))
            return "slot or groove: width, depth, end shape, cutter/access direction, and stress concentration evidence";
        if (t.Contains("boss") || t.Contains("rib") || t.Contains("thin_wall") || t.Contains("lug") || t.Contains("pad"))
            return "local protrusion or thin-wall structure: thickness, transition, support role, and manufacturability evidence";
        if (t.Contains("step") || t.Contains("shoulder"))
            return "step or shoulder: height, boundary clarity, adjacent surface roles, and machining scope evidence";
        return "";
    }
    /// <summary>
    /// The keyword order here differs from InspectionFocusForFeatureType. "complex_hole" gets the
    /// hole focus but part_local_shape, and "cylindrical_hole" gets surface_role_boundary. Lug,
    /// pad, step and shoulder fall through to part_local_shape.
    /// </summary>
    private static string PrimaryViewForFeatureType(string type)
    {
        var t = type.ToLowerInvariant();
        if (t.Contains("unknown") || t.Contains("complex") || t.Contains("transition"))
            return "part_local_shape";
        if (t.Contains("planar") || t.Contains("surface_candidate") || t.Contains("cylindrical"))
            return "surface_role_boundary";
        if (t.Contains("slot") || t.Contains("groove") || t.Contains("hole") || t.Contains("boss") || t.Contains("rib") || t.Contains("thin_wall"))
            return "feature_pattern";
        return "part_local_shape";
    }
    /// <summary>
    /// Returns "" when Geometry is missing or is not a JSON object. Otherwise it joins up to ten
    /// name=value pairs in property order.
    /// </summary>
    private static string SummarizeFeatureGeometry(JsonElement feature)
    {
        if (!feature.TryGetProperty("Geometry", out var geometry) || geometry.ValueKind != JsonValueKind.Object)
            return "";
        var parts = new List<string>();
        foreach (var p in geometry.EnumerateObject())
        {
            // Only number, string and array values are shown; nested objects, booleans and nulls
            // are skipped and take no slot. Numbers keep their raw JSON text, so 2.50
            // stays "2.50".
            if (p.Value.ValueKind == JsonValueKind.Number) parts.Add($"{p.Name}={p.Value.GetRawText()}");
            else if (p.Value.ValueKind == JsonValueKind.String) parts.Add($"{p.Name}={p.Value.GetString()}");
            else if (p.Value.ValueKind == JsonValueKind.Array) parts.Add($"{p.Name}={CompactJson(p.Value, 80)}");
            // The count is checked after each property, so no more than ten pairs are ever
            // emitted, and later properties are silently dropped.
            if (parts.Count >= 10) break;
        }
        // For example, {"Diameter":5.0,"Axis":[0, 0, 1]} becomes "Diameter=5.0; Axis=[0,0,1]".
        return string.Join("; ", parts);
    }
    private static string CompactJson(JsonElement element, int maxLength)
    {
        // Every whitespace run is removed, including whitespace inside string values, so ["a b"]
        // becomes ["ab"].
        var text = Regex.Replace(element.GetRawText(), @"\s+", "");
        // Text longer than maxLength is cut to exactly maxLength characters, and "..." is added.
        // With maxLength 80, the result is at most 83 characters long.
        return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
    }
}
