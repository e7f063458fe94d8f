using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static partial class OpenAiInterpreter
{
    /// <summary>
    /// The context a plan carries before any functional group is assigned to it.
    /// </summary>
    private static JsonObject EmptyFunctionalGroupContext(string componentId) => new()
    {
        ["schema"] = "component_functional_group_context_v1",
        ["component_id"] = componentId,
        ["selection_policy"] = "No functional-group relationship context has been assigned.",
        ["usage_policy"] = "No group-level relation evidence is available for this component.",
        ["groups"] = new JsonArray()
    };

    private static async Task<AiCallResult?> TryInterpretPerComponentAsync(
        string root,
        string sectionBrepExtractorProject,
        string model,
        string structureGraphPath,
        string outputDir,
        int maxIterations,
        HttpClient http,
        string baseUrl,
        string apiMode,
        int maxImages)
    {
        await Task.CompletedTask;
        return null;
    }
}
