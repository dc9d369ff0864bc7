using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;

namespace CrowdControl.Library;

/// <summary>
/// The built-in source models. These are a few solids (a cube, a pyramid, a wedge, a dome, a cupola and a
/// creased subdivision box) and a few curves. They are written as .3dm files, so they can be placed like any
/// other model. Files that already exist are left untouched. Each solid is scaled to a unit extent and
/// stood on the origin before it is written.
/// </summary>
internal static class DefaultLibrary
{
  public const string SolidsFolder = "Solids";
  public const string CurvesFolder = "Curves";

  private const double Tolerance = 0.001;

  private const double PoleTrim = 0.06;

  public static void Seed(string folder)
  {
    Directory.CreateDirectory(folder);

    var solids = Path.Combine(folder, SolidsFolder);
    Directory.CreateDirectory(solids);
    WriteBrep(solids, "Cube", Standing(Cube()));
    WriteBrep(solids, "Pyramid", Standing(Pyramid()));
    WriteBrep(solids, "Wedge", Standing(Wedge()));
    WriteBrep(solids, "Dome", Standing(Dome()));
    WriteBrep(solids, "Cupola", Standing(Cupola(6, 50)));
    WriteSubD(solids, "SubD box", Standing(CreasedBox()));

    var curves = Path.Combine(folder, CurvesFolder);
    Directory.CreateDirectory(curves);
    WriteCurve(curves, "Circle", new Circle(Plane.WorldXY, 0.5).ToNurbsCurve());
    WriteCurve(curves, "Square", Polygon(4, Math.PI / 4));
    WriteCurve(curves, "Triangle", Polygon(3, Math.PI / 2));
    WriteCurve(curves, "Hexagon", Polygon(6, 0));
  }

  /// <summary>A unit cube, centred in x and y and standing on z = 0.</summary>
  private static Brep Cube() =>
    new Box(
      Plane.WorldXY,
      new Interval(-0.5, 0.5), new Interval(-0.5, 0.5), new Interval(0, 1))
    .ToBrep();

  private static Brep Pyramid()
  {
    var a = new Point3d(-0.5, -0.5, 0);
    var b = new Point3d(0.5, -0.5, 0);
    var c = new Point3d(0.5, 0.5, 0);
    var d = new Point3d(-0.5, 0.5, 0);
    var t = new Point3d(0, 0, 1);

    return FromFaces(new List<List<Point3d>>
    {
      new() { a, b, c, d },
      new() { a, b, t },
      new() { b, c, t },
      new() { c, d, t },
      new() { d, a, t }
    });
  }

  private static Brep Wedge()
  {
    var a = new Point3d(-0.5, -0.5, 0);
    var b = new Point3d(0.5, -0.5, 0);
    var c = new Point3d(0.5, 0.5, 0);
    var d = new Point3d(-0.5, 0.5, 0);
    var e = new Point3d(-0.5, -0.5, 1);
    var f = new Point3d(-0.5, 0.5, 1);

    return FromFaces(new List<List<Point3d>>
    {
      new() { a, b, c, d },
      new() { a, d, f, e },
      new() { e, f, c, b },
      new() { a, b, e },
      new() { d, c, f }
    });
  }

  /// <summary>
  /// A hemisphere revolved from a half circle and trimmed at a plane just above its base. The largest
  /// trimmed piece is kept, and its planar holes are capped.
  /// </summary>
  private static Brep Dome()
  {
    // The trim plane sits this far above the base, so the pole region of the revolved surface
    // falls away before capping.
    const double z = 0.03;
    var arc = new Arc(new Point3d(-0.5, 0, 0), new Point3d(0, 0.5, 0), new Point3d(0.5, 0, 0)).ToNurbsCurve();
    var axis = new Line(new Point3d(-1, 0, 0), new Point3d(1, 0, 0));

    var surface = RevSurface.Create(arc, axis, 0, Math.PI);
    if (surface == null)
    {
      return null;
    }

    var full = Brep.CreateFromRevSurface(surface, false, false);
    if (full == null)
    {
      return null;
    }

    // The plane normal points down, so the trim keeps the part above z.
    var cut = new Plane(new Point3d(0, 0, z), -Vector3d.ZAxis);
    var trimmed = full.Trim(cut, Tolerance);
    // If the trim gives nothing, the whole revolved hemisphere is kept and then capped.
    var dome = trimmed is { Length: > 0 }
      ? trimmed.OrderByDescending(Volumeish).First()
      : full;

    dome.Faces.ShrinkFaces();
    return dome.CapPlanarHoles(Tolerance) ?? dome;
  }

