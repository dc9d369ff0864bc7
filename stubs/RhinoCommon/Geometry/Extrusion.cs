// Stand-in for RhinoCommon (the CAD program's API): only the members the plug-in calls.
using System.Text.Json.Nodes;

namespace Rhino.Geometry;

// A profile curve swept along a direction: u is the profile's parameter, v the distance along the
// direction. A closed profile is capped at both ends unless told otherwise.
public partial class Extrusion : Rhino.Geometry.Surface
{
  Curve _profile;
  Vector3d _direction;
  bool _capped;

  Extrusion(Curve profile, Vector3d direction, bool capped) => (_profile, _direction, _capped) = (profile, direction, capped && profile.IsClosed);

  public override Interval Domain(int direction) => direction == 0 ? _profile.Domain : new Interval(0, _direction.Length);
  public override Point3d PointAt(double u, double v) => _profile.PointAt(u) + _direction * (v / _direction.Length);

  // The render mesh: the brep form meshed with the default settings, one piece.
  public Mesh GetMesh(MeshType meshType)
  {
    var joined = new Mesh();
    foreach (var m in Mesh.CreateFromBrep(ToBrep(true), MeshingParameters.Default)) joined.Append(m);
    return joined;
  }

  // One face for the wall, or one per straight piece of the profile when splitting at kinks; caps
  // on a closed profile.
  public Brep ToBrep(bool splitKinkyFaces)
  {
    var brep = new Brep();
    if (splitKinkyFaces && _profile.TryGetPolyline(out var pl))
      for (int i = 0; i + 1 < pl.Count; i++)
      {
        Point3d a = pl[i], b = pl[i + 1], c = b + _direction, d = a + _direction;
        brep.AddPlanarFace(new Curve[] { new LineCurve(a, b), new LineCurve(b, c), new LineCurve(c, d), new LineCurve(d, a) },
          Vector3d.CrossProduct(b - a, _direction), 1e-9);
      }
    else
      brep.AddFace((Surface)Duplicate());
    if (_capped)
      for (int end = 0; end < 2; end++)
      {
        var cap = _profile.DuplicateCurve();
        if (end == 1) cap.Transform(Rhino.Geometry.Transform.Translation(_direction));
        brep.AddPlanarFace(splitKinkyFaces ? Brep.Pieces(cap) : new[] { cap }, end == 1 ? _direction : -_direction, 1e-6 * (1 + _direction.Length));
      }
    brep.Rebuild();
    return brep;
  }

  internal override Curve SideCurve(int side)
  {
    if (side % 2 == 1)
    {
      var p = side == 1 ? _profile.PointAtEnd : _profile.PointAtStart;
      return new LineCurve(p, p + _direction);
    }
    var c = _profile.DuplicateCurve();
    if (side == 2) c.Transform(Rhino.Geometry.Transform.Translation(_direction));
    return c;
  }

  internal override Brep BrepForm() => ToBrep(false);

  public bool IsSolid { get => _capped; }

  public override GeometryBase Duplicate() => new Extrusion(_profile.DuplicateCurve(), _direction, _capped);

  internal override bool ApplyTransform(Transform xform)
  {
    var tip = _profile.PointAtStart + _direction;
    tip.Transform(xform);
    var done = _profile.Transform(xform);
    _direction = tip - _profile.PointAtStart;
    return done;
  }

  internal override bool CheckValid() => _profile.IsValid && _direction.Length > 0;

  internal override JsonObject ToJsonNode() => new()
  {
    ["type"] = "Extrusion", ["profile"] = _profile.ToJsonNode(), ["direction"] = JsonPoint((Point3d)_direction), ["cap"] = _capped,
  };

  internal static new Extrusion FromJsonNode(JsonObject node)
  {
    return new Extrusion((Curve)CommonObject.FromJsonNode(node["profile"].AsObject()), (Vector3d)PointFromJson(node["direction"]), (bool?)node["cap"] ?? true);
  }
}
