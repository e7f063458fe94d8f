/*
 * Defines data classes for section evidence: a report carries a section plane and a canonical 2D
 * sketch graph of vertices, edges, loops, paths, regions, relations and dimensions, whose members
 * point to one another through id strings. Bounds is the only class with logic. It builds an
 * axis-aligned box from edge endpoints or raw points, pads spans that have collapsed, maps points
 * into unit coordinates inside the box, and exports a rounded anonymous object.
 */
namespace WorkUserPartFitSimulation;

internal sealed class ComponentRadiusFact
{
    public int FaceIndex { get; set; }
    public string ComponentName { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>
    /// Nullable, so a fact can be recorded for a face even when no radius is known.
    /// </summary>
    public double? RadiusMm { get; set; }
}

internal sealed class PatchNode
{
    public string Id { get; set; } = "";
    public int Row { get; set; }
    public int Column { get; set; }
    /// <summary>
    /// Typed as object, so any shape can be stored, such as an anonymous object from Bounds.ToDto.
    /// System.Text.Json then writes it by its runtime type.
    /// </summary>
    public object Bounds { get; set; } = new object();
    public object NormalizedBounds { get; set; } = new object();
    public List<string> EdgeIds { get; set; } = new();
    public List<string> Owners { get; set; } = new();
    public List<string> Roles { get; set; } = new();
}

internal sealed class Bounds
{
    /// <summary>
    /// The infinite start values let the first point set both min and max. Valid stays false until
    /// at least one point has been added.
    /// </summary>
    public double MinX { get; set; } = double.PositiveInfinity;
    public double MaxX { get; set; } = double.NegativeInfinity;
    public double MinY { get; set; } = double.PositiveInfinity;
    public double MaxY { get; set; } = double.NegativeInfinity;

    public bool Valid => !double.IsInfinity(MinX) && !double.IsInfinity(MaxX) && !double.IsInfinity(MinY) && !double.IsInfinity(MaxY);
    /// <summary>
    /// Width and Height never drop below 0.001, which keeps the division in Normalize finite.
    /// </summary>
    public double Width => Math.Max(MaxX - MinX, 0.001);
    public double Height => Math.Max(MaxY - MinY, 0.001);

    public static Bounds FromEdges(IEnumerable<SketchDrawableEdge> edges)
    {
        // Each edge adds its start and end points. Point2 turns an endpoint with fewer than two
        // coordinates into (0,0), which pulls the origin into the box.
        return FromPoints(edges.SelectMany(e => new[] { Point2(e.Start), Point2(e.End) }));
    }

    public static Bounds FromPoints(IEnumerable<double[]> points)
    {
        var bounds = new Bounds();
        // Points with fewer than two coordinates are skipped, so an input made only of such points
        // leaves the box invalid.
        foreach (var point in points.Where(p => p.Length >= 2))
        {
            bounds.MinX = Math.Min(bounds.MinX, point[0]);
            bounds.MaxX = Math.Max(bounds.MaxX, point[0]);
            bounds.MinY = Math.Min(bounds.MinY, point[1]);
            bounds.MaxY = Math.Max(bounds.MaxY, point[1]);
        }
        // A flat span is widened to one unit around its value. For example, if every X is 5, MinX
        // becomes 4.5 and MaxX becomes 5.5.
        if (bounds.Valid && bounds.MaxX - bounds.MinX < 0.001)
        {
            bounds.MinX -= 0.5;
            bounds.MaxX += 0.5;
        }
        if (bounds.Valid && bounds.MaxY - bounds.MinY < 0.001)
        {
            bounds.MinY -= 0.5;
            bounds.MaxY += 0.5;
        }
        return bounds;
    }

    public double[] Normalize(double[] point)
    {
        // An invalid box, meaning no points were added, maps every point to the origin.
        if (!Valid) return new[] { 0.0, 0.0 };
        // For X from 0 to 10, x = 2.5 gives 0.25. Points outside the box fall outside 0 to 1, and
        // results are rounded to six decimals.
        return new[] { Math.Round((point[0] - MinX) / Width, 6), Math.Round((point[1] - MinY) / Height, 6) };
    }