  /// <summary>
  /// The bounding-box diagonal stands in for volume here and is only used to rank trimmed pieces.
  /// An invalid or null piece ranks 0.
  /// </summary>
  private static double Volumeish(Brep brep)
  {
    var bounds = brep?.GetBoundingBox(true) ?? BoundingBox.Unset;
    return bounds.IsValid ? bounds.Diagonal.Length : 0;
  }

  /// <summary>
  /// A polyhedral cupola. The base is a ring of twice <paramref name="sides"/> points. The top is an
  /// n-gon plate at the given latitude. Triangles and quads join the two. All faces are planar.
  /// </summary>
  private static Brep Cupola(int sides, double latitudeDegrees)
  {
    if (sides < 3)
    {
      return null;
    }

    var latitude = RhinoMath.ToRadians(latitudeDegrees);
    // The cap ring lies on a sphere of radius 0.5 at this latitude. At 50 degrees, r is about 0.32
    // and z about 0.38.
    var r = 0.5 * Math.Cos(latitude);
    var z = 0.5 * Math.Sin(latitude);
    var step = Math.PI / sides;
    var baseRing = new List<Point3d>();
    for (var i = 0; i < 2 * sides; i++)
    {
      baseRing.Add(new Point3d(0.5 * Math.Cos(i * step), 0.5 * Math.Sin(i * step), 0));
    }

    var cap = new List<Point3d>();
    for (var j = 0; j < sides; j++)
    {
      // Cap points sit half a step past every second base point, so each cap vertex lies between
      // two base corners.
      cap.Add(new Point3d(r * Math.Cos((2 * j + 0.5) * step), r * Math.Sin((2 * j + 0.5) * step), z));
    }

    var faces = new List<List<Point3d>> { baseRing, cap };
    for (var k = 0; k < sides; k++)
    {
      // The triangle joins two neighbouring base points to one cap point. The quad bridges the
      // next base gap to the next cap point. The modulo wraps the last quad back to index 0.
      faces.Add(new List<Point3d> { baseRing[2 * k], baseRing[2 * k + 1], cap[k] });
      faces.Add(new List<Point3d>
      {
        baseRing[(2 * k + 1) % baseRing.Count],
        baseRing[(2 * k + 2) % baseRing.Count],
        cap[(k + 1) % sides],
        cap[k]
      });
    }

    return FromFaces(faces);
  }

  private static SubD CreasedBox()
  {
    var mesh = Mesh.CreateFromBox(
      new Box(
        Plane.WorldXY,
        new Interval(-0.5, 0.5), new Interval(-0.5, 0.5), new Interval(0, 1)),
      2, 2, 2);
    if (mesh == null)
    {
      return null;
    }

    var subd = SubD.CreateFromMesh(mesh);
    if (subd == null)
    {
      return null;
    }

    var bounds = BoundingBox.Empty;
    foreach (var edge in subd.Edges)
    {
      if (edge == null)
      {
        continue;
      }

      var line = edge.ControlNetLine;
      bounds.Union(line.From);
      bounds.Union(line.To);
    }

    if (!bounds.IsValid)
    {
      return null;
    }

    // This is the tolerance for matching coordinates to the box bounds. It is relative to the size
    // of the control net, with the zero tolerance as a floor.
    var tolerance = Math.Max(bounds.Diagonal.Length * 1e-6, RhinoMath.ZeroTolerance);
    foreach (var edge in subd.Edges)
    {
      if (edge == null)
      {
        continue;
      }

      var line = edge.ControlNetLine;
      // Edges with either end above the lowest z are skipped.
      if (Math.Abs(line.From.Z - bounds.Min.Z) > tolerance ||
          Math.Abs(line.To.Z - bounds.Min.Z) > tolerance)
      {
        continue;
      }

      // Only the bottom rim is marked, along its outer edges.
      var middle = line.PointAt(0.5);
      if (Math.Abs(middle.X - bounds.Min.X) < tolerance ||
          Math.Abs(middle.X - bounds.Max.X) < tolerance ||
          Math.Abs(middle.Y - bounds.Min.Y) < tolerance ||
          Math.Abs(middle.Y - bounds.Max.Y) < tolerance)
      {
        edge.Tag = SubDEdgeTag.Crease;
      }
    }

    // Tags and sector coefficients are refreshed after the crease tags are set, so the SubD stays
    // valid for the write that follows.
    subd.UpdateAllTagsAndSectorCoefficients();
    return subd;
  }

