/*
 * Ranks inspection cards against a component's prompt plan and derives the keyword labels used to
 * describe cards, features, shapes and neighbor relations. SelectInspectionCardsForPlan takes the
 * plan's coarse scout query or builds one from the plan, tokenizes it, scores each card by shared
 * tokens plus keyword bonuses, and keeps the best cards. The label helpers test lowercased text
 * for substrings in a fixed order, so partial words count and earlier checks can win. Part-check
 * evidence is read from a manifest under the output directory and turned into image evidence
 * references tagged with where the image file came from.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// A signature is recorded only when at least one trigger term occurs in the source text as a
    /// case-insensitive substring, so "hole" also matches "holes". The type and the matched terms
    /// are also appended to queryTerms.
    /// </summary>
    private static void AddFeatureSignature(
        List<object> signatures,
        List<string> queryTerms,
        string sourceText,
        string type,
        string triggerTerms,
        string description,
        string evidenceBasis)
    {
        // Splitting on spaces and dropping case-insensitive duplicates turns "Hole hole slot" into
        // two triggers, Hole and slot.
        var triggers = triggerTerms
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // At most eight matches are kept, in trigger order. Three matches give medium confidence
        // and a single match gives low.
        var matched = triggers
            .Where(token => sourceText.Contains(token, StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .ToList();
        if (matched.Count == 0) return;

        queryTerms.Add(type);
        queryTerms.Add(string.Join(" ", matched));
        signatures.Add(new
        {
            feature_type = type,
            description,
            evidence_basis = evidenceBasis,
            matched_terms = matched,
            confidence = matched.Count >= 2 ? "medium" : "low"
        });
    }

    /// <summary>
    /// Null becomes empty, and any whitespace run, newlines included, collapses to one space, so
    /// "a\n\n b " becomes "a b".
    /// </summary>
    private static string CleanInspectionText(string? text) =>
        Regex.Replace(text ?? "", "\\s+", " ").Trim();

    private static List<object> SelectInspectionCardsForPlan(
        ComponentPromptPlan plan,
        IReadOnlyList<InspectionCard> cards,
        int maxCards)
    {
        if (cards.Count == 0) return new List<object>();

        var queryText = BuildPlanInspectionQuery(plan);
        var queryTokens = TokenizeInspectionText(queryText);
        // Cards scoring zero are dropped. Equal scores are ordered by RuleId ignoring case, so the
        // chosen set is stable. Each result is an anonymous object holding Score and the card's
        // Dto.
        return cards
            .Select(card => new
            {
                Card = card,
                Score = ScoreInspectionCard(card, plan, queryTokens)
            })
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Card.RuleId, StringComparer.OrdinalIgnoreCase)
            .Take(maxCards)
            .Select(item => (object)new
            {
                item.Score,
                item.Card.Dto
            })
            .ToList();
    }

    private static string BuildPlanInspectionQuery(ComponentPromptPlan plan)
    {
        // A nonblank coarse scout query replaces the built query entirely. Otherwise the query
        // joins the identity fields, shape hint and adjacent IDs with the raw JSON of up to twelve
        // features, contacts and mates. JSON property names therefore become query tokens as well.
        if (!string.IsNullOrWhiteSpace(plan.CoarseScoutCardQueryText))
            return plan.CoarseScoutCardQueryText;
        return string.Join(" ", new[]
        {
            plan.ComponentId,
            plan.InstanceName,
            plan.DisplayName,
            InferShapeHint(plan),
            string.Join(" ", plan.AdjacentComponentIds),
            string.Join(" ", plan.Features.Take(12).Select(item => item.GetRawText())),
            string.Join(" ", plan.Contacts.Take(12).Select(item => item.GetRawText())),
            string.Join(" ", plan.Mates.Take(12).Select(item => item.GetRawText()))
        });
    }

    private static int ScoreInspectionCard(
        InspectionCard card,
        ComponentPromptPlan plan,
        HashSet<string> queryTokens)
    {
        var cardTokens = TokenizeInspectionText(card.SearchText);
        // The base score counts query tokens that also occur in the card. For example, query
        // {hole, m6, bracket} against card {hole, bracket, fit} gives 2 before any bonus.
        int score = queryTokens.Count(cardTokens.Contains);
        // The shape hint is part of this text, so labels such as hole_features or
        // shaft_or_screw_like trigger the bonuses below even when the instance name lacks the
        // word. Bonuses stack: a hole name against a hole card adds 8, and a plan with mates
        // scored against an interface_pair card adds 3 more.
        var name = $"{plan.InstanceName} {plan.DisplayName} {InferShapeHint(plan)}".ToLowerInvariant();
        var cardText = card.SearchText.ToLowerInvariant();

        if (name.Contains("hole") && cardText.Contains("hole")) score += 8;
        if ((name.Contains("screw") || name.Contains("shaft")) &&
            (cardText.Contains("coaxial") || cardText.Contains("centering") || cardText.Contains("hole") || cardText.Contains("fit"))) score += 4;
        if (name.Contains("slider") &&
            (cardText.Contains("sliding") || cardText.Contains("contact") || cardText.Contains("locating") || cardText.Contains("fit"))) score += 5;
        if ((name.Contains("support") || name.Contains("bracket") || name.Contains("flange") || name.Contains("link")) &&
            (cardText.Contains("contact") || cardText.Contains("locating") || cardText.Contains("assembly") || cardText.Contains("mount"))) score += 5;
        // ScopeType is compared with exact, case-sensitive equality, unlike the case-insensitive
        // text checks around it.
        if (plan.Mates.Count > 0 && (card.ScopeType == "interface_pair" || card.ScopeType == "functional_block")) score += 3;
        if (plan.Contacts.Count > 0 && card.SearchText.Contains("contact", StringComparison.OrdinalIgnoreCase)) score += 3;
        return score;
    }

    private static HashSet<string> TokenizeInspectionText(string text)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Text is lowercased first, so "M6_Hole" yields the single token m6_hole. Single
        // characters are ignored. A CJK run is cut into chunks of up to four, so a run of six
        // yields 4+2, while a run of five yields one chunk of four and loses the last character.
        foreach (Match match in Regex.Matches(text.ToLowerInvariant(), @"[a-z0-9_]{2,}|[\u4e00-\u9fff]{2,4}"))
            tokens.Add(match.Value);
        return tokens;
    }

    private static string InferInspectionScopeType(IReadOnlyList<string> required, string primaryView)
    {
        // Groups are tested in order and the first match wins, so "fixture contact" returns
        // interface_pair. "fit" also matches longer words that contain it.
        var text = (primaryView + " " + string.Join(' ', required)).ToLowerInvariant();
        if (text.Contains("cross_part") || text.Contains("multi_part") || text.Contains("mating") || text.Contains("fit") || text.Contains("contact") || text.Contains("assembly"))
            return "interface_pair";
        if (text.Contains("tool") || text.Contains("access") || text.Contains("clamping") || text.Contains("fixture"))
            return "whole_part";
        if (text.Contains("batch") || text.Contains("part_grouping") || text.Contains("functional_dependency") || text.Contains("tolerance_chain"))
            return "functional_block";
        return "local_feature";
    }

    private static List<string> InferInspectionFeaturePatterns(string title, string sourcePattern, IReadOnlyList<string> required)
    {
        var text = $"{title} {sourcePattern} {string.Join(' ', required)}".ToLowerInvariant();
        var result = new List<string>();
        // Each family is tested on its own, so one title can yield several patterns.
        // general_mechanical_feature is used only when none match.
        if (text.Contains("hole")) result.Add("hole_or_hole_group");
        if (text.Contains("face") || text.Contains("surface") || text.Contains("plane")) result.Add("machined_or_mating_face");
        if (text.Contains("slot") || text.Contains("groove")) result.Add("slot_or_groove");
        if (text.Contains("cylind")) result.Add("cylindrical_surface");
        if (text.Contains("flange") || text.Contains("boss")) result.Add("flange_or_non_axisymmetric_boundary");
        if (text.Contains("tool") || text.Contains("drill") || text.Contains("cutter")) result.Add("tool_access_or_drilling");
        if (result.Count == 0) result.Add("general_mechanical_feature");
        return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static List<string> BuildKeywordHints(string title, string sourcePattern, IReadOnlyList<string> required)
    {
        // Up to 18 unique tokens are kept after an alphabetical sort, so alphabetical order, not
        // relevance, decides which tokens survive.
        return TokenizeInspectionText($"{title} {sourcePattern} {string.Join(' ', required)}")
            .OrderBy(token => token, StringComparer.OrdinalIgnoreCase)
            .Take(18)
            .ToList();
    }

    /// <summary>
    /// Only the first eight required items are listed, and the badIf comparison is appended only
    /// when it is nonblank.
    /// </summary>
    private static string BuildInspectionPrompt(string title, string badIf, IReadOnlyList<string> required)
    {
        if (!string.IsNullOrWhiteSpace(badIf))
            return $"Check local structure around '{title}'. Verify required evidence first: {string.Join(", ", required.Take(8))}. Before judgement, compare against: {badIf}";
        return $"Check local structure around '{title}'. Verify required evidence first: {string.Join(", ", required.Take(8))}.";
    }

    private static string InferRelationHint(ComponentPromptPlan plan, string neighborId)
    {
        // Keep neighbor IDs out of semantic prompts. Role words prevent the model from
        // treating one coarse nearby component as the only specific scoring target.
        var relationText = string.Join(" ",
            plan.Contacts.Concat(plan.Mates).Select(item => item.GetRawText()));
        // The text joins every contact and mate in the plan. Coaxial wording is checked before
        // planar wording, so text containing both yields coaxial_or_concentric_interface.
        if (relationText.Contains("coax", StringComparison.OrdinalIgnoreCase) ||
            relationText.Contains("concentric", StringComparison.OrdinalIgnoreCase))
            return "coaxial_or_concentric_interface";
        if (relationText.Contains("平面", StringComparison.OrdinalIgnoreCase) ||
            relationText.Contains("planar", StringComparison.OrdinalIgnoreCase))
            return "planar_contact_or_mate";
        // With no keyword match, the label depends only on whether the plan has any mates.
        return plan.Mates.Count > 0 ? "direct_mate_or_fit" : "direct_contact_or_adjacency";
    }

    private static string InferShapeHint(ComponentPromptPlan plan)
    {
        // Only the first eight features are inspected, and every matching keyword adds its own
        // hint.
        var text = $"{plan.InstanceName} {plan.DisplayName} {string.Join(' ', plan.Features.Take(8).Select(f => f.GetRawText()))}".ToLowerInvariant();
        List<string> hints = new();
        if (text.Contains("hole")) hints.Add("hole_features");
        if (text.Contains("screw") || text.Contains("shaft")) hints.Add("shaft_or_screw_like");
        if (text.Contains("slider")) hints.Add("slider_like");
        if (text.Contains("support") || text.Contains("bracket") || text.Contains("flange")) hints.Add("bracket_or_flange_like");
        if (text.Contains("joint") || text.Contains("cap") || text.Contains("spherical")) hints.Add("joint_cap_or_spherical_interface");
        // The face-count fallback applies only when no keyword hint matched and the plan has at
        // least 30 faces.
        if (hints.Count == 0 && plan.Faces.Count >= 30) hints.Add("multi_face_structural_part");
        if (hints.Count == 0) hints.Add("general_part");
        return string.Join(", ", hints.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    private static Dictionary<string, JsonElement> LoadPartCheckEvidenceByComponent(string outputDir)
    {
        var manifestPath = Path.Combine(outputDir, "part_check_extractions", "manifest.json");
        // A missing manifest, and a missing or non-array entries property, both return an empty
        // case-insensitive dictionary. Invalid JSON still throws from JsonDocument.Parse.
        if (!File.Exists(manifestPath)) return new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
        if (!doc.RootElement.TryGetProperty("entries", out var components) || components.ValueKind != JsonValueKind.Array)
            return new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Non-object entries and entries with a blank componentId are skipped. For IDs that differ
        // only in case, the first entry is kept. Clone is needed because the JsonDocument is
        // disposed when the method returns.
        return components.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object)
            .Select(item => new { Id = ReadString(item, "componentId"), Value = item.Clone() })
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.OrdinalIgnoreCase);
    }

    private static List<JsonElement> BuildPartCheckImageEvidenceRefs(string outputDir, JsonElement partCheckEvidence)
    {
        var refs = new List<JsonElement>();
        // Returns no refs unless extractionStatus equals "ok" ignoring case and images is an
        // array.
        if (!ReadString(partCheckEvidence, "extractionStatus").Equals("ok", StringComparison.OrdinalIgnoreCase)) return refs;
        if (!partCheckEvidence.TryGetProperty("images", out var imageViews) || imageViews.ValueKind != JsonValueKind.Array) return refs;

        foreach (var image in imageViews.EnumerateArray())
        {
            // The logical evidence is under part_check_extractions, but the image
            // files come from the initial assembly extraction output.
            var imageRef = BuildImageEvidenceRef(outputDir, image);
            // A ref that does not serialize to a JSON object is added unchanged, without source
            // tags. Otherwise the two tags overwrite any existing properties of the same name.
            if (JsonSerializer.SerializeToNode(imageRef, JsonOptions.Default) is not JsonObject dto)
            {
                refs.Add(imageRef);
                continue;
            }

            dto["evidence_source"] = "reused_initial_assembly_extraction";
            dto["path_policy"] = "logical part-check evidence is separated under part_check_extractions, while the image file is reused from the initial extraction output";
            refs.Add(JsonSerializer.SerializeToElement(dto, JsonOptions.Default));
        }
        return refs;
    }
}
