using System;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using CrowdControl.Arrangement;

namespace CrowdControl.UI
{
  /// <summary>
  /// The picks the panel takes from the model itself: what the rows follow, which side of the region
  /// is filled, and what attracts member size.
  /// </summary>
  static class CrowdPicks
  {
    internal sealed class GuideChoice
    {
      public bool Chosen;
      public bool Automatic; // rows back to running across the region
      public Curve Curve; // what was traced, for a curved guide
      public Guid ObjectId; // the object it was picked from
      public string Message;
      public Vector3d Direction = Vector3d.Unset; // along the rows
    }

    /// <summary>
    /// Ask which curve or edges the rows should follow. A straight pick gives a direction; anything
    /// else gives a curve to follow. The "Automatic" option puts the rows back to automatic.
    /// </summary>
    public static GuideChoice Guide(RhinoDoc doc)
    {
      // Every early return leaves Chosen false, so the caller keeps the guide it had; Message says
      // why.
      if (doc == null) { return new GuideChoice { Message = "No active document." }; }

      using (var go = new GetObject())
      {
        go.SetCommandPrompt("Select a curve or edges for the rows to follow");
        go.GeometryFilter = ObjectType.Curve | ObjectType.SubD | ObjectType.EdgeFilter | ObjectType.MeshEdge;
        go.SubObjectSelect = true;
        go.EnablePreSelect(true, true);
        go.DeselectAllBeforePostSelect = true;
        // Blocks are refused at pick time, and the same test runs again on every picked object
        // below, so preselected blocks are also dropped.
        go.SetCustomGeometryFilter(delegate(RhinoObject rhObj, GeometryBase geo, ComponentIndex ci)
        {
          if (IsBlock(rhObj, ci)) { return false; }
          return geo is Curve || EdgeCurves.IsEdge(ci);
        });

        int automatic = go.AddOption("Automatic");

        // One object at least, with no upper limit; several picks are joined into one guide by
        // GuideCurveFrom.
        GetResult res = go.GetMultiple(1, 0);

        if (res == GetResult.Option)
        {
          // Any option other than Automatic counts as a change of mind, not as a cancel.
          if (go.Option().Index != automatic) { return new GuideChoice { Message = "Guide unchanged." }; }
          return new GuideChoice { Chosen = true, Automatic = true, Message = "Rows back to automatic." };
        }
        if (res != GetResult.Object) { return new GuideChoice { Message = "Guide pick cancelled." }; }

        ObjRef pick = go.Object(0);
        int pieces;
        Curve curve = GuideCurveFrom(go, doc.ModelAbsoluteTolerance, out pieces);
        if (curve == null) { return new GuideChoice { Message = "Nothing there with a curve to follow." }; }

        // Finish with no further selection.
        doc.Objects.UnselectAll();
        doc.Views.Redraw();

        // The chord is compared with the arc length: a curve at least 99.9% as long as its
        // straight-line span is treated as a line. A 10-unit segment bowed to 10.005 still counts;
        // one bowed to 10.02 does not.
        Vector3d chord = curve.PointAtEnd - curve.PointAtStart;
        double length = curve.GetLength();
        // A closed curve's chord is near zero, so loops are never straight, and a zero length is
        // excluded to avoid dividing by it.
        bool straight = !curve.IsClosed && length > 0.0 && (chord.Length / length) > 0.999;
        string runs = pieces > 1 ? $" ({pieces} separate runs picked — the longest was used.)" : "";

        if (straight)
        {
          // Unitize changes the vector in place, so it works on a copy and the chord is kept as it
          // was.
          Vector3d unit = chord;
          if (!unit.Unitize()) { return new GuideChoice { Message = "That has no length to follow." }; }
          return new GuideChoice
          {
            Chosen = true,
            ObjectId = pick.ObjectId,
            Direction = unit,
            Message = $"Rows will run along ({unit.X:0.##}, {unit.Y:0.##}, {unit.Z:0.##}).{runs}"
          };
        }

        return new GuideChoice
        {
          Chosen = true,
          ObjectId = pick.ObjectId,
          Curve = curve.DuplicateCurve(),
          Direction = chord.Unitize() ? chord : Vector3d.Unset,
          Message = "Rows will follow the shape of that " + (curve.IsClosed ? "loop" : "curve") + "." + runs
        };
      }
    }

    internal sealed class SideChoice
    {
      public bool Chosen;
      public bool Automatic;
      public Point3d Seed = Point3d.Unset;
      public string Message;
    }