  /// <summary>
  /// Joins planar n-gon faces into one Brep. Faces with fewer than three points are skipped. Anything
  /// other than a single joined piece gives null.
  /// </summary>
  private static Brep FromFaces(IEnumerable<List<Point3d>> faces)
  {
    var pieces = new List<Brep>();
    foreach (var face in faces)
    {
      if (face is null || face.Count < 3)
      {
        continue;
      }

      // The first point is repeated, so the polyline is closed and can bound a planar face.
      var closed = new List<Point3d>(face) { face[0] };
      var boundary = new Polyline(closed).ToNurbsCurve();
      var planar = Brep.CreatePlanarBreps(boundary, Tolerance);
      if (planar is { Length: > 0 })
      {
        pieces.Add(planar[0]);
      }
    }

    if (pieces.Count == 0)
    {
      return null;
    }

    var joined = Brep.JoinBreps(pieces, Tolerance);
    // A result that falls apart into several pieces, or does not join, is dropped rather than
    // written.
    return joined is { Length: 1 } ? joined[0] : null;
  }

  /// <summary>
  /// Normalises by the largest extent, so proportions are kept. Then stands the bottom on the origin
  /// and centres x and y.
  /// </summary>
  private static T Standing<T>(T geometry) where T : GeometryBase
  {
    if (geometry is null || !geometry.IsValid)
    {
      return geometry;
    }

    var raw = geometry.GetBoundingBox(true);
    if (!raw.IsValid)
    {
      return geometry;
    }

    // Dividing by the largest single extent keeps proportions. A 2 × 1 × 1 box becomes 1 × 0.5 ×
    // 0.5.
    var scale = Math.Max(raw.Diagonal.X, Math.Max(raw.Diagonal.Y, raw.Diagonal.Z));
    if (scale > RhinoMath.ZeroTolerance)
    {
      geometry.Transform(Transform.Scale(Point3d.Origin, 1 / scale));
    }

    // Bounds are taken again after scaling, because the translation must use the scaled extents.
    var normalized = geometry.GetBoundingBox(true);
    geometry.Transform(Transform.Translation(
      -(normalized.Min.X + normalized.Max.X) / 2,
      -(normalized.Min.Y + normalized.Max.Y) / 2,
      -normalized.Min.Z));
    return geometry;
  }

  /// <summary>
  /// A closed regular polygon rotated by <paramref name="turn"/>. It is scaled to a unit extent and
  /// centred at the origin.
  /// </summary>
  private static Curve Polygon(int sides, double turn)
  {
    var corners = new List<Point3d>();
    for (var i = 0; i < sides; i++)
    {
      var angle = turn + (i * 2 * Math.PI / sides);
      corners.Add(new Point3d(Math.Cos(angle), Math.Sin(angle), 0));
    }

    corners.Add(corners[0]); // close the ring
    var polyline = new Polyline(corners);

    var bounds = polyline.BoundingBox;
    // The corners lie on a unit circle. Scaling by the larger of the x and y extents fits the
    // polygon in a unit square.
    var scale = Math.Max(bounds.Diagonal.X, bounds.Diagonal.Y);
    if (scale > RhinoMath.ZeroTolerance)
    {
      polyline.Transform(Transform.Scale(Point3d.Origin, 1 / scale));
    }

    bounds = polyline.BoundingBox;
    polyline.Transform(Transform.Translation(-(bounds.Min.X + bounds.Max.X) / 2, -(bounds.Min.Y + bounds.Max.Y) / 2, 0));

    return polyline.ToNurbsCurve();
  }

  private static void WriteBrep(string folder, string name, Brep brep)
  {
    if (brep is null || !brep.IsValid)
    {
      return;
    }

    Save(folder, name, file => file.Objects.AddBrep(brep));
  }

  private static void WriteCurve(string folder, string name, Curve curve)
  {
    if (curve is null || !curve.IsValid)
    {
      return;
    }

    Save(folder, name, file => file.Objects.AddCurve(curve));
  }

  private static void WriteSubD(string folder, string name, SubD subd)
  {
    if (subd is null || !subd.IsValid)
    {
      return;
    }

    Save(folder, name, file => file.Objects.AddSubD(subd));
  }

  private static void Save(string folder, string name, Action<File3dm> add)
  {
    try
    {
      var path = Path.Combine(folder, name + ".3dm");
      if (File.Exists(path))
      {
        return; // never overwrite
      }

      // No unit system is set, so readers that convert units apply a factor of 1 and the
      // unit-sized default keeps its size in any model.
      using var file = new File3dm { Settings = { ModelUnitSystem = UnitSystem.None } };
      add(file);
      file.Write(path, new File3dmWriteOptions());
    }
    catch (Exception e)
    {
      RhinoApp.WriteLine($"Crowd Control: could not write default '{name}' ({e.Message}).");
    }
  }
}
