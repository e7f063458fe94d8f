/*
 * Holds the shared string constants that name three diagnostic stages and two knowledge scopes, so
 * every caller uses one spelling.
 */
namespace WorkUserPartFitSimulation;

internal static class DiagnosticFlowTerms
{
    public const string StageSinglePartCheck = "single_part_check";
    public const string StageFunctionalGroupCheck = "functional_group_check";
    public const string StageGroupInternalPartCheck = "group_internal_part_check";

    public const string KnowledgeScopePart = "part_knowledge";
    public const string KnowledgeScopeAssembly = "assembly_knowledge";
}
