// Stand-in for the OpenAI-compatible language-model service, which cannot be reached here.
// There is no language model behind it: it builds every answer mechanically from the ids in the
// prompt's input evidence (components, features, relations, images), so the program's own parsing,
// normalising and validation run on real replies. Nothing in a reply is canned answer text.
//
// POST /v1/chat/completions -> {"choices":[{"message":{"role":"assistant","content":TEXT}}]}
// POST /v1/responses        -> {"output":[{"content":[{"type":"output_text","text":TEXT}]}]}
// The input is the first fenced ```json block of the prompt whose "schema" is one of InputSchemas;
// anything else gets HTTP 400 with a message.

using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: OpenAiStandIn <port>");
    return 1;
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"http://127.0.0.1:{port}/v1");
Console.Out.Flush();

while (true)
{
    var context = await listener.GetContextAsync();
    int status;
    string body;
    try
    {
        (status, body) = StandIn.Handle(context.Request);
    }
    catch (Exception ex)
    {
        (status, body) = StandIn.Error(ex.Message);
    }
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

static class StandIn
{
    static readonly JsonSerializerOptions Out = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static readonly string[] InputSchemas =
    [
        "brep_semantic_bridge_v1",
        "component_function_introduction_input_v1",
        "functional_group_description_input_v1",
        "functional_group_local_subgraph_input_v1",
        "component_local_subgraph_prompt_input_v1"
    ];

    public static (int, string) Handle(HttpListenerRequest request)
    {
        var path = (request.Url?.AbsolutePath ?? "").TrimEnd('/');
        var chat = path == "/v1/chat/completions";
        if (request.HttpMethod != "POST" || (!chat && path != "/v1/responses"))
            return Error($"unsupported request {request.HttpMethod} {path}; only POST /v1/chat/completions and POST /v1/responses are answered");

        string raw;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) raw = reader.ReadToEnd();
        JsonNode? body;
        try { body = JsonNode.Parse(raw); }
        catch (JsonException ex) { return Error("request body is not JSON: " + ex.Message); }

        var prompt = new StringBuilder();
        CollectPromptText(body, prompt);
        var input = FindInput(prompt.ToString());
        if (input is null)
            return Error("no fenced ```json input block with a known schema was found in the prompt; known: " + string.Join(", ", InputSchemas));

        // The request's model field and sampling settings such as temperature are never read, so
        // every model name gets the same reply. The real service rejects an unknown model, and its
        // answer depends on the model.
        var text = Str(input, "schema").ToLowerInvariant() switch
        {
            "brep_semantic_bridge_v1" => WholeModel(input),
            "component_function_introduction_input_v1" => FunctionIntroductions(input),
            "functional_group_description_input_v1" => GroupDescriptions(input),
            "functional_group_local_subgraph_input_v1" => GroupLocalSubgraphs(input),
            _ => ComponentLocalSubgraph(input)
        };
        // Replies carry only the text path the program reads. The real service also returns fields
        // such as id, model and usage, and in the responses shape each output item carries a type
        // of message and a role, which are absent here.
        JsonNode reply = chat
            ? new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text } }) }
            : new JsonObject { ["output"] = new JsonArray(new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text }) }) };
        return (200, reply.ToJsonString(Out));
    }

    /// <summary>
    /// Every failure here, including an exception thrown while handling a request, becomes HTTP 400
    /// with only message and type. The real service also uses other codes such as 401 or 429, and
    /// its error object also has param and code.
    /// </summary>
    public static (int, string) Error(string message) =>
        (400, new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error" } }.ToJsonString(Out));

    // Chat messages carry the prompt as a content string or as text parts; responses input carries
    // input_text parts. Image parts hold their data under "url" and are not collected.
    static void CollectPromptText(JsonNode? node, StringBuilder sb)
    {
        if (node is JsonArray array)
            foreach (var item in array) CollectPromptText(item, sb);
        if (node is not JsonObject obj) return;
        foreach (var (key, value) in obj)
        {
            if (key is "text" or "content" or "input" && value is JsonValue v && v.TryGetValue<string>(out var s))
                sb.AppendLine(s);
            else if (key is "messages" or "input" or "content")
                CollectPromptText(value, sb);
        }
    }

    // Same fence scan as the program's reader: a block runs from the first '{' after ```json to the
    // next ```. The whole-model prompt cuts its structure JSON at 120,000 characters and says the full
    // JSON is in structure_graph.json, which lies next to the render SVG the prompt names.
    static JsonObject? FindInput(string prompt)
    {
        var offset = 0;
        while (true)
        {
            var start = prompt.IndexOf("```json", offset, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return null;
            var open = prompt.IndexOf('{', start);
            if (open < 0) return null;
            var end = prompt.IndexOf("```", open + 1, StringComparison.Ordinal);
            if (end < 0) return null;
            var block = prompt[open..end];
            offset = end + 3;
            JsonObject? obj;
            try { obj = JsonNode.Parse(block) as JsonObject; }
            catch (JsonException) { obj = block.Contains("TRUNCATED_FOR_PROMPT") ? FullStructureGraph(prompt) : null; }
            if (obj != null && InputSchemas.Contains(Str(obj, "schema"), StringComparer.OrdinalIgnoreCase))
                return obj;
        }
    }

    static JsonObject? FullStructureGraph(string prompt)
    {
        const string marker = "2D render SVG: ";
        var line = prompt.Split('\n').FirstOrDefault(l => l.StartsWith(marker, StringComparison.Ordinal));
        var dir = line is null ? null : Path.GetDirectoryName(line[marker.Length..].Trim());
        var path = dir is null ? "" : Path.Combine(dir, "structure_graph.json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
    }

    // ---------------------------------------------------------------- whole-model prompt

    static string WholeModel(JsonObject input)
    {
        var primary = At(input, "semantic_fusion_evidence", "primary");
        var packages = Objs(primary, "ComponentEvidencePackages");
        var features = Objs(At(primary, "FeatureGraph"), "Features");
        var contacts = Objs(primary, "AssemblyFaceContacts");
        var mates = Objs(primary, "AssemblyMates");
        var views = Objs(At(primary, "ImageExport"), "Views");
        var modelPath = Str(At(input, "source"), "assembly_path");

        var components = Objs(primary, "AssemblyComponents").Select(c => new Comp(Str(c, "Id"), Str(c, "InstanceName"), Str(c, "DisplayName", "InstanceName", "Id"), Str(c, "ReviewScope"), Str(c, "Category"))).ToList();
        if (components.Count == 0)
            components = packages.Select(p => new Comp(Str(p, "ComponentId"), Str(p, "InstanceName"), Str(p, "DisplayName", "InstanceName", "ComponentId"), Str(p, "ReviewScope"), "")).ToList();
        if (components.Count == 0)
            components.Add(new Comp(FirstNonEmpty(Path.GetFileNameWithoutExtension(modelPath), "model"), "", FirstNonEmpty(Path.GetFileName(modelPath), "model"), "part_design_required", ""));
        components = components.Where(c => c.Id.Length > 0).Select(c =>
        {
            var package = packages.FirstOrDefault(p => Same(Str(p, "ComponentId"), c.Id));
            return c with { Scope = FirstNonEmpty(c.Scope, Str(package, "ReviewScope"), "part_design_required"), Package = package };
        }).ToList();
        Comp? ByName(string name) => components.FirstOrDefault(c => name.Length > 0 && (Same(c.Instance, name) || Same(c.Id, name)));
        bool Reviewed(Comp c) => Same(c.Scope, "part_design_required");

        List<string> ImagesOf(Comp c)
        {
            var names = views.Where(v => Same(Str(v, "HighlightComponentId"), c.Id)).Select(ViewName).ToList();
            names.AddRange(new[] { Str(c.Package, "PartImagePlanId"), Str(c.Package, "AssemblyContextImagePlanId") });
            names = Distinct(names);
            return names.Count > 0 ? names : Distinct(views.Select(ViewName)).Take(2).ToList();
        }

        var units = new List<JsonObject>();
        string NextId() => $"lsu_{units.Count + 1:000}";

        foreach (var c in components.Where(Reviewed))
        {
            var featureCount = features.Count(f => OwnerOf(f)?.Id == c.Id);
            var relationCount = contacts.Concat(mates).Count(r => Touches(r, c));
            var bundle = Bundle(c.Id, c.Instance, c.Scope, c.Name, Distinct(new[] { c.Id }.Concat(Strs(c.Package, "FeatureIds")).Concat(Strs(c.Package, "ContactIds")).Concat(Strs(c.Package, "MateIds"))));
            units.Add(Unit(NextId(), "part", c.Id, "part_overall_shape", "part_local_shape",
                $"该零件实例包含{featureCount}个几何特征，与其他零件之间有{relationCount}处接触或配合关系。",
                $"零件整体由{featureCount}个几何特征构成", FirstNonEmpty(RoleCn(c.Category + " " + c.Name), "装配体中的结构零件"), "零件整体结构的加工与装配语义",
                ["host_part_or_component"], [$"feature_count_{featureCount}"], ["零件主体与其局部特征相连"], ImagesOf(c), bundle, $"part|{c.Id}"));
        }

        foreach (var f in features)
        {
            var owner = OwnerOf(f);
            var id = Str(f, "Id");
            if (owner is null || !Reviewed(owner) || id.Length == 0) continue;
            var type = Str(f, "Type");
            var faceRefs = Strs(f, "FaceRefs");
            var (dims, measurements) = Dimensions(At(f, "Geometry"));
            var bundle = Bundle(owner.Id, owner.Instance, owner.Scope, owner.Name, Distinct(new[] { id }.Concat(faceRefs)), measurements);
            units.Add(Unit(NextId(), "feature", id, "feature_local_geometry", FeatureView(type),
                $"该零件上有一处{KindCn(type)}特征，由{faceRefs.Count}个面组成{dims}。",
                $"{KindCn(type)}特征，关联面数量为{faceRefs.Count}", $"{KindCn(type)}局部结构", "局部特征的加工可达性与加工面边界",
                ["local_feature"], [Tag(type)], ["局部特征位于零件主体上"], ImagesOf(owner), bundle, $"feature|{id}"));
        }

        foreach (var (relation, isMate) in contacts.Select(r => (r, false)).Concat(mates.Select(r => (r, true))))
        {
            var id = Str(relation, "Id");
            var a = ByName(Str(relation, "ComponentA"));
            var b = ByName(Str(relation, "ComponentB"));
            if (id.Length == 0 || (a is null && b is null)) continue;
            var kind = isMate ? MateCn(Str(relation, "MateTypeName", "MateType", "Type")) + "装配配合" : $"{FaceCn(Str(relation, "FaceKindA"))}与{FaceCn(Str(relation, "FaceKindB"))}的接触";
            var pair = new[] { a, b }.Where(x => x != null).Select(x => x!).ToList();
            var refs = Distinct(new[] { id, a?.Id ?? "", b?.Id ?? "", Str(relation, "EntityA"), Str(relation, "EntityB") }.Concat(Face(relation, "A")).Concat(Face(relation, "B")));
            var bundle = Bundle(string.Join(",", pair.Select(x => x.Id)), string.Join(",", pair.Select(x => x.Instance)), "assembly_relation", string.Join(" / ", pair.Select(x => x.Name)), refs);
            units.Add(Unit(NextId(), "interface", id, isMate ? "explicit_mate_relation" : "brep_face_contact_relation", "assembly_contact_fit",
                $"两个零件之间存在一处{kind}关系。",
                $"两个零件之间的{kind}", "零件之间的定位、支撑或传力接口", "装配顺序、对中与拆卸维护语义",
                ["component_a", "component_b", "contact_or_fit_surface"], [isMate ? "explicit_mate" : "brep_contact"], [$"两个零件通过{kind}相互关联"],
                Distinct(pair.SelectMany(ImagesOf)), bundle, $"interface|{(isMate ? "mate" : "contact")}|{id}"));
        }

        int Count(string type) => units.Count(u => Str(u, "anchor_type") == type);
        List<string> Anchors(string type) => units.Where(u => Str(u, "anchor_type") == type).Select(u => Str(u, "anchor_id")).ToList();
        var graph = new JsonObject
        {
            ["schema"] = "mechanical_semantic_graph_v1",
            ["model_identity"] = new JsonObject
            {
                ["name"] = FirstNonEmpty(Path.GetFileNameWithoutExtension(modelPath), "model"),
                ["source_assembly_path"] = modelPath,
                ["likely_equipment_type"] = FirstNonEmpty(Str(At(input, "user_product_context"), "product_description"), $"由{components.Count}个零件组成的机械结构"),
                ["confidence"] = 0.5,
                ["evidence"] = Arr(components.Select(c => c.Id))
            },
            ["nodes"] = new JsonArray(components.Select(c => (JsonNode?)new JsonObject
            {
                ["id"] = c.Id,
                ["type"] = "component",
                ["semantic_type"] = FirstNonEmpty(c.Category, "unknown"),
                ["name"] = c.Name,
                ["review_scope"] = c.Scope,
                ["source_refs"] = Arr(Distinct(new[] { c.Id, c.Instance })),
                ["confidence"] = 0.6,
                ["evidence"] = "AssemblyComponents"
            }).ToArray()),
            ["edges"] = new JsonArray(contacts.Select(r => (r, "contacts")).Concat(mates.Select(r => (r, "fits_with")))
                .Where(x => ByName(Str(x.r, "ComponentA")) != null && ByName(Str(x.r, "ComponentB")) != null)
                .Select(x => (JsonNode?)new JsonObject
                {
                    ["id"] = Str(x.r, "Id"),
                    ["type"] = x.Item2,
                    ["from"] = ByName(Str(x.r, "ComponentA"))!.Id,
                    ["to"] = ByName(Str(x.r, "ComponentB"))!.Id,
                    ["source_refs"] = Arr([Str(x.r, "Id")]),
                    ["confidence"] = 0.6,
                    ["evidence"] = x.Item2 == "contacts" ? "AssemblyFaceContacts" : "AssemblyMates"
                }).ToArray()),
            ["measurements"] = new JsonArray(),
            ["semantic_coverage_audit"] = new JsonObject
            {
                ["covered_part_component_ids"] = Arr(Anchors("part")),
                ["covered_feature_anchor_ids"] = Arr(Anchors("feature")),
                ["covered_interface_relation_ids"] = Arr(Anchors("interface")),
                ["covered_functional_group_ids"] = new JsonArray(),
                ["uncovered_candidate_anchors"] = new JsonArray(components.Where(c => !Reviewed(c)).Select(c => (JsonNode?)new JsonObject
                {
                    ["anchor_type"] = "part",
                    ["anchor_id"] = c.Id,
                    ["reason_not_covered"] = "review_scope=" + c.Scope
                }).ToArray()),
                ["local_unit_count_by_anchor_type"] = new JsonObject
                {
                    ["part"] = Count("part"),
                    ["feature"] = Count("feature"),
                    ["interface"] = Count("interface"),
                    ["functional_group"] = Count("functional_group")
                }
            },
            ["local_semantic_units"] = new JsonArray(units.Select(u => (JsonNode?)u).ToArray()),
            ["local_subgraphs"] = new JsonArray(units.Select(u => (JsonNode?)Subgraph(u)).ToArray()),
            ["uncertain_roles"] = new JsonArray(),
            ["missing_facts"] = new JsonArray(),
            ["evidence_index"] = new JsonArray(components.Select(c => (JsonNode?)new JsonObject { ["ref"] = c.Id, ["kind"] = "component", ["summary"] = c.Name }).ToArray())
        };

        // The request for more facts repeats the program's own self-evolution audit of this input.
        var audit = At(input, "self_evolution_audit");
        var needsMore = Bool(audit, "NeedsMoreFacts", "needs_more_facts");
        var reasons = Strs(audit, "Reasons", "reasons");
        var request = new JsonObject
        {
            ["schema"] = "self_evolution_request_v1",
            ["confidence"] = Num(audit, "Confidence", "confidence") ?? 0.5,
            ["needs_more_facts"] = needsMore,
            ["missing_facts"] = Arr(reasons),
            ["supported_next_actions"] = Arr(Strs(audit, "SupportedNextActions", "supported_next_actions")),
            ["reason"] = needsMore ? $"输入中的自进化审计列出{reasons.Count}条事实缺口。" : "输入中的自进化审计没有列出事实缺口。"
        };
        return "mechanical_semantic_graph_v1:\n" + Fenced(graph) + "\n\nself_evolution_request_v1:\n" + Fenced(request);

        Comp? OwnerOf(JsonObject feature)
        {
            var id = Str(feature, "Id");
            return components.FirstOrDefault(c => Strs(c.Package, "FeatureIds").Contains(id, StringComparer.OrdinalIgnoreCase))
                   ?? ByName(Str(feature, "ComponentName"));
        }

        bool Touches(JsonObject relation, Comp c) => Same(Str(relation, "ComponentA"), c.Instance) || Same(Str(relation, "ComponentB"), c.Instance);
    }

    sealed record Comp(string Id, string Instance, string Name, string Scope, string Category)
    {
        public JsonObject? Package { get; init; }
    }

    static string ViewName(JsonObject view) => FirstNonEmpty(Str(view, "ViewName"), Path.GetFileNameWithoutExtension(Str(view, "OutputPath")));

    static IEnumerable<string> Face(JsonObject relation, string side)
    {
        var face = Num(relation, "Face" + side);
        var name = Str(relation, "Component" + side);
        if (face is > 0 && name.Length > 0) yield return $"{name}:face#{face.Value.ToString(CultureInfo.InvariantCulture)}";
    }

    // ---------------------------------------------------------------- component function introductions

    static string FunctionIntroductions(JsonObject input)
    {
        var all = Objs(input, "components");
        var entries = new JsonArray();
        foreach (var c in all)
        {
            var id = Str(c, "component_id");
            var neighbors = Strs(c, "adjacent_component_ids").Select(n => NeighborName(c, all, n)).ToList();
            var contacts = Objs(c, "related_contacts");
            var mates = Objs(c, "related_mates");
            var features = Objs(c, "related_features");
            var images = Distinct(Objs(c, "component_function_highlight_images").Select(ImageName));
            var role = FirstNonEmpty(RoleCn(Str(c, "category") + " " + Str(c, "display_name") + " " + Str(c, "instance_name")),
                                     contacts.Count + mates.Count > 0 ? "定位/支撑/连接" : "独立结构件");
            var profileRole = Str(At(c, "part_function_profile"), "part_role");
            var responsibilities = new List<string> { $"{role}（依据{contacts.Count}处接触和{mates.Count}处配合）" };
            if (profileRole.Length > 0) responsibilities.Add("局部上下文角色：" + profileRole);
            entries.Add(new JsonObject
            {
                ["component_id"] = id,
                ["instance_name"] = Str(c, "instance_name"),
                ["display_name"] = Str(c, "display_name"),
                ["function_introduction"] = $"{Str(c, "display_name", "instance_name", "component_id")}在装配体中与{neighbors.Count}个相邻零件直接相关，有{contacts.Count}处接触和{mates.Count}处配合，包含{Num(c, "feature_count") ?? features.Count}个几何特征，承担{role}作用。",
                ["assembly_function"] = role,
                ["related_components"] = Arr(neighbors),
                ["interface_relations"] = Arr(contacts.Select(r => $"{Str(r, "id")}: {Str(r, "component_a")} 与 {Str(r, "component_b")} 接触")
                    .Concat(mates.Select(r => $"{Str(r, "id")}: {Str(r, "component_a")} 与 {Str(r, "component_b")} {FirstNonEmpty(Str(r, "type"), "配合")}"))),
                ["responsibilities"] = Arr(responsibilities),
                ["evidence_refs"] = Arr(Distinct(new[] { id }.Concat(features.Select(f => Str(f, "id"))).Concat(contacts.Select(r => Str(r, "id"))).Concat(mates.Select(r => Str(r, "id"))).Concat(images))),
                ["confidence"] = contacts.Count + mates.Count > 0 ? "medium" : "low"
            });
        }
        return Fenced(new JsonObject
        {
            ["schema"] = "component_function_introductions_v1",
            ["generation_mode"] = "pre_local_subgraph_ai_from_assembly_context",
            ["components"] = entries
        });
    }

    static string NeighborName(JsonObject component, List<JsonObject> all, string neighborId)
    {
        var summary = Objs(component, "neighbor_summaries").FirstOrDefault(s => Same(Str(s, "id", "Id", "component_id"), neighborId));
        var other = all.FirstOrDefault(o => Same(Str(o, "component_id"), neighborId));
        return FirstNonEmpty(Str(summary, "displayName", "display_name", "DisplayName", "instanceName", "instance_name"), Str(other, "display_name", "instance_name"), neighborId);
    }

    // ---------------------------------------------------------------- functional group descriptions

    static string GroupDescriptions(JsonObject input)
    {
        var entries = new JsonArray();
        foreach (var g in Objs(input, "groups"))
        {
            var groupId = Str(g, "group_id");
            var members = Objs(g, "members");
            var memberIds = members.Select(m => Str(m, "component_id")).ToList();
            var relations = Relations(At(g, "interface_subset"));
            var mateCount = relations.Count(IsMateRelation);
            entries.Add(new JsonObject
            {
                ["group_id"] = groupId,
                ["diagnostic_stage"] = "functional_group_check",
                ["knowledge_scope"] = "assembly_knowledge",
                ["function_summary"] = $"该功能组由{members.Count}个零件组成，通过{relations.Count}处接口关系连接，其中显式配合{mateCount}处、B-rep 几何接触{relations.Count - mateCount}处，主要实现{FirstNonEmpty(string.Join("、", Distinct(relations.Select(r => HintCn(Str(r, "functional_interface_hint"))))), "零件连接")}。",
                ["member_component_functions"] = new JsonArray(members.Select(m => (JsonNode?)new JsonObject
                {
                    ["component_id"] = Str(m, "component_id"),
                    ["function_in_group"] = FirstNonEmpty(Str(At(m, "assembly_function_profile"), "assembly_function", "function_introduction"), $"组内零件，参与{relations.Count(r => Touches(r, Str(m, "component_id")))}处接口")
                }).ToArray()),
                ["working_principle"] = FirstNonEmpty(string.Join("；", relations.Select(r => $"{Str(r, "component_a_name", "component_a_id")} 与 {Str(r, "component_b_name", "component_b_id")} 通过{ClassCn(Str(r, "evidence_class"))}实现{HintCn(Str(r, "functional_interface_hint"))}")), "组内零件之间没有列出接口关系"),
                ["critical_interfaces"] = new JsonArray(relations.Select(r => (JsonNode?)new JsonObject
                {
                    ["relation_id"] = Str(r, "relation_id"),
                    ["evidence_class"] = FirstNonEmpty(Str(r, "evidence_class"), "interface_relation"),
                    ["relation_source"] = Str(r, "relation_source"),
                    ["component_pair"] = Arr([Str(r, "component_a_id"), Str(r, "component_b_id")]),
                    ["interface_function"] = HintCn(Str(r, "functional_interface_hint")),
                    ["face_pair"] = FacePair(r),
                    ["function_realization"] = $"{ClassCn(Str(r, "evidence_class"))}使两个零件之间形成{HintCn(Str(r, "functional_interface_hint"))}。",
                    ["judgement_relevance"] = $"该接口决定组内{HintCn(Str(r, "functional_interface_hint"))}的实现方式，是功能组判定所依据的关系。",
                    ["evidence_refs"] = Arr(Distinct(new[] { Str(r, "relation_id"), Str(r, "face_a_ref"), Str(r, "face_b_ref") }))
                }).ToArray()),
                ["interface_realization_steps"] = Arr(relations.Select((r, i) => $"{i + 1}. {Str(r, "relation_id")}：{FacePair(r)}，{HintCn(Str(r, "functional_interface_hint"))}")),
                ["group_level_judgement_focus"] = Arr(Distinct(relations.Select(r => $"{HintCn(Str(r, "functional_interface_hint"))}接口的面配对与配合关系"))),
                ["part_level_followup_scope"] = Arr(memberIds),
                ["evidence_refs"] = Arr(Distinct(new[] { groupId }.Concat(memberIds).Concat(relations.Select(r => Str(r, "relation_id"))))),
                ["confidence"] = relations.Count > 0 ? "medium" : "low"
            });
        }
        return Fenced(new JsonObject
        {
            ["schema"] = "functional_group_descriptions_v1",
            ["generation_mode"] = "ai_from_component_functions_and_interface_subset",
            ["diagnostic_stage"] = "functional_group_check",
            ["knowledge_scope"] = "assembly_knowledge",
            ["groups"] = entries
        });
    }

    // ---------------------------------------------------------------- functional group local subgraphs

    static string GroupLocalSubgraphs(JsonObject input)
    {
        var units = new List<JsonObject>();
        var groupIds = new List<string>();
        foreach (var fg in Objs(input, "functional_groups"))
        {
            var group = At(fg, "group");
            var groupId = FirstNonEmpty(Str(fg, "group_id"), Str(group, "group_id"));
            if (groupId.Length == 0) continue;
            groupIds.Add(groupId);
            var members = Objs(group, "member_components").Select(m => Str(m, "component_id")).Where(x => x.Length > 0).ToList();
            var relations = Relations(At(group, "interfaces"));
            if (relations.Count == 0) relations = Relations(At(fg, "interface_subset"));
            var images = Images(fg, members);
            var bundle = new JsonObject
            {
                ["group_id"] = groupId,
                ["member_component_ids"] = Arr(members),
                ["semantic_location"] = groupId,
                ["evidence_refs"] = Arr(Distinct(new[] { groupId }.Concat(members).Concat(relations.Select(r => Str(r, "relation_id")))))
            };
            units.Add(Unit($"fg_unit_{units.Count + 1:000}", "functional_group", groupId, "functional_group_interface", "system_function_condition",
                $"该功能组由{members.Count}个零件组成，零件之间有{relations.Count}处接口关系。",
                $"{members.Count}个零件通过{relations.Count}处接口形成功能组", "功能组整体的定位、支撑与传力", "功能组的装配顺序与维护可达性",
                ["functional_group", "member_parts"], ["functional_group"], [$"{members.Count}个零件经接口连接成组"], images, bundle, $"{groupId}|functional_group"));

            foreach (var r in relations)
            {
                var relationId = Str(r, "relation_id");
                var pair = Distinct(new[] { Str(r, "component_a_id"), Str(r, "component_b_id") });
                var relationBundle = new JsonObject
                {
                    ["group_id"] = groupId,
                    ["component_ids"] = Arr(pair),
                    ["semantic_location"] = FacePair(r),
                    ["evidence_refs"] = Arr(Distinct(new[] { relationId, Str(r, "face_a_ref"), Str(r, "face_b_ref") })),
                    ["measurements"] = At(r, "fit_metrics")?.DeepClone() ?? new JsonObject()
                };
                units.Add(Unit($"fg_unit_{units.Count + 1:000}", "interface", relationId, IsMateRelation(r) ? "explicit_mate_interface" : "brep_contact_interface", "assembly_contact_fit",
                    $"两个零件之间存在一处{ClassCn(Str(r, "evidence_class"))}，接口作用为{HintCn(Str(r, "functional_interface_hint"))}。",
                    $"两个零件之间的{ClassCn(Str(r, "evidence_class"))}", HintCn(Str(r, "functional_interface_hint")), "接口的装配对中与拆卸语义",
                    ["component_a", "component_b", "contact_or_fit_surface"], [FirstNonEmpty(Str(r, "evidence_class"), "interface_relation")], [$"两个零件通过{ClassCn(Str(r, "evidence_class"))}相互关联"],
                    images, relationBundle, $"{groupId}|interface|{Str(r, "relation_source")}|{relationId}"));
            }
        }
        int Count(string type) => units.Count(u => Str(u, "anchor_type") == type);
        return Fenced(new JsonObject
        {
            ["schema"] = "functional_group_local_subgraphs_v1",
            ["generation_mode"] = "ai_after_functional_group_description_before_part_checks",
            ["diagnostic_stage"] = "functional_group_check",
            ["knowledge_scope"] = "assembly_knowledge",
            ["semantic_coverage_audit"] = new JsonObject
            {
                ["covered_functional_group_ids"] = Arr(groupIds),
                ["covered_interface_relation_ids"] = Arr(units.Where(u => Str(u, "anchor_type") == "interface").Select(u => Str(u, "anchor_id"))),
                ["local_unit_count_by_anchor_type"] = new JsonObject { ["part"] = 0, ["feature"] = 0, ["interface"] = Count("interface"), ["functional_group"] = Count("functional_group") }
            },
            ["local_semantic_units"] = new JsonArray(units.Select(u => (JsonNode?)u).ToArray()),
            ["local_subgraphs"] = new JsonArray(units.Select(u => (JsonNode?)Subgraph(u)).ToArray()),
            ["missing_facts"] = new JsonArray()
        });
    }

    // Relation records are the objects with a relation_id anywhere under the node, one per
    // relation_source + relation_id.
    static List<JsonObject> Relations(JsonNode? node)
    {
        var found = new List<JsonObject>();
        Walk(node);
        return found.GroupBy(r => Str(r, "relation_source") + "|" + Str(r, "relation_id"), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();

        void Walk(JsonNode? n)
        {
            if (n is JsonArray array) foreach (var item in array) Walk(item);
            if (n is not JsonObject obj) return;
            if (Str(obj, "relation_id").Length > 0) { found.Add(obj); return; }
            foreach (var (_, value) in obj) Walk(value);
        }
    }

    // Image refs offered anywhere under the node (objects with an image kind and a name), kept to the
    // given components when they name one.
    static List<string> Images(JsonNode? node, List<string> componentIds)
    {
        var found = new List<JsonObject>();
        Walk(node);
        return Distinct(found.Where(i => componentIds.Count == 0 || Str(i, "highlight_component_id", "HighlightComponentId").Length == 0
                                         || componentIds.Contains(Str(i, "highlight_component_id", "HighlightComponentId"), StringComparer.OrdinalIgnoreCase))
                             .Select(ImageName));

        void Walk(JsonNode? n)
        {
            if (n is JsonArray array) foreach (var item in array) Walk(item);
            if (n is not JsonObject obj) return;
            if (Str(obj, "image_kind", "ImageKind").Length > 0 && ImageName(obj).Length > 0) { found.Add(obj); return; }
            foreach (var (_, value) in obj) Walk(value);
        }
    }

    static string FacePair(JsonObject r)
    {
        var a = Str(r, "face_a_ref");
        var b = Str(r, "face_b_ref");
        return a.Length + b.Length == 0
            ? $"{Str(r, "component_a_name", "component_a_id")} 与 {Str(r, "component_b_name", "component_b_id")} 的显式配合（无面引用）"
            : $"{Str(r, "component_a_name", "component_a_id")} {a} <-> {Str(r, "component_b_name", "component_b_id")} {b}";
    }

    static bool IsMateRelation(JsonObject r) => Str(r, "relation_source", "relation_type").Contains("mate", StringComparison.OrdinalIgnoreCase);
    static bool Touches(JsonObject r, string componentId) => Same(Str(r, "component_a_id"), componentId) || Same(Str(r, "component_b_id"), componentId);

    // ---------------------------------------------------------------- per-component local subgraph

    static string ComponentLocalSubgraph(JsonObject input)
    {
        var package = At(input, "target_package");
        var component = At(input, "target_component");
        var profile = At(input, "component_function_profile");
        var componentId = FirstNonEmpty(Str(package, "ComponentId"), Str(component, "Id"), Str(profile, "component_id"));
        var instance = FirstNonEmpty(Str(package, "InstanceName"), Str(component, "InstanceName"), Str(profile, "instance_name"));
        var display = FirstNonEmpty(Str(package, "DisplayName"), Str(component, "DisplayName"), instance, componentId);
        var scope = FirstNonEmpty(Str(package, "ReviewScope"), Str(component, "ReviewScope"), "part_design_required");
        var images = Objs(input, "reuse_image_refs").Concat(Objs(input, "available_target_images")).ToList();
        var planIds = Distinct(new[] { Str(package, "PartImagePlanId"), Str(package, "AssemblyContextImagePlanId") });
        var allImageNames = Distinct(images.Select(ImageName));
        var features = Objs(input, "target_features");
        if (features.Count == 0)
            features = Strs(At(input, "chunk"), "target_feature_ids").Select(id => new JsonObject { ["Id"] = id }).ToList();
        var contacts = Objs(input, "adjacent_contacts");
        var mates = Objs(input, "adjacent_mates");
        var contactFaces = contacts.SelectMany(c => Face(c, "A").Concat(Face(c, "B"))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var role = FirstNonEmpty(Str(profile, "assembly_function", "part_role"), RoleCn(Str(component, "Category") + " " + display), "零件主体结构");

        var units = new List<JsonObject>();
        string NextId() => $"lsu_{units.Count + 1:000}";
        // The part unit goes with the first feature batch only, so a component split into several
        // batches is not given one part unit per batch.
        if ((Num(At(input, "chunk"), "index") ?? 1) <= 1)
        {
            var bundle = Bundle(componentId, instance, scope, display,
                Distinct(new[] { componentId }.Concat(features.Select(f => Str(f, "Id"))).Concat(contacts.Select(c => Str(c, "Id"))).Concat(mates.Select(m => Str(m, "Id")))));
            units.Add(Unit(NextId(), "part", componentId, "part_overall_shape", "part_local_shape",
                $"该零件实例包含{features.Count}个几何特征和{Objs(input, "target_faces").Count}个面，与相邻零件有{contacts.Count}处接触和{mates.Count}处配合关系。",
                $"零件整体由{features.Count}个几何特征构成", role, "零件整体的加工工艺与装配语义",
                ["host_part_or_component"], [$"feature_count_{features.Count}"], ["零件主体与相邻零件直接相连"],
                allImageNames.Count > 0 ? allImageNames.Take(6).ToList() : planIds, bundle, $"{componentId}|part"));
        }
        foreach (var f in features)
        {
            var id = Str(f, "Id", "id");
            var type = Str(f, "Type", "type");
            var faceRefs = Strs(f, "FaceRefs", "face_refs");
            var (dims, measurements) = Dimensions(At(f, "Geometry"));
            var matching = Distinct(images.Where(i => Same(Str(i, "highlight_feature_id"), id) ||
                                                      Strs(i, "highlight_face_refs").Any(r => faceRefs.Contains(r, StringComparer.OrdinalIgnoreCase)))
                                          .Select(ImageName));
            var bundle = Bundle(componentId, instance, scope, display, Distinct(new[] { id }.Concat(faceRefs)), measurements);
            // A feature whose faces touch a neighbour is seen from the contact-fit view.
            units.Add(Unit(NextId(), "feature", id, "feature_local_geometry", faceRefs.Any(contactFaces.Contains) ? "assembly_contact_fit" : FeatureView(type),
                $"该零件上有一处{KindCn(type)}特征，由{faceRefs.Count}个面组成{dims}。",
                $"{KindCn(type)}特征，关联面数量为{faceRefs.Count}", $"{KindCn(type)}局部结构，服务于{role}", "局部特征的加工可达性与加工面边界",
                ["local_feature"], [Tag(type)], ["局部特征位于零件主体上"],
                matching.Count > 0 ? matching : allImageNames.Count > 0 ? allImageNames.Take(3).ToList() : planIds, bundle, $"{componentId}|feature|{id}"));
        }
        foreach (var u in units)
        {
            u["component_id"] = componentId;
            u["instance_name"] = instance;
        }

        var functionProfile = profile?.DeepClone() as JsonObject ?? new JsonObject();
        functionProfile["component_id"] = componentId;
        functionProfile["instance_name"] = instance;
        if (Same(Str(input, "diagnostic_stage"), "single_part_check")) functionProfile["context_policy"] = "disabled_for_part_input";
        return Fenced(new JsonObject
        {
            ["schema"] = "mechanical_component_local_subgraph_v1",
            ["component_id"] = componentId,
            ["instance_name"] = instance,
            ["component_function_profile"] = functionProfile,
            ["nodes"] = new JsonArray(),
            ["edges"] = new JsonArray(),
            ["measurements"] = new JsonArray(),
            ["local_subgraphs"] = new JsonArray(units.Select(u => (JsonNode?)Subgraph(u)).ToArray()),
            ["local_semantic_units"] = new JsonArray(units.Select(u => (JsonNode?)u).ToArray()),
            ["neighbor_detail_request"] = new JsonObject { ["needs_neighbor_detail"] = false, ["component_ids"] = new JsonArray(), ["reason"] = "" },
            ["missing_facts"] = new JsonArray(),
            ["evidence_index"] = new JsonArray(units.Select(u => (JsonNode?)new JsonObject { ["ref"] = Str(u, "anchor_id"), ["kind"] = Str(u, "anchor_type"), ["summary"] = Str(u, "retrieval_sentence") }).ToArray())
        });
    }

    // ---------------------------------------------------------------- units and subgraphs

    static JsonObject Bundle(string componentId, string instance, string scope, string display, List<string> evidenceRefs, JsonObject? measurements = null) => new()
    {
        ["component_id"] = componentId,
        ["instance_name"] = instance,
        ["display_name"] = display,
        ["review_scope"] = scope,
        ["semantic_location"] = display,
        ["evidence_refs"] = Arr(evidenceRefs),
        ["neighbor_evidence_refs"] = new JsonArray(),
        ["measurements"] = measurements ?? new JsonObject()
    };

    // retrieval_sentence is put together from Chinese words and numbers only (no names, types or
    // ids from the input), so it holds neither judgement words nor raw B-rep ids.
    static JsonObject Unit(string localId, string anchorType, string anchorId, string patternType, string primaryView, string sentence,
        string geometricFact, string mechanicalRole, string semantics, string[] roles, string[] tags, string[] relations,
        List<string> images, JsonObject bundle, string dedupKey)
    {
        bundle["anchor"] = new JsonObject { ["type"] = anchorType, ["id"] = anchorId };
        bundle["image_evidence_names"] = Arr(images);
        var observations = new JsonArray(images.Select(i => (JsonNode?)new JsonObject
        {
            ["image_name"] = i,
            ["observation"] = "图中显示该锚点所在位置",
            ["supports"] = Arr([patternType]),
            ["confidence"] = 0.5
        }).ToArray());
        bundle["roles"] = Arr(roles);
        bundle["uncertainties"] = Arr(["加工精度与表面粗糙度需要图纸或工艺文件确认"]);
        bundle["evidence_refs"] ??= new JsonArray();
        return new JsonObject
        {
            ["local_id"] = localId,
            ["linked_subgraph_id"] = "sg_" + localId,
            ["anchor_type"] = anchorType,
            ["anchor_id"] = anchorId,
            ["pattern_type"] = patternType,
            ["primary_view"] = primaryView,
            ["secondary_views"] = new JsonArray(),
            ["retrieval_sentence"] = sentence,
            ["retrieval_chain"] = new JsonObject
            {
                ["geometric_fact_for_retrieval"] = geometricFact,
                ["mechanical_role"] = mechanicalRole,
                ["process_assembly_maintenance_semantics"] = semantics
            },
            ["inspection_card_refs"] = new JsonArray(),
            ["retrieval_semantic_roles"] = Arr(roles),
            ["inferred_functions"] = Arr([mechanicalRole]),
            ["inferred_attributes"] = new JsonArray(),
            ["retrieval_fact_tags"] = Arr(tags),
            ["retrieval_relations"] = Arr(relations),
            ["normalized_measurements"] = bundle["measurements"]?.DeepClone() ?? new JsonObject(),
            ["image_evidence_names"] = Arr(images),
            ["image_observations"] = observations,
            ["fact_bundle"] = bundle,
            ["dedup_key"] = dedupKey
        };
    }

    static JsonObject Subgraph(JsonObject unit) => new()
    {
        ["id"] = Str(unit, "linked_subgraph_id"),
        ["pattern_type"] = Str(unit, "pattern_type"),
        ["primary_view"] = Str(unit, "primary_view"),
        ["retrieval_sentence"] = Str(unit, "retrieval_sentence"),
        ["roles"] = unit["retrieval_semantic_roles"]?.DeepClone(),
        ["evidence"] = unit["fact_bundle"]?.DeepClone(),
        ["image_evidence_names"] = unit["image_evidence_names"]?.DeepClone(),
        ["confidence"] = 0.6,
        ["reason"] = $"{Str(unit, "anchor_type")} {Str(unit, "anchor_id")} 的局部证据子图"
    };

    // ---------------------------------------------------------------- wording from the input's values

    static (string Text, JsonObject Values) Dimensions(JsonNode? geometry)
    {
        var text = new StringBuilder();
        var values = new JsonObject();
        if (geometry is not JsonObject obj) return ("", values);
        foreach (var (key, value) in obj)
        {
            if (value is not JsonValue v || !v.TryGetValue<double>(out var number)) continue;
            var k = key.ToLowerInvariant();
            var name = k.Contains("diameter") ? "直径" : k.Contains("radius") ? "半径" : k.Contains("length") ? "长度" : k.Contains("depth") ? "深度"
                     : k.Contains("width") ? "宽度" : k.Contains("height") ? "高度" : k.Contains("thick") ? "厚度" : "";
            if (name.Length == 0) continue;
            values[key] = number;
            text.Append($"，{name}约 {number.ToString("0.###", CultureInfo.InvariantCulture)} mm");
        }
        return (text.ToString(), values);
    }

    static string KindCn(string type)
    {
        var t = type.ToLowerInvariant();
        return t.Contains("thread") ? "螺纹" : t.Contains("hole") ? "孔" : t.Contains("slot") || t.Contains("groove") ? "槽" : t.Contains("boss") ? "凸台"
             : t.Contains("rib") ? "筋板" : t.Contains("chamfer") ? "倒角" : t.Contains("fillet") ? "圆角" : t.Contains("shoulder") || t.Contains("step") ? "台阶"
             : t.Contains("cyl") || t.Contains("journal") || t.Contains("shaft") ? "圆柱面" : t.Contains("plan") || t.Contains("flat") ? "平面" : "局部几何";
    }

    static string FeatureView(string type) => KindCn(type) switch
    {
        "孔" or "螺纹" or "槽" => "feature_pattern",
        "平面" => "surface_role_boundary",
        _ => "part_local_shape"
    };

    // A tag made of the letters of the feature type only, for retrieval_fact_tags.
    static string Tag(string type) => FirstNonEmpty(new string(type.ToLowerInvariant().Select(ch => char.IsAsciiLetterLower(ch) ? ch : '_').ToArray()).Trim('_'), "local_feature");

    static string FaceCn(string kind)
    {
        var k = kind.ToLowerInvariant();
        return k.Contains("cyl") ? "圆柱面" : k.Contains("plan") || k.Contains("plane") ? "平面" : k.Contains("con") ? "锥面" : k.Contains("tor") ? "环面" : "曲面";
    }

    static string MateCn(string type)
    {
        var t = type.ToLowerInvariant();
        return t.Contains("concentric") ? "同心" : t.Contains("coincident") ? "重合" : t.Contains("distance") ? "距离" : t.Contains("parallel") ? "平行"
             : t.Contains("perpendicular") ? "垂直" : t.Contains("tangent") ? "相切" : "";
    }

    static string RoleCn(string text)
    {
        var t = text.ToLowerInvariant();
        return t.Contains("bearing") || t.Contains("轴承") ? "旋转支承" : t.Contains("shaft") || t.Contains("轴") ? "传动/支撑"
             : t.Contains("housing") || t.Contains("case") || t.Contains("箱") || t.Contains("壳") ? "支撑/定位/包容"
             : t.Contains("sleeve") || t.Contains("spacer") || t.Contains("ring") || t.Contains("bushing") || t.Contains("套") ? "定位/限位"
             : t.Contains("bolt") || t.Contains("screw") || t.Contains("nut") || t.Contains("fasten") || t.Contains("螺") ? "连接/紧固"
             : t.Contains("seal") || t.Contains("密封") ? "密封" : t.Contains("cover") || t.Contains("盖") ? "封闭/防护"
             : t.Contains("gear") || t.Contains("齿") ? "传动" : "";
    }

    static string HintCn(string hint)
    {
        var h = hint.ToLowerInvariant();
        return h.Contains("seal") ? "密封" : h.Contains("guid") || h.Contains("slid") ? "导向/滑动" : h.Contains("center") || h.Contains("rotational") ? "定心/旋转配合"
             : h.Contains("flush") || h.Contains("locat") ? "定位" : h.Contains("support") ? "支撑" : h.Contains("fasten") ? "紧固"
             : h.Contains("clearance") ? "间隙定位" : h.Contains("orientation") ? "方向约束" : h.Contains("constraint") ? "装配约束" : "接触传力";
    }

    static string ClassCn(string evidenceClass) => evidenceClass.ToLowerInvariant() switch
    {
        "explicit_mate" => "显式装配配合",
        "brep_coaxial_fit" => "同轴圆柱配合",
        "brep_planar_contact" => "平面贴合接触",
        "brep_near_zero_gap_contact" => "近零间隙接触",
        "brep_coaxial_or_aligned_candidate" => "同轴或对齐候选关系",
        _ => "空间接触候选关系"
    };

    static string ImageName(JsonObject image) =>
        FirstNonEmpty(Str(image, "evidence_name", "name"), Str(image, "view_name", "ViewName"), Path.GetFileNameWithoutExtension(Str(image, "output_path", "OutputPath")));

    // ---------------------------------------------------------------- JSON helpers

    static string Fenced(JsonNode node) => "```json\n" + node.ToJsonString(Out) + "\n```";

    static JsonNode? At(JsonNode? node, params string[] path)
    {
        foreach (var key in path) node = node is JsonObject obj ? obj[key] : null;
        return node;
    }

    static string Str(JsonNode? node, params string[] keys)
    {
        if (node is JsonObject obj)
            foreach (var key in keys)
                if (obj[key] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
                    return text;
        return "";
    }

    static double? Num(JsonNode? node, params string[] keys)
    {
        if (node is JsonObject obj)
            foreach (var key in keys)
                if (obj[key] is JsonValue value && value.TryGetValue<double>(out var number))
                    return number;
        return null;
    }

    static bool Bool(JsonNode? node, params string[] keys)
    {
        if (node is JsonObject obj)
            foreach (var key in keys)
                if (obj[key] is JsonValue value && value.TryGetValue<bool>(out var flag))
                    return flag;
        return false;
    }

    static List<JsonObject> Objs(JsonNode? node, string key) =>
        (At(node, key) as JsonArray)?.OfType<JsonObject>().ToList() ?? [];

    static List<string> Strs(JsonNode? node, params string[] keys)
    {
        foreach (var key in keys)
            if (At(node, key) is JsonArray array)
                return array.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : "").Where(s => s.Length > 0).ToList();
        return [];
    }

    static JsonArray Arr(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

    static List<string> Distinct(IEnumerable<string> values) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    static bool Same(string a, string b) => a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