    /// <summary>
    /// A pick on the base surface, for the side of the region to fill. The "Automatic" option puts
    /// the side back to automatic.
    /// </summary>
    public static SideChoice Side(RhinoDoc doc, BaseSurface baseSurface)
    {
      if (doc == null) { return new SideChoice { Message = "No active document." }; }
      if (baseSurface?.Mesh == null) { return new SideChoice { Message = "No base surface to pick a side on." }; }

      using (var gp = new GetPoint())
      {
        gp.SetCommandPrompt("Click the side of the region to fill");
        // The pick is held to the base mesh, so the click lands on the surface to be filled.
        gp.Constrain(baseSurface.Mesh, false);

        int automatic = gp.AddOption("Automatic");

        GetResult res = gp.Get();

        if (res == GetResult.Option)
        {
          if (gp.Option().Index != automatic) { return new SideChoice { Message = "Side unchanged." }; }
          return new SideChoice { Chosen = true, Automatic = true, Message = "Side back to automatic." };
        }
        if (res != GetResult.Point) { return new SideChoice { Message = "Side pick cancelled." }; }

        // The closest point on the mesh is this side's representative.
        Point3d picked = baseSurface.Mesh.ClosestPoint(gp.Point());

        return new SideChoice
        {
          Chosen = true,
          Seed = picked.IsValid ? picked : gp.Point(),
          Message = "That side of the region will be filled."
        };
      }
    }

    /// <summary>
    /// Ask for points, curves or edges to attract member size to, and add them to `into`.
    /// Blocks, members of this crowd and attractors already in the list are skipped.
    /// </summary>
    /// <returns>How many were added. -1 for cancelled or unchanged; 0 for a pick that named nothing.</returns>
    public static int Attractors(RhinoDoc doc, Guid crowdId, System.Collections.Generic.List<AttractorRef> into, out string message)
    {
      message = null;
      if (doc == null) { message = "No active document."; return -1; }
      // A null list returns -1 without a message, unlike the other failures.
      if (into == null) { return -1; }

      using (var go = new GetObject())
      {
        go.SetCommandPrompt("Select points, curves or edges to attract member size (Enter when done)");
        go.GeometryFilter = ObjectType.Point | ObjectType.PointSet | ObjectType.Curve | ObjectType.SubD | ObjectType.EdgeFilter | ObjectType.MeshEdge;
        go.SubObjectSelect = true;
        go.EnablePreSelect(true, true);
        go.DeselectAllBeforePostSelect = true;
        go.SetCustomGeometryFilter(delegate(RhinoObject rhObj, GeometryBase geo, ComponentIndex ci)
        {
          if (IsBlock(rhObj, ci)) { return false; }
          if (EdgeCurves.IsEdge(ci)) { return true; }
          // Whole objects only: a component other than an edge, such as a face or a vertex, is
          // refused.
          return ci.ComponentIndexType == ComponentIndexType.InvalidType && CrowdControl.Arrangement.Attractors.Accepts(geo);
        });
        // Enter with nothing picked leaves the list unchanged.
        go.AcceptNothing(true);

        GetResult res = go.GetMultiple(1, 0);
        // Enter with nothing picked means no change, so it reports -1, the same as a cancel, not
        // 0.
        if (res == GetResult.Nothing) { message = "Attractors unchanged."; return -1; }
        if (res != GetResult.Object) { message = "Attractor pick cancelled."; return -1; }

        int added = 0;
        for (int i = 0; i < go.ObjectCount; i++)
        {
          ObjRef obj = go.Object(i);
          RhinoObject ro = obj?.Object();
          if (ro == null || ro.Id == Guid.Empty) { continue; }

          ComponentIndex ci = EdgeCurves.AsEdge(ro.Geometry, obj.GeometryComponentIndex);
          if (IsBlock(ro, ci)) { continue; }
          // Members of the crowd being edited are tagged with its id and cannot attract that same
          // crowd's size.
          if (crowdId != Guid.Empty &&
              ro.Attributes.GetUserString(CrowdControl.Population.CrowdStore.CrowdKey) == crowdId.ToString()) { continue; }

          AttractorRef a = EdgeCurves.IsEdge(ci) ? new AttractorRef(ro.Id, ci.ComponentIndexType, ci.Index) : new AttractorRef(ro.Id);
          // Attractors that no longer resolve in the document, and ones already in the list, are
          // dropped, so picking the same thing twice adds it once.
          if (a.Resolve(doc) == null || into.Contains(a)) { continue; }

          into.Add(a);
          added++;
        }

        doc.Objects.UnselectAll();
        doc.Views.Redraw();

        if (added == 0) { message = "Nothing there this crowd can be attracted to."; return 0; }
        return added;
      }
    }

