/*
 * Helpers that decide which rendered images belong to a component, describe and collect image
 * files, build chat or responses request bodies, and check a model's mechanical_semantic_graph_v1
 * answer against a retrieval contract. CollectImagePaths picks files and
 * BuildChatCompletionsRequest embeds each as a base64 data URI inside one user message.
 * ValidateRetrievalContract parses the graph JSON and gathers issue strings, with
 * AddSemanticCoverageIssues comparing the declared coverage audit to actual unit counts. When
 * issues exist, BuildRetrievalContractRepairPrompt folds them and the earlier answer into a new
 * prompt. Most JSON reads go through ReadString, which yields an empty string rather than null or
 * an exception.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// Decides whether an image is evidence for the given component, first by the package's image
    /// source, then by searching the image's identity fields for the component id or either plan
    /// id.
    /// </summary>
    private static bool ImageBelongsToComponent(JsonElement image, string componentId, JsonElement package)
    {
        var kind = ReadString(image, "ImageKind");
        // Either package marker is enough; both comparisons ignore case, and a missing property
        // reads as "" and so matches neither.
        var directPartViews =
            ReadString(package, "BrepSource").Equals("part_brep_direct", StringComparison.OrdinalIgnoreCase) ||
            ReadString(package, "ImageSource").Equals("part_file_direct_views", StringComparison.OrdinalIgnoreCase);
        // For packages built from direct part views, every standard or section model view counts
        // as the component's image, whatever its highlight fields say.
        if (directPartViews &&
            (kind.Equals("standard_model_view", StringComparison.OrdinalIgnoreCase) ||
             kind.Equals("section_model_view", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Matching is a case-insensitive search for each id as a whole token of the joined
        // identity text; an empty plan id matches nothing.
        var identity = $"{ReadString(image, "HighlightComponentId")} {ReadString(image, "HighlightPlanId")} {ReadString(image, "OutputPath")} {ReadString(image, "ViewName")}";
        // Example: componentId "component_1" matches an OutputPath ending "component_1_top.png"
        // but not "component_10_top.png".
        return ContainsId(identity, componentId) ||
               ContainsId(identity, ReadString(package, "AssemblyContextImagePlanId")) ||
               ContainsId(identity, ReadString(package, "PartImagePlanId"));
    }

    /// <summary>
    /// True when id stands in text, ignoring case, with no letter or digit right before or after
    /// it, so "component_1" is found in "component_1_top.png" but not in "component_10".
    /// </summary>
    internal static bool ContainsId(string text, string id) =>
        id.Length > 0 && Regex.IsMatch(text, $"(?<![A-Za-z0-9]){Regex.Escape(id)}(?![A-Za-z0-9])", RegexOptions.IgnoreCase);

    /// <summary>
    /// Turns an image record into the snake_case object used to cite it as evidence; name holds the
    /// output path relative to outputDir, or ViewName when no path is recorded.
    /// </summary>
    private static JsonElement BuildImageEvidenceRef(string outputDir, JsonElement image)
    {
        var outputPath = ReadString(image, "OutputPath");
        // Only a fully qualified path is made relative to outputDir; a relative or blank path is
        // kept as is. Either way backslashes become forward slashes, so "C:\out\views\top.png"
        // under "C:\out" becomes "views/top.png".
        var relativeName = string.IsNullOrWhiteSpace(outputPath) || !Path.IsPathFullyQualified(outputPath)
            ? outputPath.Replace('\\', '/')
            : Path.GetRelativePath(outputDir, outputPath).Replace('\\', '/');
        return JsonSerializer.SerializeToElement(new
        {
            name = string.IsNullOrWhiteSpace(relativeName) ? ReadString(image, "ViewName") : relativeName,
            image_kind = ReadString(image, "ImageKind"),
            view_name = ReadString(image, "ViewName"),
            requested_view = ReadString(image, "RequestedView"),
            highlight_plan_id = ReadString(image, "HighlightPlanId"),
            highlight_component_id = ReadString(image, "HighlightComponentId"),
            highlight_feature_id = ReadString(image, "HighlightFeatureId"),
            highlight_feature_type = ReadString(image, "HighlightFeatureType"),
            highlight_face_refs = ReadStringArrayValue(image, "HighlightFaceRefs"),
            highlight_view_direction_mm = ReadDoubleArray(image, "HighlightViewDirectionMm"),
            highlight_blocking_face_refs = ReadStringArrayValue(image, "HighlightBlockingFaceRefs"),
            output_path = outputPath
        });
    }

    /// <summary>
    /// Counts units per normalized anchor type, keyed case-insensitively; a unit without
    /// anchor_type takes the type InferAnchorType guesses, and a unit with neither is skipped.
    /// </summary>
    private static Dictionary<string, int> CountLocalUnitAnchorTypes(IReadOnlyList<JsonElement> units)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var unit in units)
        {
            var anchorType = NormalizeAnchorType(FirstNonEmpty(
                ReadString(unit, "anchor_type"),
                InferAnchorType(unit)));
            if (string.IsNullOrWhiteSpace(anchorType)) continue;
            // GetValueOrDefault yields 0 for a type not yet seen, so the first unit of a type
            // stores 1.
            counts[anchorType] = counts.GetValueOrDefault(anchorType) + 1;
        }
        return counts;
    }

    /// <summary>
    /// Lists distinct anchor ids of the units whose explicit anchor_type normalizes to anchorType,
    /// sorted case-insensitively.
    /// </summary>
    private static List<string> LocalUnitAnchorIds(IReadOnlyList<JsonElement> units, string anchorType)
    {
        // Unlike the counting helpers, this filter uses no inferred type, so a unit without
        // anchor_type is never listed. anchor_id wins over fact_bundle.anchor.id, and ids
        // differing only in case collapse to one.
        return units
            .Where(unit => NormalizeAnchorType(ReadString(unit, "anchor_type"))
                .Equals(anchorType, StringComparison.OrdinalIgnoreCase))
            .Select(unit => FirstNonEmpty(ReadString(unit, "anchor_id"), ReadFactBundleAnchorId(unit)))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reads fact_bundle.anchor.id, giving "" when either level is absent or not an object.
    /// </summary>
    private static string ReadFactBundleAnchorId(JsonElement unit)
    {
        return unit.TryGetProperty("fact_bundle", out var bundle) && bundle.ValueKind == JsonValueKind.Object &&
            bundle.TryGetProperty("anchor", out var anchor) && anchor.ValueKind == JsonValueKind.Object
                ? ReadString(anchor, "id")
                : "";
    }

    /// <summary>
    /// Any read or parse failure, or a non-string source.assembly_path, yields an empty string
    /// instead of throwing.
    /// </summary>
    private static string ReadModelPathFromStructure(string structureGraphPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(structureGraphPath));
            // Only a string at source.assembly_path is returned; any other kind falls through to
            // the empty result below.
            if (TryGetPath(document.RootElement, out var source, "source", "assembly_path") &&
                source.ValueKind == JsonValueKind.String)
            {
                return source.GetString() ?? "";
            }
        }
        catch
        {
            return "";
        }

        return "";
    }

    /// <summary>
    /// Escapes only backslashes and double quotes so a value can sit inside a hand-built JSON
    /// string literal.
    /// </summary>
    private static string JsonEscape(string value)
    {
        // Backslashes go first; escaping quotes first would have their added backslashes doubled,
        // turning a"b into a\\"b instead of a\"b.
        return value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// Makes a value usable as a file name by swapping each character the platform forbids in file
    /// names for '_'.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var chars = value.Select(c => invalid.Contains(c) ? '_' : c).ToArray();
        var result = new string(chars);
        // An empty or all-whitespace result falls back to "component", so callers always get a
        // non-blank name.
        return string.IsNullOrWhiteSpace(result) ? "component" : result;
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, trimmed; "" when none
    /// qualifies, so a literal last argument acts as the default.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }

        return "";
    }

    /// <summary>
    /// Parses an invariant-culture integer and clamps it into [min, max]; e.g. "50" with range
    /// 1..20 gives 20, while "abc" or "" gives fallback, which is returned unclamped.
    /// </summary>
    private static int ReadInt(string value, int fallback, int min, int max)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, min, max)
            : fallback;
    }

    /// <summary>
    /// Supplies a fixed default endpoint for blank input and removes every trailing slash, so a
    /// base ending "/v1//" ends in "/v1" and later path joins do not produce double slashes.
    /// </summary>
    private static string NormalizeBaseUrl(string value)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? "https://dashscope.aliyuncs.com/compatible-mode/v1" : value.Trim();
        return trimmed.TrimEnd('/');
    }

    private static string NormalizeApiMode(string value)
    {
        var normalized = FirstNonEmpty(value, "chat_completions").ToLowerInvariant();
        // Any value other than "responses" (trimmed, any case), including unknown text, selects
        // "chat_completions".
        return normalized == "responses" ? "responses" : "chat_completions";
    }

    /// <summary>
    /// Builds a responses-style body holding one user message with a single input_text part; no
    /// images are attached in this mode.
    /// </summary>
    private static object BuildResponsesRequest(string model, string prompt)
    {
        return new
        {
            model,
            input = new object[]
            {
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        new { type = "input_text", text = prompt }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds a chat-completions body with one user message: plain string content when there are no
    /// images, otherwise a list of content parts.
    /// </summary>
    private static object BuildChatCompletionsRequest(string model, string prompt, IReadOnlyList<string> imagePaths)
    {
        if (imagePaths.Count == 0)
        {
            return new
            {
                model,
                messages = new object[]
                {
                    new { role = "user", content = prompt }
                }
            };
        }

        // With images, the prompt gains a closing instruction to check image evidence against the
        // B-rep JSON, and it stays the first part ahead of the images.
        var content = new List<object>
        {
            new { type = "text", text = prompt + "\n\nAttached images come from SolidWorks standard views, component context views, part views, and section views. Cross-check image evidence with B-rep JSON; do not conclude from images alone." }
        };
        // Images follow in the order of imagePaths; each file is read whole and inlined as base64
        // now, so the body grows with the total image size.
        foreach (var imagePath in imagePaths)
        {
            content.Add(new
            {
                type = "image_url",
                image_url = new { url = ToDataUri(imagePath) }
            });
        }

        return new
        {
            model,
            messages = new object[]
            {
                new { role = "user", content }
            }
        };
    }

    /// <summary>
    /// Finds up to maxImages image files under outputDir and its subfolders, giving none when
    /// maxImages is zero or negative or the folder does not exist.
    /// </summary>
    private static List<string> CollectImagePaths(string outputDir, int maxImages)
    {
        if (maxImages <= 0 || !Directory.Exists(outputDir)) return new List<string>();

        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".jpg", ".jpeg", ".png", ".webp"
        };
        // Keeps .jpg, .jpeg, .png and .webp files of 1 byte to 5 MiB (5242880 bytes), groups
        // near-duplicates by ImageDedupeKey, keeps per group the file with the lowest priority,
        // then smallest size, then name, and finally orders by priority and name before taking the
        // first maxImages.
        return Directory.EnumerateFiles(outputDir, "*.*", SearchOption.AllDirectories)
            .Where(path => allowed.Contains(Path.GetExtension(path)))
            .Select(path => new FileInfo(path))
            .Where(file => file.Exists && file.Length > 0 && file.Length <= 5 * 1024 * 1024)
            .GroupBy(file => ImageDedupeKey(file.FullName), StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderBy(file => ImagePriority(file.FullName))
                .ThenBy(file => file.Length)
                .ThenBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
                .First())
            .OrderBy(file => ImagePriority(file.FullName))
            .ThenBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
            .Take(maxImages)
            .Select(file => file.FullName)
            .ToList();
    }

    /// <summary>
    /// Builds the grouping key for near-duplicate images from the lower-cased file name without
    /// extension.
    /// </summary>
    private static string ImageDedupeKey(string path)
    {
        var fileName = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        // Section images group by name alone, so same-named section files from different folders
        // collapse to one.
        if (fileName.StartsWith("section_", StringComparison.OrdinalIgnoreCase)) return "section:" + fileName;
        // The seven standard view names also group by name alone, regardless of folder or size.
        if (fileName is "front" or "back" or "top" or "bottom" or "left" or "right" or "isometric") return "standard:" + fileName;
        // Other names group by name plus size in 4096-byte buckets: a 10000-byte part_a.png gets
        // "part_a:2", as does any same-named file from 8192 to 12287 bytes.
        return $"{fileName}:{new FileInfo(path).Length / 4096}";
    }

    /// <summary>
    /// Ranks images for selection, lower first: isometric-like names 0, anything with "section" in
    /// its full path 1, front/top/right names 2, the rest 3.
    /// </summary>
    private static int ImagePriority(string path)
    {
        var fileName = Path.GetFileName(path).ToLowerInvariant();
        var pathText = path.ToLowerInvariant();
        // "iso" already covers "isometric", and any file name containing those letters ranks
        // first.
        if (fileName.Contains("isometric") || fileName.Contains("iso")) return 0;
        // The test is on the whole path, so a file inside a folder named with "section" ranks 1
        // even when its name says top; e.g. sections/top.png ranks 1, not 2.
        if (pathText.Contains("section")) return 1;
        if (fileName.Contains("front") || fileName.Contains("top") || fileName.Contains("right")) return 2;
        return 3;
    }

    private static string ToDataUri(string path)
    {
        // Reads the entire file into memory and base64-encodes it after a MIME prefix from
        // MimeType.
        return "data:" + MimeType(path) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
    }

    private static string MimeType(string path)
    {
        // Extension match ignores case; other extensions map to application/octet-stream, though
        // CollectImagePaths only returns the three image types listed here.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Returns a list of human-readable issues for the graph JSON; an empty list means every check
    /// passed.
    /// </summary>
    private static List<string> ValidateRetrievalContract(string semanticGraphJson)
    {
        var issues = new List<string>();
        // A blank answer yields a single issue and skips parsing.
        if (string.IsNullOrWhiteSpace(semanticGraphJson))
        {
            issues.Add("missing mechanical_semantic_graph_v1 JSON block");
            return issues;
        }

        try
        {
            using var document = JsonDocument.Parse(semanticGraphJson);
            var root = document.RootElement;
            // A missing, non-array or empty local_semantic_units is a single issue, and the
            // per-unit checks below are skipped.
            if (!root.TryGetProperty("local_semantic_units", out var units) || units.ValueKind != JsonValueKind.Array || units.GetArrayLength() == 0)
            {
                issues.Add("local_semantic_units is missing or empty");
            }
            else
            {
                // index is 1-based and names units that have neither local_id nor id, e.g. the
                // third such unit appears as "#3" in messages.
                var index = 0;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var unit in units.EnumerateArray())
                {
                    index++;
                    // local_id takes precedence over id, so issue text uses whichever the unit
                    // supplies first.
                    var id = FirstNonEmpty(ReadString(unit, "local_id"), ReadString(unit, "id"), "#" + index.ToString(CultureInfo.InvariantCulture));
                    var primaryView = ReadString(unit, "primary_view");
                    var retrievalSentence = ReadString(unit, "retrieval_sentence");
                    var dedupKey = ReadString(unit, "dedup_key");
                    var anchorType = ReadString(unit, "anchor_type");

                    if (string.IsNullOrWhiteSpace(primaryView)) issues.Add("local_semantic_units[" + id + "] missing primary_view");
                    if (string.IsNullOrWhiteSpace(retrievalSentence)) issues.Add("local_semantic_units[" + id + "] missing retrieval_sentence");
                    if (string.IsNullOrWhiteSpace(anchorType)) issues.Add("local_semantic_units[" + id + "] missing anchor_type");
                    else if (!IsAllowedAnchorType(anchorType)) issues.Add("local_semantic_units[" + id + "] invalid anchor_type: " + anchorType);
                    // Either a non-blank anchor_id or a non-blank fact_bundle.anchor.id satisfies
                    // the anchor requirement.
                    if (string.IsNullOrWhiteSpace(ReadString(unit, "anchor_id")) && !HasFactBundleAnchor(unit))
                        issues.Add("local_semantic_units[" + id + "] missing anchor_id or fact_bundle.anchor.id");
                    // seen compares ignoring case, so the first unit with a key passes and each
                    // later unit repeating it, in any case, is reported.
                    if (string.IsNullOrWhiteSpace(dedupKey)) issues.Add("local_semantic_units[" + id + "] missing dedup_key");
                    else if (!seen.Add(dedupKey)) issues.Add("local_semantic_units[" + id + "] duplicate dedup_key: " + dedupKey);
                    // Both sentence checks run even when retrieval_sentence is missing;
                    // HasJudgementWords returns false for blank text.
                    if (HasJudgementWords(retrievalSentence)) issues.Add("local_semantic_units[" + id + "] retrieval_sentence contains judgement words");
                    if (HasTechnicalBrepReference(retrievalSentence)) issues.Add("local_semantic_units[" + id + "] retrieval_sentence contains raw B-rep ids; use human-readable mechanical semantics instead");
                    // All three retrieval_chain fields are checked only when the chain is a JSON
                    // object.
                    if (!unit.TryGetProperty("retrieval_chain", out var chain) || chain.ValueKind != JsonValueKind.Object)
                        issues.Add("local_semantic_units[" + id + "] missing retrieval_chain object");
                    else
                    {
                        if (string.IsNullOrWhiteSpace(ReadString(chain, "geometric_fact_for_retrieval")))
                            issues.Add("local_semantic_units[" + id + "] missing retrieval_chain.geometric_fact_for_retrieval");
                        if (string.IsNullOrWhiteSpace(ReadString(chain, "mechanical_role")))
                            issues.Add("local_semantic_units[" + id + "] missing retrieval_chain.mechanical_role");
                        if (string.IsNullOrWhiteSpace(ReadString(chain, "process_assembly_maintenance_semantics")))
                            issues.Add("local_semantic_units[" + id + "] missing retrieval_chain.process_assembly_maintenance_semantics");
                    }
                    // When fact_bundle is absent, factBundle stays a default element whose kind is
                    // Undefined, so CountArray below simply returns 0 for it.
                    if (!unit.TryGetProperty("fact_bundle", out var factBundle) || factBundle.ValueKind != JsonValueKind.Object)
                        issues.Add("local_semantic_units[" + id + "] missing fact_bundle object");
                    // ReadStringArray gives an empty list, never null, for a missing or non-array
                    // secondary_views, so this check adds no issue.
                    if (ReadStringArray(unit, "secondary_views") is null)
                        issues.Add("local_semantic_units[" + id + "] secondary_views must be an array");
                    // Image evidence names may sit on the unit or inside its fact_bundle; only
                    // when both arrays are missing or empty is an issue added.
                    if (CountArray(unit, "image_evidence_names") == 0 && CountArray(factBundle, "image_evidence_names") == 0)
                        issues.Add("local_semantic_units[" + id + "] missing image_evidence_names; cite exact component highlight, part, or context image names");
                }
            }

            // Missing or empty local_subgraphs is one issue; the cross-reference check needs a
            // non-empty list.
            if (!root.TryGetProperty("local_subgraphs", out var subgraphs) || subgraphs.ValueKind != JsonValueKind.Array || subgraphs.GetArrayLength() == 0)
            {
                issues.Add("local_subgraphs is missing or empty");
            }
            else
            {
                // Units without linked_subgraph_id are ignored here; a link needs only to name an
                // existing subgraph id, compared ignoring case.
                if (root.TryGetProperty("local_semantic_units", out var unitsForCrossRef) && unitsForCrossRef.ValueKind == JsonValueKind.Array)
                {
                    var subgraphIds = subgraphs.EnumerateArray()
                        .Select(item => ReadString(item, "id"))
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var referencedIds = unitsForCrossRef.EnumerateArray()
                        .Select(item => ReadString(item, "linked_subgraph_id"))
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase);
                    // Each distinct missing link is reported once, however many units name it.
                    foreach (var referencedId in referencedIds)
                    {
                        if (!subgraphIds.Contains(referencedId))
                            issues.Add("linked_subgraph_id '" + referencedId + "' is referenced by local_semantic_units but missing from local_subgraphs");
                    }
                }
            }

            // Coverage checks run whenever parsing succeeded, even if the structural checks above
            // already found issues.
            AddSemanticCoverageIssues(root, issues);
        }
        catch (Exception error)
        {
            // Any exception, not only a JSON syntax error, is recorded as an issue rather than
            // thrown to the caller.
            issues.Add("mechanical_semantic_graph_v1 JSON cannot be parsed: " + error.Message);
        }

        return issues;
    }

    /// <summary>
    /// Compares the graph's part_design_required component count, actual unit counts and the
    /// semantic_coverage_audit object, appending one issue per mismatch.
    /// </summary>
    private static void AddSemanticCoverageIssues(JsonElement root, List<string> issues)
    {
        var partCount = CountPartDesignRequiredComponents(root);
        var unitCount = CountArray(root, "local_semantic_units");
        if (partCount > 0)
        {
            // In every case this equals the smaller of partCount and 12: 5 parts require 5 units,
            // 10 require 10, 20 require 12.
            var expectedMinimum = partCount >= 8
                ? Math.Min(partCount, 12)
                : partCount;
            if (unitCount < expectedMinimum)
            {
                issues.Add($"local_semantic_units coverage is too low: {unitCount} units for {partCount} part_design_required component instances; expected at least {expectedMinimum} before feature/interface/group units");
            }
        }

        // Without the audit object, none of the later audit checks can run, so the method returns
        // early.
        if (!root.TryGetProperty("semantic_coverage_audit", out var audit) || audit.ValueKind != JsonValueKind.Object)
        {
            issues.Add("semantic_coverage_audit is missing");
            return;
        }

        if (partCount > 0)
        {
            var coveredCount = CountArray(audit, "covered_part_component_ids");
            var uncoveredCount = CountUncoveredPartAnchors(audit);
            // Covered ids and uncovered part anchors are only counted, not matched to component
            // ids; e.g. 10 parts with 6 covered and 3 uncovered gives 9 < 10 and an issue.
            if (coveredCount + uncoveredCount < partCount)
            {
                issues.Add($"semantic_coverage_audit does not account for all part_design_required components: covered={coveredCount}, uncovered_parts={uncoveredCount}, expected={partCount}");
            }
        }

        // A missing per-type table also ends the checks, so the functional-group check below is
        // skipped too.
        if (!audit.TryGetProperty("local_unit_count_by_anchor_type", out var byType) || byType.ValueKind != JsonValueKind.Object)
        {
            issues.Add("semantic_coverage_audit.local_unit_count_by_anchor_type is missing");
            return;
        }

        // Actual counts use the same normalization and inference as the unit count helpers, so a
        // unit typed "component" counts as part.
        var actualByType = CountLocalUnitsByAnchorType(root);
        foreach (var anchorType in new[] { "part", "feature", "interface", "functional_group" })
        {
            // An absent or unreadable declared count reads as 0, which matches a type that has no
            // units.
            var declared = ReadInt(byType, anchorType);
            var actual = actualByType.GetValueOrDefault(anchorType);
            if (declared != actual)
            {
                issues.Add($"semantic_coverage_audit.local_unit_count_by_anchor_type.{anchorType}={declared} does not match actual local_semantic_units count {actual}");
            }
        }

        var functionalCandidates = CountArray(audit, "candidate_functional_group_ids");
        // Interface units count as functional coverage as well, so candidate groups with only
        // interface units raise no issue.
        var functionalUnits = actualByType.GetValueOrDefault("functional_group") + actualByType.GetValueOrDefault("interface");
        if (functionalCandidates > 0 && functionalUnits == 0)
        {
            issues.Add($"functional-group coverage is missing: {functionalCandidates} candidate functional groups exist, but no functional_group or interface local_semantic_units were generated");
        }
    }

    /// <summary>
    /// Counts units per normalized anchor type straight from the graph root; an empty map when
    /// local_semantic_units is missing or not an array.
    /// </summary>
    private static Dictionary<string, int> CountLocalUnitsByAnchorType(JsonElement root)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (!root.TryGetProperty("local_semantic_units", out var units) || units.ValueKind != JsonValueKind.Array)
            return counts;

        foreach (var unit in units.EnumerateArray())
        {
            var anchorType = NormalizeAnchorType(FirstNonEmpty(ReadString(unit, "anchor_type"), InferAnchorType(unit)));
            if (string.IsNullOrWhiteSpace(anchorType)) continue;
            // Starts a type at 1 and increments it after that; keys ignore case.
            counts[anchorType] = counts.TryGetValue(anchorType, out var value) ? value + 1 : 1;
        }

        return counts;
    }

    /// <summary>
    /// Guesses an anchor type from substrings of local_id, pattern_type and dedup_key combined in
    /// lower case; "" when nothing matches.
    /// </summary>
    private static string InferAnchorType(JsonElement unit)
    {
        var identity = (ReadString(unit, "local_id") + " " + ReadString(unit, "pattern_type") + " " + ReadString(unit, "dedup_key")).ToLowerInvariant();
        // Order decides ties: "part" is tested first, so "part_interface_1", or any text
        // containing those letters such as "partial", becomes part, and "group" beats "feature".
        if (identity.Contains("part")) return "part";
        if (identity.Contains("interface") || identity.Contains("contact") || identity.Contains("mate") || identity.Contains("fit")) return "interface";
        if (identity.Contains("group") || identity.Contains("functional")) return "functional_group";
        if (identity.Contains("feature") || identity.Contains("hole") || identity.Contains("boss") || identity.Contains("slot")) return "feature";
        return "";
    }

    /// <summary>
    /// Maps synonyms onto the four contract types (component to part, face_group to feature,
    /// relation to interface, group to functional_group); other values return trimmed and
    /// lower-cased, and "" stays "".
    /// </summary>
    private static string NormalizeAnchorType(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        return normalized switch
        {
            "component" => "part",
            "part" => "part",
            "feature" => "feature",
            "face_group" => "feature",
            "relation" => "interface",
            "interface" => "interface",
            "functional_group" => "functional_group",
            "group" => "functional_group",
            _ => normalized
        };
    }

    /// <summary>
    /// Accepts a value whose normalized form is one of the four contract types, so synonyms such as
    /// "relation" are allowed.
    /// </summary>
    private static bool IsAllowedAnchorType(string value)
    {
        return NormalizeAnchorType(value) switch
        {
            "part" or "feature" or "interface" or "functional_group" => true,
            _ => false
        };
    }

    /// <summary>
    /// True only when fact_bundle.anchor.id exists as a non-blank string with both parents being
    /// objects.
    /// </summary>
    private static bool HasFactBundleAnchor(JsonElement unit)
    {
        return unit.TryGetProperty("fact_bundle", out var bundle)
            && bundle.ValueKind == JsonValueKind.Object
            && bundle.TryGetProperty("anchor", out var anchor)
            && anchor.ValueKind == JsonValueKind.Object
            && !string.IsNullOrWhiteSpace(ReadString(anchor, "id"));
    }

    /// <summary>
    /// Reads an integer property, accepting a JSON number that fits Int32 or a string such as "4";
    /// everything else, including 3.5 or a missing key, gives 0.
    /// </summary>
    private static int ReadInt(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value))
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return 0;
    }

    /// <summary>
    /// Counts distinct component nodes marked review_scope part_design_required, identified by id
    /// or else display_name, ignoring case; nodes with neither are skipped.
    /// </summary>
    private static int CountPartDesignRequiredComponents(JsonElement root)
    {
        if (!root.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
            return 0;

        // The set collapses repeated node ids, so the same component listed twice counts once.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes.EnumerateArray())
        {
            if (!string.Equals(ReadString(node, "type"), "component", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.Equals(ReadString(node, "review_scope"), "part_design_required", StringComparison.OrdinalIgnoreCase))
                continue;
            var id = FirstNonEmpty(ReadString(node, "id"), ReadString(node, "display_name"));
            if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
        }

        return ids.Count;
    }

    /// <summary>
    /// Counts entries of uncovered_candidate_anchors typed part or component; entries are not
    /// deduplicated, so a repeated anchor counts each time.
    /// </summary>
    private static int CountUncoveredPartAnchors(JsonElement audit)
    {
        if (!audit.TryGetProperty("uncovered_candidate_anchors", out var anchors) || anchors.ValueKind != JsonValueKind.Array)
            return 0;

        var count = 0;
        foreach (var anchor in anchors.EnumerateArray())
        {
            var type = ReadString(anchor, "anchor_type");
            if (type.Equals("part", StringComparison.OrdinalIgnoreCase) || type.Equals("component", StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Returns the array length of a property, or 0 when the element is not an object or the
    /// property is missing or not an array.
    /// </summary>
    private static int CountArray(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Array)
            return 0;
        return value.GetArrayLength();
    }

    /// <summary>
    /// Builds a follow-up prompt: the original prompt, fixed repair instructions restating the
    /// contract, the issue list and the previous answer.
    /// </summary>
    private static string BuildRetrievalContractRepairPrompt(string originalPrompt, string previousAnswer, IReadOnlyList<string> issues)
    {
        const int maxPreviousAnswerChars = 80000;
        // Answers longer than 80000 characters keep their first 80000 and gain a truncation
        // marker, bounding the repair prompt size.
        if (previousAnswer.Length > maxPreviousAnswerChars)
        {
            previousAnswer = previousAnswer.Substring(0, maxPreviousAnswerChars) + "\n...TRUNCATED_PREVIOUS_ANSWER...";
        }

        // Issues become a dash list, e.g. two issues give "- a" and "- b" on separate lines after
        // the "Issues to fix:" heading.
        return originalPrompt + "\n\n" +
               "The previous answer did not satisfy the mechanical diagnostic retrieval contract.\n" +
               "Fix only the JSON output. Return the two required fenced JSON blocks again.\n" +
               "The mechanical_semantic_graph_v1 block must include non-empty local_semantic_units and local_subgraphs.\n" +
               "Do not collapse the model into a few generic local units. Split local_semantic_units by part, feature, interface, and functional_group anchors, and add semantic_coverage_audit.\n" +
               "Every nonstandard component instance with review_scope=part_design_required must have at least one part-level local unit unless semantic_coverage_audit.uncovered_candidate_anchors explains why it is intentionally excluded.\n" +
               "semantic_coverage_audit must match the actual local_semantic_units. Do not claim covered_part_component_ids or covered_feature_anchor_ids unless actual local units cite those anchors.\n" +
               "Each local_semantic_units item must include anchor_type, anchor_id, and non-empty image_evidence_names when a component-specific image exists.\n" +
               "Each local_semantic_units item must have local_id, pattern_type, primary_view, secondary_views, retrieval_sentence, retrieval_chain, retrieval_semantic_roles, fact_bundle, and dedup_key.\n" +
               "retrieval_chain must include geometric_fact_for_retrieval, mechanical_role, and process_assembly_maintenance_semantics.\n" +
               "When evidence supports them, include inferred_functions, inferred_attributes, retrieval_fact_tags, retrieval_relations, and normalized_measurements for retrieval enrichment.\n" +
               "retrieval_sentence must be one neutral Chinese fact sentence, with no rule id and no fault judgement.\n" +
               "Issues to fix:\n- " + string.Join("\n- ", issues) + "\n\n" +
               "Previous answer:\n" + previousAnswer;
    }

    /// <summary>
    /// Looks for English and Chinese judgement terms as plain substrings of the lower-cased text,
    /// so words like "errors" or "shoulder" also match.
    /// </summary>
    private static bool HasJudgementWords(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var lower = value.ToLowerInvariant();
        return lower.Contains("error") ||
               lower.Contains("violation") ||
               lower.Contains("fault") ||
               lower.Contains("wrong") ||
               lower.Contains("should") ||
               lower.Contains("错误") ||
               lower.Contains("违反") ||
               lower.Contains("应该") ||
               lower.Contains("不应");
    }

    private static bool HasTechnicalBrepReference(string value)
    {
        return TechnicalBrepReferenceRegex.IsMatch(value);
    }

    /// <summary>
    /// Returns the property's string value, or "" when the element is not an object, the property
    /// is missing, or its value is not a JSON string; numbers are not converted and null never
    /// comes back.
    /// </summary>
    private static string ReadString(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }
}