    /// <summary>
    /// On an invalid box, min and max hold infinities and width and height fall back to 0.001.
    /// Writing those values needs named floating-point literals, such as JsonOptions.Default
    /// allows.
    /// </summary>
    public object ToDto() => new
    {
        min = new[] { Math.Round(MinX, 4), Math.Round(MinY, 4) },
        max = new[] { Math.Round(MaxX, 4), Math.Round(MaxY, 4) },
        width = Math.Round(Width, 4),
        height = Math.Round(Height, 4)
    };

    private static double[] Point2(double[] point) => point.Length >= 2 ? new[] { point[0], point[1] } : new[] { 0.0, 0.0 };
}

internal sealed class SectionBrepReport
{
    public string Path { get; set; } = "";
    public string AxisGroupId { get; set; } = "";
    /// <summary>
    /// A report starts out successful until something sets Ok to false.
    /// </summary>
    public bool Ok { get; set; } = true;
    public string Message { get; set; } = "";
    public SectionPlaneEvidence SectionPlane { get; set; } = new();
    public Canonical2DSketchGraph SketchGraph { get; set; } = new();
}

internal sealed class SectionPlaneEvidence
{
    public double[] OriginMm { get; set; } = Array.Empty<double>();
    public double[] AxisMm { get; set; } = Array.Empty<double>();
    public double[] PlaneNormalMm { get; set; } = Array.Empty<double>();
    public double[] UAxisMm { get; set; } = Array.Empty<double>();
    public double[] VAxisMm { get; set; } = Array.Empty<double>();
}

internal sealed class Canonical2DSketchGraph
{
    /// <summary>
    /// The default schema tag is written out with every graph unless it is replaced.
    /// </summary>
    public string Schema { get; set; } = "canonical_2d_sketch_graph_v1";
    public Canonical2DSketchSource Source { get; set; } = new();
    public List<SketchVertex> Vertices { get; set; } = new();
    public List<SketchDrawableEdge> Edges { get; set; } = new();
    public List<SketchLoop> Loops { get; set; } = new();
    public List<SketchPath> Paths { get; set; } = new();
    public List<SketchRegion> Regions { get; set; } = new();
    public List<SketchRelation> Relations { get; set; } = new();
    public List<SketchDimension> Dimensions { get; set; } = new();
}

internal sealed class Canonical2DSketchSource
{
    public string Kind { get; set; } = "";
    public string Units { get; set; } = "";
}

internal sealed class SketchVertex
{
    public string Id { get; set; } = "";
}

internal sealed class SketchDrawableEdge
{
    public string Id { get; set; } = "";
    public List<string> SourceEdgeIds { get; set; } = new();
    public string StartVertex { get; set; } = "";
    public string EndVertex { get; set; } = "";
    /// <summary>
    /// Coordinate arrays default to empty, and Bounds.FromEdges reads an empty array as (0,0).
    /// </summary>
    public double[] Start { get; set; } = Array.Empty<double>();
    public double[] End { get; set; } = Array.Empty<double>();
    public string Owner { get; set; } = "";
    public string Role { get; set; } = "";
    public Dictionary<string, object> Attributes { get; set; } = new();
}

internal sealed class SketchLoop
{
    public string Id { get; set; } = "";
}

internal sealed class SketchPath
{
    public string Id { get; set; } = "";
    public List<string> EdgeRefs { get; set; } = new();
}

internal sealed class SketchRegion
{
    public string Id { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string> LoopRefs { get; set; } = new();
}

internal sealed class SketchRelation
{
    public string Type { get; set; } = "";
    public string A { get; set; } = "";
    public string B { get; set; } = "";
}

internal sealed class SketchDimension
{
    public double Value { get; set; }
    public string Kind { get; set; } = "";
}
