using System.Collections.Generic;
using Rhino.Geometry;

namespace CrowdControl.Arrangement;

/// <summary>
/// Which selected source face each triangle of a display mesh came from — the link from a
/// placement's mesh face back to the component a face layout is laid on.
/// </summary>
public sealed class FaceMap
{
    private readonly int[] _source;
    private FaceMap(int[] source) { _source = source; }

    /// <summary>An empty array maps nothing, so it yields no map rather than a rejecting one.</summary>
    public static FaceMap From(int[] sourcePerMeshFace) =>
        sourcePerMeshFace is { Length: > 0 } ? new FaceMap(sourcePerMeshFace) : null;

    /// <summary>
    /// Maps mesh triangles onto the source faces that produced them when the mesh generator
    /// preserves order in equal blocks — one block per source face in selection order. The
    /// block size is derived, never hardcoded; <c>null</c> unless the division is exact.
    /// </summary>
    public static FaceMap InBlocks(int meshFaces, int sourceFaces)
    {
        // Uneven division means blocks cannot be assigned per source face, so no map is produced.
        // Example: 12 triangles over 3 faces gives blocks of 4; 10 over 3 gives null.
        if (meshFaces <= 0 || sourceFaces <= 0 || meshFaces % sourceFaces != 0)
            return null;

        var block = meshFaces / sourceFaces;
        var source = new int[meshFaces];
        for (var face = 0; face < meshFaces; face++)
            source[face] = face / block;
        return new FaceMap(source);
    }

    /// <summary>Each mesh face is its own source — the honest answer for a request meshed face by face.</summary>
    public static FaceMap Identity(int faces)
    {
        // Zero or negative counts yield no map, matching From on an empty array.
        if (faces <= 0)
            return null;

        var source = new int[faces];
        for (var face = 0; face < faces; face++)
            source[face] = face;
        return new FaceMap(source);
    }

    /// <summary>Mesh faces the map covers.</summary>
    public int Count => _source.Length;

    /// <summary>The source face a mesh triangle came from; -1 outside the map.</summary>
    public int SourceOf(int meshFace) =>
        meshFace < 0 || meshFace >= _source.Length ? -1 : _source[meshFace];

    /// <summary>Every mesh face drawn from any of these source faces, in face order.</summary>
    public List<int> MeshFacesOf(IReadOnlyCollection<int> sourceFaces)
    {
        var faces = new List<int>();
        if (sourceFaces is null or { Count: 0 })
            return faces;

        // A set keeps each lookup constant-time and ignores duplicate source ids.
        var wanted = new System.Collections.Generic.HashSet<int>(sourceFaces);
        for (var face = 0; face < _source.Length; face++)
        {
            if (wanted.Contains(_source[face]))
                faces.Add(face);
        }
        return faces;
    }

    /// <summary>
    /// Where a face component sits in the order a preview asked to mesh them — its own index
    /// for anything but a <c>SubDFace</c>, its position among the SubD's faces for one. -1
    /// when no face of the SubD carries that id.
    /// </summary>
    public static int PositionOf(GeometryBase geometry, ComponentIndex component)
    {
        // Only SubD faces need translating; every other component's index already is its position.
        if (component.ComponentIndexType != ComponentIndexType.SubdFace)
            return component.Index;
        if (geometry is not SubD subd)
            return component.Index;

        // The index carries a SubD face id, which is unsigned, so it is compared as uint.
        var id = (uint)component.Index;
        var index = 0;
        foreach (var candidate in subd.Faces)
        {
            // The position counts faces in enumeration order, which must match the order the
            // preview meshed them in.
            if (candidate.Id == id)
                return index;
            index++;
        }
        return -1;
    }
}
