// Stand-in for the StructuralFaultProbe tool. The real tool drives a CAD system to collect the
// cylindrical faces of every component and how bearings and sleeves are held axially, which cannot
// run here. This stand-in reads the same JSON model description the SectionBrepExtractor stand-in
// reads (in place of the CAD file) and writes
// runtime/structural_fault_probe/structural_fault_evidence.json under the working directory,
// overwriting it on every run.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class Program
{
    private static readonly string[] FixedCategories = ["bearing", "sleeve", "bushing", "spacer", "spacer_or_ring"];

    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: StructuralFaultProbe <modelPath>");
            return 2;
        }

        var modelPath = Path.GetFullPath(args[0]);
        var outputPath = Path.GetFullPath(Path.Combine("runtime", "structural_fault_probe", "structural_fault_evidence.json"));
        JsonObject report;
        try
        {
            report = BuildReport(modelPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or InvalidOperationException or FormatException)
        {
            report = new JsonObject
            {
                ["Ok"] = false,
                ["AssemblyName"] = Path.GetFileNameWithoutExtension(modelPath),
                ["AssemblyPath"] = modelPath,
                ["Message"] = exception.Message,
                ["ComponentCount"] = 0,
                ["BearingCount"] = 0,
                ["Components"] = new JsonArray(),
                ["Bearings"] = new JsonArray(),
                ["ComponentFixations"] = new JsonArray()
            };
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        File.WriteAllText(outputPath, new JsonArray(report).ToJsonString(options), new UTF8Encoding(false));
        Console.WriteLine($"Evidence written to {outputPath}");
        Console.WriteLine((string?)report["Message"]);
        return report["Ok"]!.GetValue<bool>() ? 0 : 1;
    }

    private static JsonObject BuildReport(string modelPath)
    {
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"Model description not found: {modelPath}");
        }
        var root = JsonNode.Parse(File.ReadAllText(modelPath)) as JsonObject
                   ?? throw new InvalidDataException($"Model description is not a JSON object: {modelPath}");
        var components = (root["Components"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (components.Count == 0)
        {
            throw new InvalidDataException($"Model description has no Components: {modelPath}");
        }
        var contacts = (root["Contacts"] as JsonArray ?? []).OfType<JsonObject>().ToList();

        var componentFacts = new JsonArray();
        var bearings = new JsonArray();
        var fixations = new JsonArray();
        foreach (var component in components)
        {
            var name = (string?)component["InstanceName"] ?? "";
            var category = (string?)component["Category"] ?? "";
            var box = (component["BBoxMm"] as JsonArray ?? []).Select(x => (double)x!).ToArray();
            double[] center = box.Length == 6 ? [(box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2] : [0, 0, 0];
            var faces = (component["Faces"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            var cylinders = faces.Where(f => (string?)f["FaceKind"] == "cylindrical").ToList();
            componentFacts.Add(new JsonObject
            {
                ["ComponentName"] = name,
                ["PartName"] = Path.GetFileNameWithoutExtension((string?)component["FileName"] ?? name),
                ["Category"] = category,
                ["FaceCount"] = faces.Count,
                ["CylinderFaces"] = new JsonArray(cylinders.Select(f => (JsonNode?)new JsonObject
                {
                    ["FaceIndex"] = (int?)f["FaceIndex"] ?? 0,
                    ["RadiusMm"] = (double?)f["RadiusMm"],
                    ["AxialMinMm"] = (double?)f["AxialMinMm"],
                    ["AxialMaxMm"] = (double?)f["AxialMaxMm"],
                    ["Axis"] = f["Axis"]?.DeepClone() ?? new JsonArray(0, 1, 0),
                    ["AxisPointMm"] = f["AxisPointMm"]?.DeepClone() ?? new JsonArray(center.Select(x => (JsonNode?)x).ToArray())
                }).ToArray())
            });

            if (!FixedCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var radii = cylinders.Select(f => (double?)f["RadiusMm"]).OfType<double>().ToList();
            var axialMin = cylinders.Select(f => (double?)f["AxialMinMm"]).OfType<double>().DefaultIfEmpty(double.NaN).Min();
            var axialMax = cylinders.Select(f => (double?)f["AxialMaxMm"]).OfType<double>().DefaultIfEmpty(double.NaN).Max();
            double? inner = radii.Count > 0 ? radii.Min() : null;
            double? outer = radii.Count > 0 ? radii.Max() : null;
            if (category.Equals("bearing", StringComparison.OrdinalIgnoreCase))
            {
                var complete = radii.Count >= 2 && !double.IsNaN(axialMin) && !double.IsNaN(axialMax);
                bearings.Add(new JsonObject
                {
                    ["ComponentName"] = name,
                    ["Status"] = complete ? "ok" : "incomplete",
                    ["Message"] = complete
                        ? $"Bore radius {inner} mm, outer radius {outer} mm, axial span {axialMin}..{axialMax} mm."
                        : "Fewer than two cylindrical faces with radius and axial span.",
                    ["InnerRadiusMm"] = inner,
                    ["OuterRadiusMm"] = outer,
                    ["AxialMinMm"] = double.IsNaN(axialMin) ? null : axialMin,
                    ["AxialMaxMm"] = double.IsNaN(axialMax) ? null : axialMax
                });
            }

            // A side counts as fixed when one of the component's planar faces on that side of its
            // axial middle touches another component (gap at most 0.05 mm).
            var middle = double.IsNaN(axialMin) || double.IsNaN(axialMax) ? 0 : (axialMin + axialMax) / 2;
            var touchingPositions = contacts
                .SelectMany(c => new[] { ("A", "FaceA"), ("B", "FaceB") }
                    .Where(side => (string?)c[side.Item1] == name && ((double?)c["GapMm"] ?? 0) <= 0.05)
                    .Select(side => faces.FirstOrDefault(f => (int?)f["FaceIndex"] == (int?)c[side.Item2])))
                .Where(f => f != null && (string?)f["FaceKind"] == "planar")
                .Select(f => (double?)f!["AxialPositionMm"])
                .OfType<double>()
                .ToList();
            var left = touchingPositions.Any(p => p <= middle);
            var right = touchingPositions.Any(p => p > middle);
            fixations.Add(new JsonObject
            {
                ["ComponentName"] = name,
                ["Category"] = category,
                ["Status"] = left && right ? "fixed_both_sides" : left || right ? "fixed_one_side" : "not_axially_fixed",
                ["LeftFixed"] = left,
                ["RightFixed"] = right,
                ["FixedBothSides"] = left && right,
                ["InnerRadiusMm"] = inner,
                ["OuterRadiusMm"] = outer
            });
        }

        return new JsonObject
        {
            ["Ok"] = true,
            ["AssemblyName"] = Path.GetFileNameWithoutExtension(modelPath),
            ["AssemblyPath"] = modelPath,
            ["Message"] = $"Probed {components.Count} component(s), {bearings.Count} bearing(s).",
            ["ComponentCount"] = components.Count,
            ["BearingCount"] = bearings.Count,
            ["Components"] = componentFacts,
            ["Bearings"] = bearings,
            ["ComponentFixations"] = fixations
        };
    }
}