    /// <summary>
    /// Ask before converting a population into deformed geometry, and say what it will cost.
    /// The estimate comes from the last deform that actually ran — see Deformer.LastCost.
    ///
    /// True means go ahead.
    /// </summary>
    public static bool ConfirmDeform(int members)
    {
      // Null until a deform has run and been timed; the message then gives no time estimate.
      CrowdControl.Population.DeformCost cost = CrowdControl.Population.Deformer.LastCost;

      System.Text.StringBuilder text = new System.Text.StringBuilder();
      // A member count of zero or less leaves the number out of the question.
      text.Append(members > 0
        ? $"Wrap {members:N0} members onto the surface?\n\n"
        : "Wrap this crowd's members onto the surface?\n\n");
      text.Append("Each member stops being a copy of one block and becomes its own deformed geometry, the ");
      text.Append("way FlowAlongSrf and Squish deform. It will follow the shape instead of standing on it.\n\n");
      text.Append("What that costs:\n");
      text.Append("  •  The crowd becomes one body per member, so the file grows.\n");
      text.Append("  •  Every change afterwards has to wrap it again — solids are the slow case.\n\n");

      if (cost != null && members > 0)
      {
        text.Append($"Wrapping took {cost.Each:0.#} ms a member last time, so this should take {cost.Spell(members)}.\n\n");
      }
      else
      {
        text.Append("How long depends entirely on the object; a solid with many faces is far slower than a mesh.\n\n");
      }
      text.Append("Press Esc while it runs to stop — the crowd is left exactly as it is now.\n\n");
      text.Append("It stays a crowd either way — you can keep editing it, and unticking this puts the ");
      text.Append("instances back.");

      // Only OK proceeds; closing the box or pressing Cancel returns false.
      return Eto.Forms.MessageBox.Show(Rhino.UI.RhinoEtoApp.MainWindow, text.ToString(),
        "Deform to surface", Eto.Forms.MessageBoxButtons.OKCancel, Eto.Forms.MessageBoxType.Question,
        Eto.Forms.MessageBoxDefaultButton.Default) == Eto.Forms.DialogResult.Ok;
    }

    /// <summary>
    /// Whatever was picked, as the longest single curve to follow. The picked curves and edge curves
    /// are joined at the document tolerance; when more than one piece remains, the longest is returned
    /// and `pieces` says how many there were.
    /// </summary>
    static Curve GuideCurveFrom(GetObject go, double tolerance, out int pieces)
    {
      pieces = 0;

      System.Collections.Generic.List<Curve> parts = new System.Collections.Generic.List<Curve>();
      for (int i = 0; i < go.ObjectCount; i++)
      {
        ObjRef obj = go.Object(i);
        // An ObjRef with no component passes a default ComponentIndex, so only the object itself
        // is checked.
        if (IsBlock(obj?.Object(), obj?.GeometryComponentIndex ?? new ComponentIndex())) { continue; }

        Curve c = EdgeCurves.For(obj);
        if (c != null) { parts.Add(c); }
      }

      if (parts.Count == 0) { return null; }
      // A single piece is returned as it is, without joining.
      if (parts.Count == 1) { pieces = 1; return parts[0]; }

      Curve[] joined = Curve.JoinCurves(parts, tolerance, false);
      // If joining gives nothing back, the first picked piece is used on its own, as one run.
      if (joined == null || joined.Length == 0) { pieces = 1; return parts[0]; }
      pieces = joined.Length;

      Curve longest = joined[0];
      for (int i = 1; i < joined.Length; i++)
      {
        // Ties keep the earlier piece, so the first of equally long runs wins.
        if (joined[i].GetLength() > longest.GetLength()) { longest = joined[i]; }
      }
      return longest;
    }

    /// <summary>A block instance, block definition geometry, or a part of a block definition.</summary>
    public static bool IsBlock(RhinoObject obj, ComponentIndex component)
    {
      return obj is InstanceObject
        || obj?.IsInstanceDefinitionGeometry == true
        || component.ComponentIndexType == ComponentIndexType.InstanceDefinitionPart;
    }
  }
}
