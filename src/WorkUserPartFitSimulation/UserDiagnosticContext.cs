/*
 * Immutable records carrying user-supplied diagnostic context and a section request that pairs an
 * id with a guide-axis vector.
 */
namespace WorkUserPartFitSimulation;

internal sealed record UserDiagnosticContext(
    string ProductDescription,
    List<string> PurchasedComponentHints,
    string PartFunctionProfile
);

internal sealed record SectionAxisRequest(
    string Id,
    double[] GuideAxis
);
