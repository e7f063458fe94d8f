/*
 * Turns raw language-model response bodies into plain text and pulls a self-evolution request out
 * of fenced ```json blocks in that text. The text path runs ExtractResponseText, then
 * ExtractSelfEvolutionRequest, which asks ExtractJsonObjectWithSchema for a block tagged
 * "self_evolution_request_v1" and falls back to ExtractLegacySelfEvolutionJsonObject for untagged
 * blocks. Both finders read blocks from ExtractFencedJsonBlocks, and malformed tagged blocks get
 * one regex repair. The remaining types are mutable holders for component prompt plans, function
 * profiles, artifact paths, call results and audits, with defaults set so that fresh instances are
 * never null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// Matches references such as "edge_12" or "face_top.inner": one of the listed prefixes, an
    /// underscore, then letters, digits, '_', '.' or '-', ignoring case. The second alternative has
    /// no leading word boundary, so "xedge_3" still yields "edge_3".
    /// </summary>
    private static readonly Regex TechnicalBrepReferenceRegex = new(
        @"\b(?:sketch_edge|edge|face|vertex|patch|region|measurement|relation)_[A-Za-z0-9_.-]+\b|(?:sketch_edge|edge|face|vertex|patch|region|measurement|relation)_\d+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Keeps only non-empty string items, so {"ids":["a","",3]} gives ["a"]. A non-object element,
    /// a missing property or a non-array value all give an empty list rather than an error.
    /// </summary>
    private static List<string> ReadStringArray(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var array))
            return [];
        return array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToList()
            : [];
    }

    /// <summary>
    /// Non-number items are dropped. A number that TryGetDouble rejects becomes 0 instead of being
    /// dropped, so every numeric item still has one entry in the result.
    /// </summary>
    private static List<double> ReadDoubleArray(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var array) ||
            array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return array.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Number)
            .Select(item => item.TryGetDouble(out var value) ? value : 0)
            .ToList();
    }

    /// <summary>
    /// Tries three response shapes in order: a top-level "output_text" string, then
    /// choices[].message.content strings, then output[].content[].text strings. Several chunks are
    /// joined with newlines. JsonDocument.Parse throws when raw is not valid JSON.
    /// </summary>
    private static string ExtractResponseText(string raw)
    {
        using var doc = JsonDocument.Parse(raw);
        // A string "output_text" wins outright, even when it is empty.
        if (doc.RootElement.TryGetProperty("output_text", out var outputText) && outputText.ValueKind == JsonValueKind.String)
            return outputText.GetString() ?? "";
        var chunks = new List<string>();
        // Choice-style text is returned only when at least one choice carried string content.
        // Otherwise control falls through to the "output" shape with the list still empty.
        if (doc.RootElement.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array)
        {
            foreach (var choice in choices.EnumerateArray())
            {
                if (!choice.TryGetProperty("message", out var message))
                    continue;
                if (message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
                    chunks.Add(content.GetString() ?? "");
            }
            if (chunks.Count > 0)
                return string.Join(Environment.NewLine, chunks);
        }

        // Each output item must hold a "content" array, and only parts with a string "text" are
        // collected. Items or parts of any other shape are skipped silently.
        if (doc.RootElement.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array)
            foreach (var item in output.EnumerateArray())
            {
                if (!item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var part in content.EnumerateArray())
                    if (part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                        chunks.Add(text.GetString() ?? "");
            }

        // When no shape produced a chunk, the raw body comes back unchanged, so the caller gets
        // the JSON text itself rather than an empty string.
        return chunks.Count > 0 ? string.Join(Environment.NewLine, chunks) : raw;
    }

    /// <summary>
    /// Returns null when neither finder yields a block or when reading throws. Confidence stays
    /// null unless the value is numeric. NeedsMoreFacts is true only for a literal true. Both lists
    /// keep only non-empty strings, and a missing "reason" becomes "".
    /// </summary>
    private static AiSelfEvolutionRequest? ExtractSelfEvolutionRequest(string text)
    {
        var json = ExtractJsonObjectWithSchema(text, "self_evolution_request_v1") ??
                   ExtractLegacySelfEvolutionJsonObject(text);
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return new AiSelfEvolutionRequest
            {
                Confidence = root.TryGetProperty("confidence", out var confidence) && confidence.ValueKind == JsonValueKind.Number
                    ? confidence.GetDouble()
                    : null,
                NeedsMoreFacts = root.TryGetProperty("needs_more_facts", out var needs) &&
                                  (needs.ValueKind == JsonValueKind.True || needs.ValueKind == JsonValueKind.False) &&
                                  needs.GetBoolean(),
                MissingFacts = root.TryGetProperty("missing_facts", out var missing) && missing.ValueKind == JsonValueKind.Array
                    ? missing.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                    : [],
                SupportedNextActions = root.TryGetProperty("supported_next_actions", out var actions) && actions.ValueKind == JsonValueKind.Array
                    ? actions.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                    : [],
                Reason = root.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() ?? "" : ""
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first block in text order whose root object has a string "schema" equal to the
    /// requested one, ignoring case. A block that parses but carries another schema is skipped
    /// without repair. Only a block that fails to parse is repaired and parsed again.
    /// </summary>
    private static string? ExtractJsonObjectWithSchema(string text, string schema)
    {
        foreach (var block in ExtractFencedJsonBlocks(text))
        {
            try
            {
                using var doc = JsonDocument.Parse(block);
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("schema", out var actualSchema) &&
                    actualSchema.ValueKind == JsonValueKind.String &&
                    string.Equals(actualSchema.GetString(), schema, StringComparison.OrdinalIgnoreCase))
                {
                    return block;
                }
            }
            catch
            {
                // On success the repaired text is returned, not the original, so later parsing of
                // the result succeeds. An unchanged repair skips the second parse because it would
                // fail the same way.
                var repaired = RepairMalformedAiJsonBlock(block);
                if (!string.Equals(repaired, block, StringComparison.Ordinal))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(repaired);
                        if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                            doc.RootElement.TryGetProperty("schema", out var actualSchema) &&
                            actualSchema.ValueKind == JsonValueKind.String &&
                            string.Equals(actualSchema.GetString(), schema, StringComparison.OrdinalIgnoreCase))
                        {
                            return repaired;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Rewrites an "inferred_attributes" array that holds exactly two "key": value pairs, which is
    /// invalid JSON, into an object. For example, "inferred_attributes": ["a": 1, "b": [2,3]]
    /// becomes "inferred_attributes": { "a": 1, "b": [2,3] }. Each value is either a bracketed list
    /// without a nested ']' or a run without ',' or ']'. Any other pair count leaves the text
    /// unchanged.
    /// </summary>
    private static string RepairMalformedAiJsonBlock(string block)
    {
        return Regex.Replace(
            block,
            @"""inferred_attributes""\s*:\s*\[\s*""([^""]+)""\s*:\s*(\[[^\]]*\]|[^,\]]+)\s*,\s*""([^""]+)""\s*:\s*(\[[^\]]*\]|[^,\]]+)\s*\]",
            @"""inferred_attributes"": { ""$1"": $2, ""$3"": $4 }",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Walks the blocks from last to first, so the latest qualifying block wins. Blocks that fail
    /// to parse are ignored, with no repair.
    /// </summary>
    private static string? ExtractLegacySelfEvolutionJsonObject(string text)
    {
        foreach (var block in ExtractFencedJsonBlocks(text).AsEnumerable().Reverse())
        {
            try
            {
                using var doc = JsonDocument.Parse(block);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    continue;
                // A non-blank string schema means the block is tagged, and tagged blocks are
                // skipped here. A blank or non-string schema does not exclude a block.
                if (doc.RootElement.TryGetProperty("schema", out var schema) &&
                    schema.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(schema.GetString()))
                {
                    continue;
                }

                // Any one of the three keys qualifies the block, whatever its value, including
                // null.
                if (doc.RootElement.TryGetProperty("needs_more_facts", out _) ||
                    doc.RootElement.TryGetProperty("missing_facts", out _) ||
                    doc.RootElement.TryGetProperty("supported_next_actions", out _))
                {
                    return block;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// For each case-insensitive "```json" marker, takes the text from the next '{' up to the next
    /// "```" and trims it. Text before the brace, such as a newline, is therefore dropped. For
    /// example, "```json\n{\"a\":1}\n```" yields ["{\"a\":1}"]. The scan stops at the first marker
    /// that lacks a following brace or closing fence.
    /// </summary>
    private static List<string> ExtractFencedJsonBlocks(string text)
    {
        var blocks = new List<string>();
        var offset = 0;
        while (offset < text.Length)
        {
            var start = text.IndexOf("```json", offset, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                break;
            var objectStart = text.IndexOf('{', start);
            if (objectStart < 0)
                break;
            var end = text.IndexOf("```", objectStart + 1, StringComparison.Ordinal);
            if (end < 0)
                break;
            blocks.Add(text[objectStart..end].Trim());
            // Resumes past the closing fence, so the next search cannot find a marker inside the
            // block just taken.
            offset = end + 3;
        }

        return blocks;
    }

    /// <summary>
    /// Reparses the text and serializes it again with JsonOptions.Default, so formatting follows
    /// those options. Invalid input throws from Parse.
    /// </summary>
    private static string NormalizeJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return JsonSerializer.Serialize(doc.RootElement, JsonOptions.Default);
    }

    /// <summary>
    /// Clone gives each element its own backing data, so the added items stay readable after any
    /// JsonDocument behind root is disposed.
    /// </summary>
    internal static void AddArray(List<JsonElement> target, JsonElement root, string property)
    {
        foreach (var item in ReadArray(root, property))
            target.Add(item.Clone());
    }
}

/// <summary>
/// Collects everything gathered for one component's prompt: its own JSON, faces, contacts, mates,
/// images and neighbor data, plus function, group and scout context and the feature batch it
/// covers. A DocumentKind of "part", in any case, selects the single-part check stage. Any other
/// value selects the group-internal part check stage.
/// </summary>
internal sealed class ComponentPromptPlan
{
    public bool IsPartDocument =>
        DocumentKind.Equals("part", StringComparison.OrdinalIgnoreCase);

    public string DiagnosticStage =>
        IsPartDocument
            ? DiagnosticFlowTerms.StageSinglePartCheck
            : DiagnosticFlowTerms.StageGroupInternalPartCheck;

    public string KnowledgeScope =>
        DiagnosticFlowTerms.KnowledgeScopePart;

    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DocumentKind { get; set; } = "";
    public string EvidenceDirectory { get; set; } = "";
    public string EvidencePath { get; set; } = "";
    public JsonElement Component { get; set; }
    public JsonElement Package { get; set; }
    public JsonElement PartImagePlan { get; set; }
    public JsonElement PartCheckEvidence { get; set; }
    public JsonObject? AssemblyFunctionProfile { get; set; }
    public List<JsonElement> Features { get; set; } = [];
    public List<JsonElement> Faces { get; set; } = [];
    public List<JsonElement> Contacts { get; set; } = [];
    public List<JsonElement> Mates { get; set; } = [];
    public List<JsonElement> ContextImagePlans { get; set; } = [];
    public List<JsonElement> AvailableImages { get; set; } = [];
    public List<string> AdjacentComponentIds { get; set; } = [];
    public List<JsonElement> NeighborSummaries { get; set; } = [];
    public List<JsonElement> NeighborPackages { get; set; } = [];
    public List<JsonElement> NeighborComponents { get; set; } = [];
    public List<JsonElement> NeighborPartImagePlans { get; set; } = [];
    public string FunctionalBlockId { get; set; } = "";
    public string PartRole { get; set; } = "";
    public object PartFunctionProfile { get; set; } = new();
    public object FunctionalBlockContext { get; set; } = new();
    /// <summary>
    /// The initializer runs for each instance, so every plan gets its own default context object.
    /// The default states that no group is assigned and holds an empty "groups" array, so
    /// serialized output always carries a complete context.
    /// </summary>
    public JsonObject FunctionalGroupContext { get; set; } = new()
    {
        ["schema"] = "component_functional_group_context_v1",
        ["selection_policy"] = "No functional-group relationship context has been assigned.",
        ["usage_policy"] = "No group-level relation evidence is available for this component.",
        ["groups"] = new JsonArray()
    };
    public string ProductDescription { get; set; } = "";
    public string UserPartFunctionProfile { get; set; } = "";
    public List<string> PurchasedComponentHints { get; set; } = [];
    public string StaticScoutRules { get; set; } = "";
    public object CoarseScoutScan { get; set; } = new();
    public string CoarseScoutScanPath { get; set; } = "";
    public string CoarseScoutCardQueryText { get; set; } = "";
    public List<object> MatchedInspectionCards { get; set; } = [];
    /// <summary>
    /// Each seed ties an anchor (type and id) to a feature type, a primary view and an inspection
    /// focus, together with its evidence refs and a geometry summary.
    /// </summary>
    public List<CoverageSeedDraft> CoverageSeeds { get; set; } = [];
    public int BatchIndex { get; set; }
    public int BatchCount { get; set; }
    public string BatchId { get; set; } = "";
    public List<string> BatchFeatureIds { get; set; } = [];
}

internal sealed class CoverageSeedDraft
{
    public string SeedId { get; set; } = "";
    public string AnchorType { get; set; } = "";
    public string AnchorId { get; set; } = "";
    public string FeatureType { get; set; } = "";
    public string PrimaryView { get; set; } = "";
    public string InspectionFocus { get; set; } = "";
    public List<string> EvidenceRefs { get; set; } = [];
    public string GeometrySummary { get; set; } = "";
}

internal sealed class StaticScoutScanDraft
{
    public object Dto { get; set; } = new();
    public string CardQueryText { get; set; } = "";
}

internal sealed class DiagnosticContextArtifacts
{
    public string AssemblyStructureSummaryPath { get; set; } = "";
    public string FunctionalBlocksPath { get; set; } = "";
    public string PartFunctionProfilesPath { get; set; } = "";
    public string ComponentFunctionIntroductionsPath { get; set; } = "";
    public string ComponentFunctionIntroductionsMarkdownPath { get; set; } = "";
    public string FunctionalGroupRelationshipsPath { get; set; } = "";
    public string FunctionalGroupRelationshipsMarkdownPath { get; set; } = "";
    public string FunctionalGroupEvidenceManifestPath { get; set; } = "";
    public string FunctionalGroupDescriptionsPath { get; set; } = "";
    public string FunctionalGroupDescriptionsMarkdownPath { get; set; } = "";
    public string FunctionalGroupLocalSubgraphsPath { get; set; } = "";
    public string StaticScoutRulesPath { get; set; } = "";
    public string InspectionCardsPath { get; set; } = "";
    public string PartStaticScoutRulesPath { get; set; } = "";
    public string FunctionalGroupStaticScoutRulesPath { get; set; } = "";
    public string PartInspectionCardsPath { get; set; } = "";
    public string FunctionalGroupInspectionCardsPath { get; set; } = "";
}

internal sealed class InspectionCard
{
    public string RuleId { get; set; } = "";
    public string Title { get; set; } = "";
    public string ScopeType { get; set; } = "";
    public string SearchText { get; set; } = "";
    public object Dto { get; set; } = new();
}

internal sealed class FunctionContext
{
    public List<FunctionBlockDraft> Blocks { get; set; } = [];
    public List<PartFunctionProfileDraft> Profiles { get; set; } = [];
}

internal sealed class FunctionBlockDraft
{
    /// <summary>
    /// The ids are sorted case-insensitively into a new list, so output order does not depend on
    /// insertion order, and ComponentIds itself is left unchanged.
    /// </summary>
    public object ToDto() => new
    {
        block_id = BlockId,
        name = Name,
        function = Function,
        component_ids = ComponentIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList(),
        confidence = Confidence
    };

    public string BlockId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Function { get; set; } = "";
    public string Confidence { get; set; } = "";
    public List<string> ComponentIds { get; set; } = [];
}

internal sealed class PartFunctionProfileDraft
{
    /// <summary>
    /// Maps the profile to snake_case field names for serialization. The lists are passed through
    /// as they are, so their order and duplicates appear unchanged in the output.
    /// </summary>
    public object ToDto() => new
    {
        component_id = ComponentId,
        component_name = ComponentName,
        display_name = DisplayName,
        functional_block_id = FunctionalBlockId,
        part_role = PartRole,
        main_interfaces = MainInterfaces,
        confidence = Confidence,
        evidence = Evidence
    };

    public string ComponentId { get; set; } = "";
    public string ComponentName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string FunctionalBlockId { get; set; } = "";
    public string PartRole { get; set; } = "";
    public List<string> MainInterfaces { get; set; } = [];
    public string Confidence { get; set; } = "";
    public List<string> Evidence { get; set; } = [];
}

internal sealed class ComponentAiResult
{
    public int BatchIndex { get; set; }
    public int BatchCount { get; set; }
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string BatchId { get; set; } = "";
    public List<string> BatchFeatureIds { get; set; } = [];
    /// <summary>
    /// Starts at "not_started", so a result recorded before any call is made still reports a
    /// definite state.
    /// </summary>
    public string Status { get; set; } = "not_started";
    public string Message { get; set; } = "";
    public string PromptPath { get; set; } = "";
    public string EnrichedPromptPath { get; set; } = "";
    public string ResultPath { get; set; } = "";
    public string ResponseText { get; set; } = "";
    public string LocalSubgraphJson { get; set; } = "";
    public List<string> RawResponsePaths { get; set; } = [];
    /// <summary>
    /// Iterations and RawResponsePaths are separate lists; the shown code does not tie one entry in
    /// one to an entry in the other.
    /// </summary>
    public List<object> Iterations { get; set; } = [];
}

internal sealed class NeighborDetailRequest
{
    /// <summary>
    /// When this flag is set, ComponentIds names the neighbors whose detail is asked for, and
    /// Reason gives the stated cause.
    /// </summary>
    public bool NeedsNeighborDetail { get; set; }
    public List<string> ComponentIds { get; set; } = [];
    public string Reason { get; set; } = "";
}

internal sealed class BridgeArtifact
{
    public string StructureGraphPath { get; set; } = "";
    public string PatchMapPath { get; set; } = "";
    public string RenderSvgPath { get; set; } = "";
    public string LlmInputPath { get; set; } = "";
    public string PromptPath { get; set; } = "";
    public string MechanicalSemanticGraphContractPath { get; set; } = "";
    public string SelfEvolutionAuditPath { get; set; } = "";
    /// <summary>
    /// Starts as an empty audit, so Audit is never null even before any audit data is filled in.
    /// </summary>
    public SelfEvolutionAudit Audit { get; set; } = new();
    public string PromptText { get; set; } = "";
}

internal sealed class AiCallResult
{
    public string Status { get; set; } = "";
    public string Model { get; set; } = "";
    public string Message { get; set; } = "";
    public string ResultPath { get; set; } = "";
    public string RawResponsePath { get; set; } = "";
    public string SelfEvolutionPath { get; set; } = "";
    public string MechanicalSemanticGraphPath { get; set; } = "";
    public string MechanicalSemanticGraphStatus { get; set; } = "";
}

internal sealed class AiSelfEvolutionRequest
{
    /// <summary>
    /// Null means the response had no numeric "confidence". The audit's Confidence, by contrast, is
    /// a plain double with no missing-value state.
    /// </summary>
    public double? Confidence { get; set; }
    public bool NeedsMoreFacts { get; set; }
    public List<string> MissingFacts { get; set; } = [];
    public List<string> SupportedNextActions { get; set; } = [];
    public string Reason { get; set; } = "";
}

internal sealed class SelfEvolutionAudit
{
    public bool NeedsMoreFacts { get; set; }
    public double Confidence { get; set; }
    public List<string> Reasons { get; set; } = [];
    public List<string> SupportedNextActions { get; set; } = [];
    /// <summary>
    /// Values may be null, so a fact can be present as a key without a recorded value.
    /// </summary>
    public Dictionary<string, object?> CurrentFactCoverage { get; set; } = [];
}

internal sealed class SectionViewReport
{
    public string Id { get; set; } = "";
    public double[] GuideAxis { get; set; } = [];
    public string ReportPath { get; set; } = "";
    /// <summary>
    /// Report starts as an empty instance, so readers can reach it without a null check before a
    /// section report is assigned.
    /// </summary>
    public SectionBrepReport Report { get; set; } = new();
}
