/*
 * Command-line host that maps a mode word either to a child .NET project started with `dotnet run`
 * or to in-process bridge and aggregation work. The bridge mode runs a section B-rep extractor and
 * a structural probe as child processes, then checks that the extractor's JSON report exists,
 * succeeded and describes the requested model. It splits per-component part-check evidence out of
 * that same report, then passes the section and probe evidence to SemanticBridgeBuilder and,
 * unless disabled, to OpenAiInterpreter. Outputs land under one output directory, and a manifest
 * of steps, paths and AI status is saved there and echoed to stdout.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

internal sealed class Program
{
    private static int Main(string[] args)
    {
        // The root is resolved before arguments are checked because every child project path and
        // the default bridge output directory are built from it.
        var root = FindHostRoot();
        // No arguments or a help word prints usage and still exits with 1, the same code as a
        // failure.
        if (args.Length == 0 || IsHelpArgument(args[0]))
        {
            WriteHelp();
            return 1;
        }

        Console.OutputEncoding = Encoding.UTF8;
        // Trimmed and lower-cased, so " Bridge" selects the bridge mode.
        var mode = args[0].Trim().ToLowerInvariant();
        var forwardedArgs = args.Skip(1).ToArray();

        try
        {
            // WriteError returns an int, which lets error arms sit in the switch expression;
            // "interpret" is handled exactly like "bridge", and "diagnose-ch18" always refuses
            // with exit code 1.
            return mode switch
            {
                "model" => RunForward(root, "tools\\model-diagnostics\\SectionBrepExtractor\\SectionBrepExtractor.csproj", forwardedArgs),
                "bridge" => RunBridge(root, forwardedArgs),
                "interpret" => RunBridge(root, forwardedArgs),
                "aggregate-existing" => RunAggregateExisting(root, forwardedArgs),
                "diagnose-ch18" => WriteError("diagnose-ch18 is a legacy trial path and is disabled. Use the Agent4 backend /api/mechanical-diagnostics/diagnose flow."),
                _ => WriteError($"Unknown mode: {mode}")
            };
        }
        catch (Exception exception)
        {
            // Only the message is printed, with no stack trace; this catches, for example, a
            // FormatException from a non-numeric --max-iterations, a FileNotFoundException for a
            // missing child project, or an unparsable JSON report.
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Bridge flow: parse options, run both child tools, validate the primary report, write
    /// part-check evidence, build artifacts, optionally call the AI step, then write and print the
    /// manifest. Returns 0 only when every child step exited 0 and the AI status is not "error".
    /// </summary>
    private static int RunBridge(string root, string[] args)
    {
        if (args.Length < 1)
        {
            return WriteError("bridge requires an assembly path.");
        }

        var assemblyPath = Path.GetFullPath(args[0]);
        // Default output is runtime/brep_semantic_bridge/<model file name> under the root, with
        // file-name-invalid characters replaced by SafeName.
        var outputDir = Path.Combine(root, "runtime", "brep_semantic_bridge", SafeName(Path.GetFileNameWithoutExtension(assemblyPath)));
        var useAi = true;
        var isDeepMode = false;
        var maxIterations = 1;
        // The OPENAI_MODEL environment variable supplies the default, and --model overrides it.
        var model = Environment.GetEnvironmentVariable("OPENAI_MODEL") ?? "qwen-vl-max";
        var productDescription = "";
        var partFunctionProfile = "";
        var purchasedComponentHints = new List<string>();

        // Flags match case-insensitively and accept both "--flag value" and "--flag=value". The
        // spaced form only matches when a value follows, so a flag left last with no value falls
        // through to the default arm and is reported as an unknown option.
        for (var index = 1; index < args.Length; index++)
        {
            switch (args[index])
            {
                case var value when value.Equals("--no-ai", StringComparison.OrdinalIgnoreCase):
                    useAi = false;
                    break;
                case var value when value.Equals("--deep", StringComparison.OrdinalIgnoreCase):
                    isDeepMode = true;
                    break;
                case var value when value.Equals("--max-iterations", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length:
                    // Clamped to at least 1, so "--max-iterations 0" or "-3" both give 1.
                    maxIterations = Math.Max(1, int.Parse(args[++index], CultureInfo.InvariantCulture));
                    break;
                case var value when value.StartsWith("--max-iterations=", StringComparison.OrdinalIgnoreCase):
                    maxIterations = Math.Max(1, int.Parse(value["--max-iterations=".Length..], CultureInfo.InvariantCulture));
                    break;
                case var value when value.Equals("--model", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length:
                    model = args[++index];
                    break;
                case var value when value.StartsWith("--model=", StringComparison.OrdinalIgnoreCase):
                    model = value["--model=".Length..];
                    break;
                case var value when value.Equals("--product-description", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length:
                    productDescription = args[++index];
                    break;
                case var value when value.StartsWith("--product-description=", StringComparison.OrdinalIgnoreCase):
                    productDescription = value["--product-description=".Length..];
                    break;
                case var value when value.Equals("--part-function-profile", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length:
                    partFunctionProfile = args[++index];
                    break;
                case var value when value.StartsWith("--part-function-profile=", StringComparison.OrdinalIgnoreCase):
                    partFunctionProfile = value["--part-function-profile=".Length..];
                    break;
                case var value when value.Equals("--purchased-component-hint", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length:
                    purchasedComponentHints.Add(args[++index]);
                    break;
                case var value when value.StartsWith("--purchased-component-hint=", StringComparison.OrdinalIgnoreCase):
                    purchasedComponentHints.Add(value["--purchased-component-hint=".Length..]);
                    break;
                case var value when value.Equals("--purchased-component-hints", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length:
                    purchasedComponentHints.AddRange(SplitListArgument(args[++index]));
                    break;
                case var value when value.StartsWith("--purchased-component-hints=", StringComparison.OrdinalIgnoreCase):
                    purchasedComponentHints.AddRange(SplitListArgument(value["--purchased-component-hints=".Length..]));
                    break;
                // Any argument not starting with "--" is taken as the output directory, resolved
                // against the current directory; if several are given, the last one wins.
                case var value when !value.StartsWith("--", StringComparison.OrdinalIgnoreCase):
                    outputDir = Path.GetFullPath(value);
                    break;
                default:
                    return WriteError($"Unknown bridge option: {args[index]}");
            }
        }

        Directory.CreateDirectory(outputDir);

        var extractionDir = Path.Combine(outputDir, "extractions");
        var primaryDir = Path.Combine(extractionDir, "primary_y");
        Directory.CreateDirectory(primaryDir);
        // Hints from all hint flags are trimmed, blanks dropped and duplicates removed ignoring
        // case, keeping the first spelling: "--purchased-component-hint Bearing
        // --purchased-component-hints bearing;Motor" yields Bearing and Motor.
        var userPurchasedComponentHints = purchasedComponentHints
            .Select(hint => hint.Trim())
            .Where(hint => !string.IsNullOrWhiteSpace(hint))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Each hint is forwarded as its own repeated --purchased-component-hint pair rather than
        // as one joined list.
        var primaryArgs = new List<string>
        {
            assemblyPath,
            "0",
            "1",
            "0",
            "--output-dir",
            primaryDir,
            "--export-images"
        };
        foreach (var hint in userPurchasedComponentHints)
        {
            primaryArgs.Add("--purchased-component-hint");
            primaryArgs.Add(hint);
        }

        // Child exit codes are recorded but not checked here; whether to continue is decided by
        // the report checks below, and a nonzero code still makes the final exit 1.
        var steps = new List<StepResult>
        {
            RunForwardResult(root, "tools\\model-diagnostics\\SectionBrepExtractor\\SectionBrepExtractor.csproj", primaryArgs)
        };
        // The structural probe is given no output directory. Its evidence is read from a fixed
        // path under runtime, so a file left there by an earlier run is deleted first, and a
        // probe that writes nothing leaves no evidence of another model to read.
        var structuralEvidencePath = Path.Combine(root, "runtime", "structural_fault_probe", "structural_fault_evidence.json");
        if (File.Exists(structuralEvidencePath)) File.Delete(structuralEvidencePath);
        steps.Add(RunForwardResult(root, "tools\\model-diagnostics\\StructuralFaultProbe\\StructuralFaultProbe.csproj", new[] { assemblyPath }));

        var primaryReportPath = Path.Combine(primaryDir, "section_brep_report.json");

        // Validation order matters: the report must exist, parse, report Ok, and name the same
        // model path before any of it is trusted.
        if (!File.Exists(primaryReportPath))
        {
            return WriteError($"Section B-rep report not found after extraction: {primaryReportPath}");
        }

        // A JSON literal null deserializes to null and is turned into an exception, which Main
        // reports.
        var primaryReport = JsonSerializer.Deserialize<SectionBrepReport>(File.ReadAllText(primaryReportPath), JsonOptions.Default)
                            ?? throw new InvalidOperationException("Cannot parse section B-rep report.");

        if (!primaryReport.Ok)
        {
            return WriteError($"Section B-rep extraction failed for this model. " +
                              $"report={primaryReportPath}; message={primaryReport.Message}");
        }

        // Guards against a stale report from a different model left in the same output directory.
        if (!SamePath(primaryReport.Path, assemblyPath))
        {
            return WriteError($"Section B-rep report path does not match current model. expected={assemblyPath}; actual={primaryReport.Path}; report={primaryReportPath}");
        }

        // Reads the primary report a second time as raw JSON, so fields absent from
        // SectionBrepReport are still available to the part-check split.
        var partCheckManifestPath = WritePartCheckExtractions(primaryReportPath, outputDir);

        // Only the single primary section is passed on.
        var sections = new List<SectionViewReport>
        {
            new()
            {
                Id = "primary_y",
                GuideAxis = new[] { 0.0, 1.0, 0.0 },
                ReportPath = primaryReportPath,
                Report = primaryReport
            }
        };

        // A missing evidence file becomes an empty JSON array, so the builder always receives an
        // element.
        JsonDocument structuralEvidence = File.Exists(structuralEvidencePath)
            ? JsonDocument.Parse(File.ReadAllText(structuralEvidencePath))
            : JsonDocument.Parse("[]");

        // The document stays alive until the manifest is written, because its RootElement is only
        // valid while the JsonDocument is not disposed.
        try
        {
            var artifact = SemanticBridgeBuilder.WriteArtifacts(
                assemblyPath,
                outputDir,
                sections,
                structuralEvidence.RootElement,
                structuralEvidencePath,
                new UserDiagnosticContext(productDescription.Trim(), userPurchasedComponentHints, partFunctionProfile.Trim()));

            // The asynchronous AI call is waited on synchronously; with --no-ai a "skipped" result
            // is built instead and its output paths stay empty.
            var ai = useAi
                ? OpenAiInterpreter.TryInterpret(root, "tools\\model-diagnostics\\SectionBrepExtractor\\SectionBrepExtractor.csproj", model, artifact.PromptText, outputDir, maxIterations, artifact.StructureGraphPath).GetAwaiter().GetResult()
                : new AiCallResult
                {
                    Status = "skipped",
                    Model = model,
                    Message = "AI call disabled by --no-ai. Generated prompt.md, semantic_bridge_package.json, and mechanical_semantic_graph_contract.json instead.",
                    MechanicalSemanticGraphStatus = "not_generated_no_ai"
                };

            // Child output is cut to its first 20 non-empty lines per stream so the manifest stays
            // small.
            var manifest = new
            {
                Mode = "bridge",
                InputAssemblyPath = assemblyPath,
                OutputDir = outputDir,
                IsDeepMode = isDeepMode,
                Architecture = "section workflow disabled; use assembly/component B-rep, standard images, component highlight images, and internal component group context images",
                CreatedAt = DateTimeOffset.Now,
                Steps = steps.Select(s => new
                {
                    Project = s.Project,
                    s.ExitCode,
                    StdOut = FirstLines(s.StandardOutput),
                    StdErr = FirstLines(s.StandardError)
                }),
                Outputs = new
                {
                    artifact.StructureGraphPath,
                    artifact.PatchMapPath,
                    artifact.RenderSvgPath,
                    artifact.LlmInputPath,
                    artifact.PromptPath,
                    artifact.MechanicalSemanticGraphContractPath,
                    SelfEvolutionAuditPath = artifact.SelfEvolutionAuditPath,
                    AssemblyFeatureReportPath = partCheckManifestPath,
                    ai.ResultPath,
                    ai.RawResponsePath,
                    ai.SelfEvolutionPath,
                    MechanicalSemanticGraphPath = ai.MechanicalSemanticGraphPath
                },
                artifact.Audit,
                Ai = new
                {
                    ai.Status,
                    ai.Model,
                    ai.Message,
                    mechanicalSemanticGraphStatus = ai.MechanicalSemanticGraphStatus
                }
            };

            var manifestPath = Path.Combine(outputDir, "semantic_bridge_manifest.json");
            Directory.CreateDirectory(outputDir);
            // Written as UTF-8 without a byte-order mark, then the same serialization is printed
            // to stdout.
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, JsonOptions.Default), new UTF8Encoding(false));
            Console.WriteLine(JsonSerializer.Serialize(manifest, JsonOptions.Default));

            // A skipped AI call counts as success; only the status "error" fails the run.
            return steps.All(s => s.ExitCode == 0) && ai.Status != "error" ? 0 : 1;
        }
        finally
        {
            structuralEvidence.Dispose();
        }
    }

    private static int RunAggregateExisting(string root, string[] args)
    {
        // Pure delegation; argument handling and the exit code come from
        // OpenAiInterpreter.AggregateExisting.
        return OpenAiInterpreter.AggregateExisting(root, args);
    }

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims entries and drops empty ones: "a, b;;c"
    /// gives a, b and c.
    /// </summary>
    private static IEnumerable<string> SplitListArgument(string value) =>
        value.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Builds part_check_extractions under the output directory from the already-extracted assembly
    /// report, with one folder per component package whose ReviewScope is part_design_required.
    /// Returns the path of the manifest, which is written even when no package qualifies.
    /// </summary>
    private static string WritePartCheckExtractions(string primaryReportPath, string outputDir)
    {
        var partCheckRoot = Path.Combine(outputDir, "part_check_extractions");
        Directory.CreateDirectory(partCheckRoot);

        // Elements kept in the lists below are cloned because the document is disposed when this
        // method returns, and uncloned elements would become invalid.
        using var initialReport = JsonDocument.Parse(File.ReadAllText(primaryReportPath));
        var entries = new List<object>();
        // A report without a ComponentEvidencePackages array still gets a manifest, with zero
        // entries.
        if (!initialReport.RootElement.TryGetProperty("ComponentEvidencePackages", out var componentPackages) ||
            componentPackages.ValueKind != JsonValueKind.Array)
        {
            return WriteAssemblyPartCheckManifest(partCheckRoot, primaryReportPath, entries);
        }

        // Each pool falls back to an empty list when its path in the report is missing or has the
        // wrong JSON kind.
        var allFeatures = initialReport.RootElement.TryGetProperty("FeatureGraph", out var featureGraph) &&
                          featureGraph.ValueKind == JsonValueKind.Object &&
                          featureGraph.TryGetProperty("Features", out var features) &&
                          features.ValueKind == JsonValueKind.Array
            ? features.EnumerateArray().Select(item => item.Clone()).ToList()
            : new List<JsonElement>();
        // Reuses the featureGraph variable from the previous lookup by looking up FeatureGraph
        // again.
        var allFeatureRelations = initialReport.RootElement.TryGetProperty("FeatureGraph", out featureGraph) &&
                                  featureGraph.ValueKind == JsonValueKind.Object &&
                                  featureGraph.TryGetProperty("Relations", out var relations) &&
                                  relations.ValueKind == JsonValueKind.Array
            ? relations.EnumerateArray().Select(item => item.Clone()).ToList()
            : new List<JsonElement>();
        var allFaces = initialReport.RootElement.TryGetProperty("AssemblyFaces", out var faces) &&
                       faces.ValueKind == JsonValueKind.Array
            ? faces.EnumerateArray().Select(item => item.Clone()).ToList()
            : new List<JsonElement>();
        var allImageViews = initialReport.RootElement.TryGetProperty("ImageExport", out var imageExport) &&
                            imageExport.ValueKind == JsonValueKind.Object &&
                            imageExport.TryGetProperty("Views", out var imageViews) &&
                            imageViews.ValueKind == JsonValueKind.Array
            ? imageViews.EnumerateArray().Select(item => item.Clone()).ToList()
            : new List<JsonElement>();

        foreach (var package in componentPackages.EnumerateArray())
        {
            var reviewScope = ReadString(package, "ReviewScope");
            // The scope comparison ignores case; packages with any other or missing scope are
            // skipped.
            if (!reviewScope.Equals("part_design_required", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var componentId = ReadString(package, "ComponentId");
            // A package without ComponentId shares the "component" folder; packages with equal IDs
            // write to the same evidence file, so the later one replaces the earlier file while
            // both entries stay in the manifest.
            var componentDir = Path.Combine(partCheckRoot, SafeName(FirstNonEmpty(componentId, "component")));
            Directory.CreateDirectory(componentDir);

            entries.Add(WriteComponentPartCheckEvidence(
                package,
                componentDir,
                primaryReportPath,
                allFeatures,
                allFeatureRelations,
                allFaces,
                allImageViews));
        }

        return WriteAssemblyPartCheckManifest(partCheckRoot, primaryReportPath, entries);
    }

    /// <summary>
    /// Writes the top-level manifest holding every component entry and the entry count, and returns
    /// its path.
    /// </summary>
    private static string WriteAssemblyPartCheckManifest(
        string partCheckRoot,
        string sourceAssemblyReportPath,
        IReadOnlyList<object> entries)
    {
        var manifestPath = Path.Combine(partCheckRoot, "manifest.json");
        var manifest = new
        {
            schemaVersion = "component_part_check_extractions_manifest_v1",
            sourceAssemblyReportPath,
            note = "No second B-rep extraction is performed here. Component part-check evidence is reused and filtered from the initial assembly SectionBrepExtractor report.",
            alignmentNote = "Part-check evidence keeps a separate logical manifest under part_check_extractions/<component_id>, but image files are reused from the initial extraction output instead of being regenerated.",
            sourceOfTruth = "Reuse assembly-derived component B-rep faces/features/images for part-level checks; do not rerun SectionBrepExtractor per component and do not replace transformed assembly contact/mate facts.",
            entryCount = entries.Count,
            entries
        };
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, JsonOptions.Default), new UTF8Encoding(false));
        return manifestPath;
    }

    /// <summary>
    /// Filters the assembly-wide pools down to one package, writes reused_part_check_evidence.json
    /// in the component folder and returns the same entry object for the top-level manifest.
    /// </summary>
    private static object WriteComponentPartCheckEvidence(
        JsonElement package,
        string componentDir,
        string sourceAssemblyReportPath,
        IReadOnlyList<JsonElement> allFeatures,
        IReadOnlyList<JsonElement> allFeatureRelations,
        IReadOnlyList<JsonElement> allFaces,
        IReadOnlyList<JsonElement> allImageViews)
    {
        var componentId = ReadString(package, "ComponentId");
        var featureIds = ReadStringArray(package, "FeatureIds").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var faceRefs = ReadStringArray(package, "FaceRefs").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var partImagePlanId = ReadString(package, "PartImagePlanId");
        var assemblyContextImagePlanId = ReadString(package, "AssemblyContextImagePlanId");

        // Features are picked by the package's FeatureIds; only when that list is empty does
        // selection fall back to matching the feature's component name or path.
        var features = allFeatures
            .Where(feature =>
                featureIds.Contains(ReadString(feature, "Id")) ||
                (featureIds.Count == 0 && ComponentMatchesPackage(package, ReadString(feature, "ComponentName"), ReadString(feature, "ComponentPath"))))
            .Select(feature => feature.Clone())
            .ToList();
        // IDs come from the selected features rather than the package list, so fallback-matched
        // features also drive the relation and image filters.
        var componentFeatureIds = features
            .Select(feature => ReadString(feature, "Id"))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Faces follow the same rule: package FaceRefs first, name or path matching only when
        // FaceRefs is empty.
        var brepFaces = allFaces
            .Where(face =>
                faceRefs.Contains(BuildComponentFaceRef(face)) ||
                (faceRefs.Count == 0 && ComponentMatchesPackage(package, ReadString(face, "ComponentName"), ReadString(face, "ComponentPath"))))
            .Select(face => face.Clone())
            .ToList();

        var imageViews = allImageViews
            .Where(image => MatchesComponentImage(image, componentId, partImagePlanId, assemblyContextImagePlanId, componentFeatureIds, faceRefs))
            .Select(image => image.Clone())
            .ToList();

        // Keeps a relation when its raw JSON mentions any selected feature ID.
        var featureRelations = allFeatureRelations
            .Where(relation => RelationReferencesAnyValue(relation, componentFeatureIds))
            .Select(relation => relation.Clone())
            .ToList();

        // Serialized to JsonElement so the nested subsets embed as JSON in the entry rather than
        // as CLR objects.
        var featureGraphSubset = JsonSerializer.SerializeToElement(new
        {
            schemaVersion = "reused_component_feature_graph_subset_v1",
            source = "initial_assembly_extraction.FeatureGraph",
            features,
            relations = featureRelations
        }, JsonOptions.Default);
        var facesElement = JsonSerializer.SerializeToElement(brepFaces, JsonOptions.Default);
        var imagesElement = JsonSerializer.SerializeToElement(imageViews, JsonOptions.Default);
        var manifestPath = Path.Combine(componentDir, "reused_part_check_evidence.json");
        // Counts are taken from the filtered lists, so zero counts show that a package matched
        // nothing.
        var entry = new
        {
            componentId,
            instanceName = ReadString(package, "InstanceName"),
            displayName = ReadString(package, "DisplayName"),
            sourcePath = ReadString(package, "Path"),
            extractionStatus = "ok",
            extractionMessage = "Part-check evidence was reused from the initial assembly extraction. No per-component B-rep extraction was executed.",
            outputDir = componentDir,
            sourceAssemblyReportPath,
            manifestPath,
            imageOutputDir = "part_check_extractions/" + SafeName(FirstNonEmpty(componentId, "component")) + "/reused_image_refs",
            sectionReportPath = "extractions/primary_y/model_images",
            sectionStatus = "reused_from_initial_assembly_extraction",
            routeNote = "Logical part-check evidence is separated in this manifest, but B-rep and images are filtered from the first extraction result.",
            featureGraph = featureGraphSubset,
            brepFaces = facesElement,
            images = imagesElement,
            counts = new
            {
                features = features.Count,
                brepFaces = brepFaces.Count,
                images = imageViews.Count
            }
        };
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(entry, JsonOptions.Default), new UTF8Encoding(false));
        return entry;
    }

    /// <summary>
    /// Yields nothing when the element is not an object, the property is missing, or it is not an
    /// array; non-string items are skipped.
    /// </summary>
    private static IEnumerable<string> ReadStringArray(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                yield return item.GetString() ?? "";
            }
        }
    }

    /// <summary>
    /// Matches when the component name equals the package's instance or display name ignoring case,
    /// or when both paths are present and resolve to the same full path ignoring case.
    /// </summary>
    private static bool ComponentMatchesPackage(JsonElement package, string componentName, string componentPath)
    {
        var instanceName = ReadString(package, "InstanceName");
        var displayName = ReadString(package, "DisplayName");
        var path = ReadString(package, "Path");
        return (!string.IsNullOrWhiteSpace(componentName) &&
                (componentName.Equals(instanceName, StringComparison.OrdinalIgnoreCase) ||
                 componentName.Equals(displayName, StringComparison.OrdinalIgnoreCase))) ||
               (!string.IsNullOrWhiteSpace(path) &&
                !string.IsNullOrWhiteSpace(componentPath) &&
                Path.GetFullPath(path).Equals(Path.GetFullPath(componentPath), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the key FaceRefs use: ComponentName "Shaft-1" with FaceIndex 3 gives
    /// "Shaft-1:face#3"; a missing index reads as 0, and a missing name gives an empty key.
    /// </summary>
    private static string BuildComponentFaceRef(JsonElement face)
    {
        var componentName = ReadString(face, "ComponentName");
        var faceIndex = ReadInt(face, "FaceIndex");
        return string.IsNullOrWhiteSpace(componentName) ? "" : $"{componentName}:face#{faceIndex}";
    }

    /// <summary>
    /// Returns 0 when the property is absent, not a number, fractional, or outside the Int32 range.
    /// </summary>
    private static int ReadInt(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(property, out var value) &&
               value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out var number)
            ? number
            : 0;
    }

    /// <summary>
    /// An image matches if any component or plan ID appears as a whole token anywhere in its
    /// joined text, including its output path, so the ID "P1" does not match text containing
    /// "P10".
    /// </summary>
    private static bool MatchesComponentImage(
        JsonElement image,
        string componentId,
        string partImagePlanId,
        string assemblyContextImagePlanId,
        IReadOnlySet<string> featureIds,
        IReadOnlySet<string> faceRefs)
    {
        // Empty fields still add separating spaces, which does not affect whole-token matching.
        var text = string.Join(" ",
            ReadString(image, "HighlightComponentId"),
            ReadString(image, "HighlightPlanId"),
            ReadString(image, "OutputPath"),
            ReadString(image, "ViewName"),
            ReadString(image, "HighlightFeatureId"));
        if (!string.IsNullOrWhiteSpace(componentId) && OpenAiInterpreter.ContainsId(text, componentId))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(partImagePlanId) && OpenAiInterpreter.ContainsId(text, partImagePlanId))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(assemblyContextImagePlanId) && OpenAiInterpreter.ContainsId(text, assemblyContextImagePlanId))
        {
            return true;
        }

        // An exact, case-insensitive set lookup, unlike the token search over the joined text
        // above.
        var featureId = ReadString(image, "HighlightFeatureId");
        if (!string.IsNullOrWhiteSpace(featureId) && featureIds.Contains(featureId))
        {
            return true;
        }

        // Both the highlighted and blocking face lists count; an image with neither never matches
        // through faces.
        var referencedFaces = ReadStringArray(image, "HighlightFaceRefs")
            .Concat(ReadStringArray(image, "HighlightBlockingFaceRefs"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return referencedFaces.Count > 0 && referencedFaces.Overlaps(faceRefs);
    }

    /// <summary>
    /// An empty set never matches. Otherwise this is a case-insensitive substring test over the
    /// relation's whole raw JSON, property names included, so it does not require whole tokens as
    /// image matching does.
    /// </summary>
    private static bool RelationReferencesAnyValue(JsonElement element, IReadOnlySet<string> values)
    {
        if (values.Count == 0)
        {
            return false;
        }

        var text = element.GetRawText();
        return values.Any(value => !string.IsNullOrWhiteSpace(value) && text.Contains(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns an empty string for a non-object element, a missing property or a non-string value,
    /// so callers can chain lookups without null checks.
    /// </summary>
    private static string ReadString(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(property, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Whitespace-only values are skipped; with no usable value the result is an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    private static bool SamePath(string? first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        return string.Equals(
            Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Passes the child's output through: stdout always, stderr only when it has content, and
    /// returns the child's exit code.
    /// </summary>
    private static int RunForward(string root, string projectRelativePath, string[] forwardedArgs)
    {
        var result = RunForwardResult(root, projectRelativePath, forwardedArgs);
        Console.WriteLine(result.StandardOutput);
        if (!string.IsNullOrWhiteSpace(result.StandardError))
        {
            Console.Error.WriteLine(result.StandardError);
        }

        return result.ExitCode;
    }

    /// <summary>
    /// Runs a project under the root with `dotnet run` in Release configuration, waits for it to
    /// exit and captures both streams whole. Throws when the project file is missing or the process
    /// cannot start.
    /// </summary>
    internal static StepResult RunForwardResult(string root, string projectRelativePath, IReadOnlyList<string> forwardedArgs)
    {
        // Relative paths are written with backslashes and converted here, so "tools\x\y.csproj"
        // becomes "tools/x/y.csproj" on systems using '/'.
        var projectPath = Path.Combine(root, projectRelativePath.Replace('\\', Path.DirectorySeparatorChar));
        if (!File.Exists(projectPath))
        {
            throw new FileNotFoundException($"Project not found: {projectPath}");
        }

        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Everything after "--" goes to the child program instead of to dotnet; ArgumentList
        // quotes each item, so paths with spaces stay one argument.
        psi.ArgumentList.Add("run");
        psi.ArgumentList.Add("--project");
        psi.ArgumentList.Add(projectPath);
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add("Release");
        psi.ArgumentList.Add("--");

        foreach (var arg in forwardedArgs)
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start project: {projectRelativePath}");
        // Stderr is drained in the background while stdout is read to the end, so a child that
        // fills the stderr pipe while stdout is still open cannot block either process.
        var stdErrTask = process.StandardError.ReadToEndAsync();
        var stdOut = process.StandardOutput.ReadToEnd();
        var stdErr = stdErrTask.GetAwaiter().GetResult();
        // Called after both streams are fully read so that ExitCode is available.
        process.WaitForExit();

        return new StepResult
        {
            Project = projectRelativePath,
            ExitCode = process.ExitCode,
            StandardOutput = stdOut,
            StandardError = stdErr
        };
    }

    /// <summary>
    /// Blank lines are dropped before taking at most 20, so the limit counts only lines with text.
    /// </summary>
    private static string FirstLines(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(Environment.NewLine, lines.Take(20));
    }

    /// <summary>
    /// Exact, case-sensitive comparison: "HELP" or "-H" is not treated as a help request.
    /// </summary>
    private static bool IsHelpArgument(string value)
    {
        return value is "-h" or "--help" or "/?" or "help";
    }

    private static void WriteHelp()
    {
        Console.WriteLine("""
BrepFaultProbe

Usage:
  BrepFaultProbe model <assemblyPath>
  BrepFaultProbe bridge <assemblyPath> [outputDir] [--model <model>] [--no-ai]
  BrepFaultProbe interpret <assemblyPath> [outputDir] [--model <model>] [--no-ai]
""");
    }

    /// <summary>
    /// Walks up from the executable's folder, then from the current directory, to the first folder
    /// holding a project_paths.json or solution marker file next to a tools folder. Falls back to
    /// the current directory when neither walk finds one.
    /// </summary>
    private static string FindHostRoot()
    {
        var starts = new[] { AppContext.BaseDirectory, Environment.CurrentDirectory };
        foreach (var start in starts)
        {
            var directory = new DirectoryInfo(Path.GetFullPath(start));
            while (directory is not null)
            {
                if ((File.Exists(Path.Combine(directory.FullName, "project_paths.json")) ||
                     File.Exists(Path.Combine(directory.FullName, "SWagent_interact.slnx"))) &&
                    Directory.Exists(Path.Combine(directory.FullName, "tools")))
                {
                    return directory.FullName;
                }

                directory = directory.Parent;
            }
        }

        return Path.GetFullPath(Environment.CurrentDirectory);
    }

    /// <summary>
    /// Prints the message and the usage text, then returns 1 so callers can return its result
    /// directly.
    /// </summary>
    private static int WriteError(string message)
    {
        Console.Error.WriteLine(message);
        WriteHelp();
        return 1;
    }

    /// <summary>
    /// Replaces each character invalid in file names on the current platform with '_': "a/b" gives
    /// "a_b". An empty or whitespace-only result becomes "model".
    /// </summary>
    private static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var chars = value.Select(c => invalid.Contains(c) ? '_' : c).ToArray();
        var text = new string(chars);
        return string.IsNullOrWhiteSpace(text) ? "model" : text;
    }

}
