using Rhino.DocObjects;
using Rhino.Geometry;

namespace CrowdControl.Arrangement;

/// <summary>
/// Resolves the curves behind edge selections — edges and trims on Breps, topology edges
/// on Meshes, wall edges on Extrusions and edges on SubDs.
/// </summary>
public static class EdgeCurves
{
    /// <summary>
    /// The edge curve an <see cref="ObjRef"/> points at. A bare curve object resolves to itself;
    /// geometry with a component index resolves the named edge. The returned curve is a copy,
    /// safe to keep after the reference is discarded.
    /// </summary>
    public static Curve For(ObjRef reference)
    {
        // A null reference resolves to no curve rather than throwing.
        if (reference is null)
            return null;

        // No component index means the whole object was picked, so it must itself be a curve; the
        // copy keeps it independent of the reference.
        if (reference.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.InvalidType)
            return reference.Curve()?.DuplicateCurve();

        // Trims are re-expressed as edges inside the geometry overload, so both kinds resolve
        // here.
        return For(reference.Object()?.Geometry, reference.GeometryComponentIndex);
    }

    /// <summary>
    /// Re-expresses a brep trim as the brep edge it runs along, so <see cref="For"/> resolves
    /// it too. Other components pass through untouched.
    /// </summary>
    public static ComponentIndex AsEdge(GeometryBase geometry, ComponentIndex component)
    {
        if (component.ComponentIndexType != ComponentIndexType.BrepTrim)
            return component;
        if (geometry is not Brep brep)
            return component;
        // An out-of-range trim index passes through unchanged and later fails the edge lookup,
        // yielding null.
        if (component.Index < 0 || component.Index >= brep.Trims.Count)
            return component;

        var edge = brep.Trims[component.Index].Edge;
        // A trim with no edge, such as a singular trim, keeps its trim index and so resolves to no
        // curve.
        return edge is null ? component : new ComponentIndex(ComponentIndexType.BrepEdge, edge.EdgeIndex);
    }

    /// <summary>The edge curve of a piece of geometry addressed by an edge component.</summary>
    public static Curve For(GeometryBase geometry, ComponentIndex component)
    {
        if (geometry is null)
            return null;

        // Runs before the switch so a BrepTrim never reaches the default branch.
        component = AsEdge(geometry, component);
        switch (component.ComponentIndexType)
        {
            case ComponentIndexType.BrepEdge:
                return geometry is Brep edgeBrep && component.Index >= 0 && component.Index < edgeBrep.Edges.Count
                    ? edgeBrep.Edges[component.Index].DuplicateCurve()
                    : null;

            // The wall-edge index is used directly as an edge index of the brep form, so it relies
            // on that conversion keeping edge order.
            case ComponentIndexType.ExtrusionWallEdge:
                // An extrusion's wall edge is resolved through the extrusion's brep form.
                return geometry is Extrusion extrusion
                    && extrusion.ToBrep() is Brep extrusionBrep
                    && component.Index >= 0 && component.Index < extrusionBrep.Edges.Count
                        ? extrusionBrep.Edges[component.Index].DuplicateCurve()
                        : null;

            case ComponentIndexType.MeshTopologyEdge:
                // A mesh topology edge is a straight segment, so a LineCurve is exact.
                return geometry is Mesh mesh && component.Index >= 0 && component.Index < mesh.TopologyEdges.Count
                    ? new LineCurve(mesh.TopologyEdges.EdgeLine(component.Index))
                    : null;

            case ComponentIndexType.SubdEdge:
                // SubD edges are looked up by id through Find, not by position in the edge list.
                return geometry is SubD subd && subd.Edges.Find(component.Index) is SubDEdge subDEdge
                    ? subDEdge.ToNurbsCurve(false)
                    : null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Whether a component names an edge — the thing the tool lays components along.
    /// A whole <c>BrepFace</c> is deliberately not an edge.
    /// </summary>
    public static bool IsEdge(ComponentIndex component) => component.ComponentIndexType is
        ComponentIndexType.BrepEdge or
        ComponentIndexType.BrepTrim or
        ComponentIndexType.MeshTopologyEdge or
        ComponentIndexType.ExtrusionWallEdge or
        ComponentIndexType.SubdEdge;
}
