/*
 * Builds the JSON objects and fixed prompt text that go with per-component LLM calls on mechanical
 * parts and assemblies, using ComponentPromptPlan values as input. A plan becomes a function
 * profile (user-supplied for single parts, copied from the assembly profile otherwise). Plans also
 * yield a deduplicated adjacency summary, a name-based grouping into functional blocks and a
 * coarse query text for retrieving inspection cards. Those cards are built from a rule store and
 * an optional index file, found by walking up from the base and working directories. Static scout
 * rules are returned as raw string literals.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// Wraps the user's free-text profile in a fixed v1 schema. It is trimmed once and reused for
    /// several fields. When blank, function_introduction and assembly_function stay empty, while
    /// part_role, responsibilities and confidence switch to explicit missing markers so later
    /// prompts can tell an absent profile from a real one.
    /// </summary>
    private static JsonObject BuildUserPartFunctionProfile(ComponentPromptPlan plan)
    {
        var profile = plan.UserPartFunctionProfile.Trim();
        return new JsonObject
        {
            ["schema"] = "user_part_function_profile_v1",
            ["component_id"] = plan.ComponentId,
            ["component_name"] = plan.InstanceName,
            ["display_name"] = plan.DisplayName,
            ["context_policy"] = "user_supplied_for_single_part_input",
            ["function_introduction"] = profile,
            ["assembly_function"] = profile,
            ["part_role"] = string.IsNullOrWhiteSpace(profile) ? "user_function_profile_missing" : profile,
            ["related_components"] = new JsonArray(),
            ["interface_relations"] = new JsonArray(),
            ["responsibilities"] = string.IsNullOrWhiteSpace(profile)
                ? new JsonArray("missing_user_supplied_function_profile")
                : new JsonArray(profile),
            ["evidence_refs"] = new JsonArray("user_part_function_profile"),
            ["confidence"] = string.IsNullOrWhiteSpace(profile) ? "missing" : "user_supplied"
        };
    }

    /// <summary>
    /// Prefers the assembly-level profile and falls back to serializing PartFunctionProfile. If
    /// that yields no JsonObject (for example a null profile serializes to a null node, so the `as`
    /// cast gives null), an empty object is used. The identity, usage_policy and source keys are
    /// written after copying, so they overwrite any same-named keys in the profile.
    /// </summary>
    private static JsonObject ComponentFunctionProfileForPrompt(ComponentPromptPlan plan)
    {
        var functionProfile = plan.AssemblyFunctionProfile
            ?? JsonSerializer.SerializeToNode(plan.PartFunctionProfile, JsonOptions.Default) as JsonObject;
        // Works on a copy, so the assignments below never change plan.AssemblyFunctionProfile
        // itself. A System.Text.Json node can also belong to only one parent, so a detached copy
        // can be attached elsewhere later.
        var node = CloneJsonObject(functionProfile) ?? new JsonObject();
        node["component_id"] = plan.ComponentId;
        node["instance_name"] = plan.InstanceName;
        node["display_name"] = plan.DisplayName;
        node["usage_policy"] = "This function portrait must be read in every part-level LLM call before judging faces/features. Use it to decide functional faces, processing necessity, access, support, locating, sealing, guiding, transmission, fastening, and non-functional surfaces.";
        node["source"] = plan.IsPartDocument ? "user_supplied_part_function_profile" : "assembly_component_function_profile_generated_before_functional_group_split";
        return node;
    }

    /// <summary>
    /// Deep copy by round-tripping through JSON text with JsonOptions.Default. Null input returns
    /// null instead of throwing.
    /// </summary>
    private static JsonObject? CloneJsonObject(JsonObject? value)
    {
        if (value == null) return null;
        return JsonNode.Parse(value.ToJsonString(JsonOptions.Default)) as JsonObject;
    }

    /// <summary>
    /// Produces an anonymous object for serialization: one node per plan plus undirected edges
    /// taken from each plan's AdjacentComponentIds.
    /// </summary>
    private static object BuildAssemblyStructureSummary(string structureGraphPath, IReadOnlyList<ComponentPromptPlan> plans)
    {
        // Case-insensitive set of canonical "left|right" keys, so an adjacency listed from both
        // ends, or in different letter case, yields a single edge.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var edges = new List<object>();
        foreach (var plan in plans)
        {
            foreach (var other in plan.AdjacentComponentIds)
            {
                // Orders the pair case-insensitively so both directions give the same key.
                // Example: plan "b" listing "A" gives left "A", right "b". Plan "A" listing "b"
                // also gives "A|b", and the second visit is skipped at the seen.Add check. The
                // relation_hint therefore comes from whichever plan is visited first.
                var left = string.Compare(plan.ComponentId, other, StringComparison.OrdinalIgnoreCase) <= 0 ? plan.ComponentId : other;
                // Compares against left rather than re-running the ordering, so when the two ids
                // are equal ignoring case, right becomes the other id and the key still has both
                // halves.
                var right = string.Equals(left, plan.ComponentId, StringComparison.OrdinalIgnoreCase) ? other : plan.ComponentId;
                var key = left + "|" + right;
                if (!seen.Add(key)) continue;
                edges.Add(new
                {
                    source = left,
                    target = right,
                    relation_hint = InferRelationHint(plan, other)
                });
            }
        }

        return new
        {
            schema = "assembly_structure_summary_v1",
            source_structure_graph = structureGraphPath,
            generated_by = "programmatic_low_resolution_summary",
            note = "This file is a compact device-level index. It intentionally excludes full B-rep, faces, images, and unrelated component details.",
            components = plans.Count,
            nodes = plans.Select(plan => new
            {
                id = plan.ComponentId,
                name = plan.InstanceName,
                display_name = plan.DisplayName,
                shape_hint = InferShapeHint(plan),
                feature_count = plan.Features.Count,
                face_count = plan.Faces.Count,
                contact_count = plan.Contacts.Count,
                mate_count = plan.Mates.Count,
                adjacent_components = plan.AdjacentComponentIds,
                structure_role_hint = plan.AdjacentComponentIds.Count >= 8 || plan.Contacts.Count + plan.Mates.Count >= 20
                    ? "assembly_hub_or_support_candidate"
                    : "ordinary_component"
            }).ToList(),
            edges
        };
    }

    private static string BuildStaticScoutRules()
    {
        // Fixed English prompt block with no inputs, so every call returns identical text. Edits
        // here change what every part-level scout prompt is told.
        return """
# Static Mechanical Diagnostic Scout Rules

Use these rules only while extracting local diagnostic evidence. They are not final judgement rules.

1. First infer the target component's local evidence, then infer face/hole/feature roles. Do not treat a role inference as an observed fact.
2. Prioritize high-risk mechanical structures: abrupt section changes, sharp inner corners, deep/narrow slots, closed pockets, thin walls, protrusions on turning surfaces, cross holes, hole groups, mating/contact faces, locating faces, sliding or rotating interfaces, and obstructed assembly/tool paths.
3. For every local unit, separate evidence into observed B-rep facts, derived geometric measurements, AI-inferred functions, default process assumptions, and missing facts.
4. For holes, check diameter, axis, entrance/exit faces, through/blind status, nearby faces, hole groups, and whether the role is fastening, locating, guiding, process, or relief.
   B-rep `RadiusMm`/`radius_mm` is a radius, not a diameter. When describing a hole diameter, use `DiameterMm`/`diameter_mm` if present, or compute diameter = 2 * radius.
5. For faces, check surface type, area, neighboring faces, contact/mate evidence, step height to surrounding surfaces, and whether the face is likely machined, unmachined, locating, supporting, sealing, sliding, or clearance.
6. For assembly interfaces, check direct contact/mate relations, coaxial/coplanar/opposing-normal status, clearance, locating role, and whether neighbor detail is required.
7. If evidence is missing, request a scoped expansion: whole_part, interface_pair, functional_block, assembly_installation, or kinematic_chain. Do not request all unrelated components.
""";
    }

    /// <summary>
    /// Heuristic fallback that assigns each plan to a functional block by name matching and builds
    /// one profile draft per plan. Blocks are created lazily on first use, and component ids are
    /// appended in plan order.
    /// </summary>
    private static FunctionContext BuildHeuristicFunctionContext(IReadOnlyList<ComponentPromptPlan> plans)
    {
        // Case-insensitive keys, matching the OrdinalIgnoreCase comparisons used on block ids
        // elsewhere in this method.
        var blocks = new Dictionary<string, FunctionBlockDraft>(StringComparer.OrdinalIgnoreCase);
        var profiles = new List<PartFunctionProfileDraft>();
        foreach (var plan in plans)
        {
            var blockId = InferFunctionalBlockId(plan);
            if (!blocks.TryGetValue(blockId, out var block))
            {
                block = CreateFunctionBlock(blockId);
                blocks[blockId] = block;
            }
            block.ComponentIds.Add(plan.ComponentId);

            var role = InferPartRole(plan, blockId);
            var profile = new PartFunctionProfileDraft
            {
                ComponentId = plan.ComponentId,
                ComponentName = plan.InstanceName,
                DisplayName = plan.DisplayName,
                FunctionalBlockId = blockId,
                PartRole = role,
                MainInterfaces = plan.AdjacentComponentIds.Take(8).ToList(),
                Confidence = string.Equals(blockId, "unclassified_components", StringComparison.OrdinalIgnoreCase)
                    ? "low"
                    : "medium",
                Evidence =
                [
                    "component name",
                    "direct contact/mate graph",
                    "component degree"
                ]
            };
            profiles.Add(profile);
        }

        // Both lists are sorted case-insensitively so output order does not depend on plan order,
        // even though ComponentIds inside each block keep plan order.
        return new FunctionContext
        {
            Blocks = blocks.Values.OrderBy(block => block.BlockId, StringComparer.OrdinalIgnoreCase).ToList(),
            Profiles = profiles.OrderBy(profile => profile.ComponentId, StringComparer.OrdinalIgnoreCase).ToList()
        };
    }

    /// <summary>
    /// Maps a known block id to its display name, description and confidence. Any other id takes
    /// the unclassified name and low confidence, but BlockId still keeps the id that was passed in.
    /// </summary>
    private static FunctionBlockDraft CreateFunctionBlock(string blockId)
    {
        var (name, function, confidence) = blockId switch
        {
            "wrist_drive_module_1" => ("wrist_drive_reduction_module_1", "motor, flange, and reducer related drive/reduction module", "medium"),
            "wrist_drive_module_2" => ("wrist_drive_reduction_module_2", "second motor, flange, and reducer related drive/reduction module", "medium"),
            "screw_slider_branch_1" => ("screw_slider_branch_1", "screw, slider, link, and moving connector transmission branch", "medium"),
            "screw_slider_branch_2" => ("screw_slider_branch_2", "second screw, slider, link, and moving connector transmission branch", "medium"),
            "front_support_frame" => ("front_support_frame", "support, shaft sleeve, and locating connector structure", "medium"),
            "joint_caps_and_link_interfaces" => ("joint_caps_and_link_interfaces", "joint caps and link interfaces for rotation, locating, and motion transfer", "medium"),
            _ => ("unclassified_components", "No stable functional block was inferred from local evidence.", "low")
        };

        return new FunctionBlockDraft
        {
            BlockId = blockId,
            Name = name,
            Function = function,
            Confidence = confidence
        };
    }

    /// <summary>
    /// Matches name fragments against the lowercased concatenation of id, instance name and display
    /// name. Checks run in order and the first hit wins. For example, text matching both a branch-1
    /// fragment and the support fragments lands in screw_slider_branch_1.
    /// </summary>
    private static string InferFunctionalBlockId(ComponentPromptPlan plan)
    {
        // Lowercasing lets the ASCII fragment "csf-8-2xh-f (3) body-1" match any letter case. The
        // Chinese fragments are unaffected by case.
        var text = $"{plan.ComponentId} {plan.InstanceName} {plan.DisplayName}".ToLowerInvariant();
        if (text.Contains("丝杠杆1") || text.Contains("丝杠滑块-1") || text.Contains("连接杆-1") ||
            text.Contains("运动连接件2"))
        {
            return "screw_slider_branch_1";
        }

        if (text.Contains("丝杠杆2") || text.Contains("丝杠滑块-2") || text.Contains("连接杆-2") ||
            text.Contains("运动连接件1"))
        {
            return "screw_slider_branch_2";
        }

        if (text.Contains("球关节座"))
        {
            return "joint_caps_and_link_interfaces";
        }

        if (text.Contains("支架") || text.Contains("手掌后盖") || text.Contains("轴套") ||
            text.Contains("支撑点"))
        {
            return "front_support_frame";
        }

        // `&&` binds tighter than `||`. The condition reads: first fragment, or second fragment,
        // or (法兰-1 and no adjacency to component_18), or the csf fragment.
        if (text.Contains("腕关节螺钉1") || text.Contains("腕关节电机1") ||
            text.Contains("法兰-1") && !plan.AdjacentComponentIds.Contains("component_18", StringComparer.OrdinalIgnoreCase) ||
            text.Contains("csf-8-2xh-f (3) body-1"))
        {
            return "wrist_drive_module_1";
        }

        // Catches the 法兰-1 texts excluded above: those whose adjacency list contains component_18
        // (case-insensitive) go to module 2. With the previous check, every text reaching here
        // with that fragment is split by that one adjacency.
        if (text.Contains("腕关节螺钉2") || text.Contains("法兰-1") && plan.AdjacentComponentIds.Contains("component_18", StringComparer.OrdinalIgnoreCase))
        {
            return "wrist_drive_module_2";
        }

        return "unclassified_components";
    }

    /// <summary>
    /// Gives a role sentence from English keywords found as substrings of the lowercased instance
    /// and display names. The component id is not searched here. The first match wins, so
    /// "lead_screw_slider" is classed as screw-like, not slider-like.
    /// </summary>
    private static string InferPartRole(ComponentPromptPlan plan, string blockId)
    {
        var name = (plan.InstanceName + " " + plan.DisplayName).ToLowerInvariant();
        if (name.Contains("screw") || name.Contains("lead")) return "screw-like transmission part; role must be verified from B-rep and direct relations.";
        if (name.Contains("slider")) return "slider-like part; role must be verified from B-rep and direct relations.";
        if (name.Contains("link")) return "link-like transmission connector; role must be verified from B-rep and direct relations.";
        if (name.Contains("joint") || name.Contains("cap")) return "joint cap or rotation-interface part; role must be verified from B-rep and direct relations.";
        if (name.Contains("motor")) return "motor or drive-related part.";
        if (name.Contains("flange")) return "mounting/locating flange-like part.";
        if (name.Contains("support") || name.Contains("bracket")) return "support or bracket-like part.";
        if (name.Contains("sleeve") || name.Contains("bushing")) return "sleeve/bushing-like part.";
        // Names without any keyword, including purely Chinese ones, fall back on the block id.
        // Only wrist_drive blocks get the wrist-drive wording.
        return blockId.StartsWith("wrist_drive", StringComparison.OrdinalIgnoreCase)
            ? "part in wrist-drive module; local function must be verified from B-rep and direct relations."
            : "general mechanical part; local function must be inferred from B-rep, images, and direct relations.";
    }

    private static string BuildFunctionalGroupStaticScoutRules()
    {
        // Fixed Chinese-language prompt block for functional-group description and subgraph
        // generation. It takes no inputs and returns the same text on every call.
        return """
# 装配体/功能组知识库静态侦察块

用途：引导功能组描述和功能组局部子图生成，使其优先覆盖装配、配合、拆装、导向、定位、操作空间和同时装入等装配体/功能组相关风险。当前种子规则主要来自第19章，后续可扩展到更多章节或自定义规则。

必须优先观察：
- 功能组内零件之间是否存在多个同时装入的配合面。
- 接触/配合面是否有明确装入方向、导向面、倒角或引导结构。
- 拆装路径、操作空间、维护可达性是否被相邻零件遮挡。
- 同轴圆柱配合、平面贴合、定位支撑关系是否形成过约束或难装配关系。
- 柔性套、轴承、销、套筒、壳体孔、端盖等装配接口是否缺少引导或必要过渡。
- 接口关系是否必须依赖多个零件组合加工或装配后再加工。

输出要求：
- 只生成中性的检索事实，不输出错误结论。
- 优先锚定功能组、接口关系、接触/配合面。
- 不把零件全部面作为功能组描述输入，只使用接口子集和功能组上下文。
""";
    }

    /// <summary>
    /// Loads rule cards from a JSON store and enriches them with retrieval sentences from an index
    /// file. File names default to the chapter 18 store. ruleFilter lets callers keep a subset, for
    /// example through RuleBelongsToChapter. A missing store file, or a store without a "rules"
    /// array, returns an empty list.
    /// </summary>
    private static List<InspectionCard> BuildInspectionCardsFromKnowledgeBase(
        string storeFileName = "chapter18_rule_store_v1.json",
        string indexFileName = "chapter18_rule_index_v1.json",
        Func<JsonElement, bool>? ruleFilter = null)
    {
        // Default root if the knowledge-base folder is found under neither start directory. In
        // that case the store check below fails and no cards are returned.
        var clientRoot = Environment.CurrentDirectory;
        // Walks from each start directory up to the filesystem root looking for the knowledge-base
        // folder. For example, from bin/Debug/<framework> it climbs to the first ancestor that
        // contains it.
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            var current = new DirectoryInfo(Path.GetFullPath(start));
            while (current != null)
            {
                if (Directory.Exists(Path.Combine(current.FullName, "机械设计禁忌1000例_知识库提取")))
                {
                    clientRoot = current.FullName;
                    // Leaves only the inner upward walk. The check below is what stops the second
                    // start directory from being tried once a root is found.
                    break;
                }

                current = current.Parent;
            }

            if (Directory.Exists(Path.Combine(clientRoot, "机械设计禁忌1000例_知识库提取")))
            {
                break;
            }
        }

        var kbDir = Path.Combine(clientRoot, "机械设计禁忌1000例_知识库提取", "diagnostic_index");
        var storePath = Path.Combine(kbDir, storeFileName);
        if (!File.Exists(storePath)) return [];

        var indexPath = Path.Combine(kbDir, indexFileName);
        // A missing or malformed index only costs the enriched sentences: the dictionary then
        // comes back empty and titles are used instead.
        var retrievalSentences = LoadRuleRetrievalSentences(indexPath);
        using var document = JsonDocument.Parse(File.ReadAllText(storePath));
        if (!document.RootElement.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Array) return [];

        var cards = new List<InspectionCard>();
        foreach (var rule in rules.EnumerateArray())
        {
            // The filter sees the raw rule element before any field is read, so it can reject
            // rules on any property.
            if (ruleFilter != null && !ruleFilter(rule)) continue;
            var ruleId = ReadString(rule, "rule_id");
            // Rules without a usable rule_id are skipped, since the id keys both the card and the
            // retrieval-sentence lookup.
            if (string.IsNullOrWhiteSpace(ruleId)) continue;

            var title = ReadString(rule, "title");
            var primaryView = ReadString(rule, "primary_view");
            var knowledgeCategory = ReadString(rule, "knowledge_category");
            var required = new List<string>();
            var unknown = new List<string>();
            var badIf = "";
            var goodIf = "";
            if (rule.TryGetProperty("verification_rule", out var verification) && verification.ValueKind == JsonValueKind.Object)
            {
                // Keeps only non-blank string entries. Numbers, objects and empty strings in
                // required_model_facts are dropped silently.
                required = ReadArray(verification, "required_model_facts")
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString() ?? "")
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .ToList();
                unknown = ReadArray(verification, "unknown_if")
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString() ?? "")
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .ToList();
                badIf = ReadString(verification, "bad_if");
                goodIf = ReadString(verification, "good_if");
            }

            var patternType = "";
            if (rule.TryGetProperty("source_semantics", out var source) && source.ValueKind == JsonValueKind.Object)
            {
                patternType = ReadString(source, "pattern_type");
            }
            // Leaves the value null when the index has no entry for this rule. FirstNonEmpty is
            // then given the title as the next candidate.
            retrievalSentences.TryGetValue(ruleId, out var sourceRetrievalSentence);
            sourceRetrievalSentence = FirstNonEmpty(sourceRetrievalSentence, title);
            // The scout sentence is generated from the rule's own fields and is separate from the
            // index sentence. Both go into the search text.
            var retrievalSentence = BuildScoutRetrievalSentence(title, primaryView, patternType, required);

            var scopeType = InferInspectionScopeType(required, primaryView);
            var featurePatterns = InferInspectionFeaturePatterns(title, patternType, required);
            var dto = new
            {
                rule_id = ruleId,
                rule_name = title,
                knowledge_category = knowledgeCategory,
                primary_view = primaryView,
                scope_type = scopeType,
                retrieval_sentence = retrievalSentence,
                scout_hints = new
                {
                    keyword_hints = BuildKeywordHints(title, patternType, required),
                    feature_patterns = featurePatterns,
                    source_pattern_type = patternType
                },
                required_model_facts = required,
                evidence_hint_questions = BuildInspectionPrompt(title, badIf, required),
                good_if = string.IsNullOrWhiteSpace(goodIf) ? Array.Empty<string>() : new[] { goodIf },
                unknown_if = unknown
            };

            // Space-joined bag of every textual field, including both retrieval sentences and the
            // feature patterns. Rules with more filled fields produce longer search text.
            var searchText = $"{ruleId} {title} {knowledgeCategory} {primaryView} {patternType} {retrievalSentence} {sourceRetrievalSentence} {string.Join(' ', required)} {badIf} {goodIf} {string.Join(' ', featurePatterns)}";
            cards.Add(new InspectionCard
            {
                RuleId = ruleId,
                Title = title,
                ScopeType = scopeType,
                SearchText = searchText,
                Dto = dto
            });
        }

        return cards;
    }

    /// <summary>
    /// Reads rule_id to sentence pairs from the index's "items" array. A missing file or missing
    /// array gives an empty map.
    /// </summary>
    private static Dictionary<string, string> LoadRuleRetrievalSentences(string indexPath)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(indexPath)) return result;

        using var document = JsonDocument.Parse(File.ReadAllText(indexPath));
        if (!document.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var item in items.EnumerateArray())
        {
            var ruleId = ReadString(item, "rule_id");
            if (string.IsNullOrWhiteSpace(ruleId)) continue;

            var sentence = "";
            if (item.TryGetProperty("retrieval_unit", out var unit) && unit.ValueKind == JsonValueKind.Object)
                sentence = ReadString(unit, "retrieval_sentence");

            // Candidate order is the nested retrieval_unit sentence, then a top-level
            // retrieval_sentence, then the title, each passed in that order to FirstNonEmpty.
            sentence = FirstNonEmpty(sentence, ReadString(item, "retrieval_sentence"), ReadString(item, "title"));
            // Items whose candidates are all blank are left out. A later item with the same
            // rule_id, ignoring case, replaces an earlier one.
            if (!string.IsNullOrWhiteSpace(sentence))
                result[ruleId] = sentence;
        }

        return result;
    }

    /// <summary>
    /// Builds a Chinese sentence from a focus phrase chosen by primary view, up to five required
    /// facts and the rule title.
    /// </summary>
    private static string BuildScoutRetrievalSentence(string title, string primaryView, string sourcePattern, IReadOnlyList<string> required)
    {
        // Uses only the first five facts, joined with the Chinese enumeration comma. With no facts
        // a generic phrase is used instead.
        var facts = required.Count == 0
            ? "相关几何、功能和装配事实"
            : string.Join("、", required.Take(5));

        var focus = primaryView switch
        {
            "assembly_contact_fit" => "检查接触、配合、同轴、间隙和装配方向",
            "disassembly_maintenance_access" => "检查拆装路径、操作空间和维护可达性",
            "locating_limit_datum" => "检查定位、限位、基准和自由度约束",
            "surface_role_boundary" => "检查加工面、非加工面、接触面和功能面边界",
            "feature_pattern" => "检查孔、槽、凸台、筋板、台阶等局部特征",
            "part_local_shape" => "检查零件局部形状、壁厚、凸起和过渡结构",
            _ => "检查与该知识相关的模型事实"
        };

        // The result is passed through CleanInspectionText before it is returned.
        return CleanInspectionText($"{focus}，重点观察{facts}，用于侦察“{title}”相关风险。");
    }

    /// <summary>
    /// Tests chapter membership first by the "N." prefix on rule_id or code, then by
    /// source_semantics.chapter.
    /// </summary>
    private static bool RuleBelongsToChapter(JsonElement rule, int chapter)
    {
        // The trailing dot stops one chapter matching another that only shares leading digits. For
        // example, chapter 1 gives "1.", which matches "1.4" but not "18.3".
        var prefix = chapter.ToString(CultureInfo.InvariantCulture) + ".";
        if (ReadString(rule, "rule_id").StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            ReadString(rule, "code").StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Falls back to a numeric chapter field. Values that are not 32-bit integers, such as
        // 18.5, fail TryGetInt32 and count as no match.
        return rule.TryGetProperty("source_semantics", out var source) &&
               source.ValueKind == JsonValueKind.Object &&
               source.TryGetProperty("chapter", out var chapterValue) &&
               chapterValue.ValueKind == JsonValueKind.Number &&
               chapterValue.TryGetInt32(out var chapterNumber) &&
               chapterNumber == chapter;
    }

    /// <summary>
    /// Builds a coarse per-component scan whose query text is used only to retrieve inspection
    /// cards. Detected signals and seed summaries are returned in the DTO for the prompt.
    /// </summary>
    private static StaticScoutScanDraft BuildStaticScoutCoarseScan(ComponentPromptPlan plan)
    {
        var seedSummaries = new List<object>();
        var queryParts = new List<string> { plan.ComponentId, plan.InstanceName, plan.DisplayName, InferShapeHint(plan) };
        // Single-part documents leave out role and block, and below they skip all three
        // assembly-interface signals. Only the face-count signal applies to both kinds.
        if (!plan.IsPartDocument)
        {
            queryParts.Add(plan.PartRole);
            queryParts.Add(plan.FunctionalBlockId);
        }

        // Every coverage seed becomes a candidate region with a fixed "high" state, and its type
        // and focus are added to the query.
        foreach (var seed in plan.CoverageSeeds)
        {
            seedSummaries.Add(new
            {
                feature_type = seed.FeatureType,
                anchor_id = seed.AnchorId,
                inspection_focus = seed.InspectionFocus,
                evidence = "FeatureGraph feature type and geometry summary",
                evidence_refs = seed.EvidenceRefs,
                state = "high"
            });
            queryParts.Add(seed.FeatureType);
            queryParts.Add(seed.InspectionFocus);
        }

        var signals = new List<string>();
        if (!plan.IsPartDocument && plan.Contacts.Count > 0)
        {
            signals.Add("direct_contact_interface");
            queryParts.Add("direct_contact_interface contact mating support locating face");
        }
        if (!plan.IsPartDocument && plan.Mates.Count > 0)
        {
            signals.Add("direct_mate_or_fit_interface");
            queryParts.Add("direct_mate_or_fit_interface mate fit coaxial locating assembly");
        }
        if (!plan.IsPartDocument && plan.AdjacentComponentIds.Count > 0)
        {
            signals.Add("has_adjacent_components");
            queryParts.Add("adjacent component assembly interface");
        }
        // A threshold of 30 faces marks a part as structurally complex whether or not it belongs
        // to an assembly.
        if (plan.Faces.Count >= 30)
        {
            signals.Add("multi_face_structural_part");
            queryParts.Add("multi_face structural part casting support bracket housing");
        }

        // Drops null or blank pieces before joining, so an empty display name or shape hint leaves
        // no extra spaces before cleaning.
        var query = CleanInspectionText(string.Join(" ", queryParts.Where(value => !string.IsNullOrWhiteSpace(value))));
        var dto = new
        {
            schema = "component_static_scout_coarse_scan_v1",
            component_id = plan.ComponentId,
            instance_name = plan.InstanceName,
            policy = "This coarse scan is generated only to retrieve dynamic inspection cards. It is not evidence for detailed local subgraph generation.",
            evidence_basis = "Programmatic scan over target component identity, B-rep feature/face text, direct contacts, and direct mates.",
            candidate_regions = seedSummaries,
            detected_signals = signals,
            coverage_seed_count = plan.CoverageSeeds.Count,
            derived_query_text = query,
            retrieval_cleaning_policy = "Detailed local subgraphs must be generated from original B-rep, images, direct contacts/mates, and selected inspection cards, not from this coarse scan."
        };

        // The same query string is stored both in the DTO (derived_query_text) and as
        // CardQueryText, so the two always match.
        return new StaticScoutScanDraft
        {
            Dto = dto,
            CardQueryText = query
        };
    }
}
