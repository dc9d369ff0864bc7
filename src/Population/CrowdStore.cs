/*
 * Stores each crowd's CrowdData as plain key/value strings in the document's string table, one
 * section per crowd named by a prefix plus the crowd id. Objects are linked to a crowd through a
 * user string on their attributes. Save writes every field through Set, which skips unchanged
 * values, and Load reads the fields back with a fallback for each. Delete removes a fixed key
 * list, All finds crowd ids from section names, and Sweep uses both with an object scan to drop
 * crowds no object carries. Revision is a static counter shared across documents and bumped by
 * every Save and Delete call that passes its guard.
 */
using System;
using System.Collections.Generic;
using CrowdControl.Arrangement;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace CrowdControl.Population
{
  /// <summary>
  /// A crowd's settings, kept in the document's string table:
  /// one section per crowd (keyed by its id), each value a plain string.
  /// </summary>
  public static class CrowdStore
  {
    /// <summary>
    /// User-string key on object attributes whose value is the owning crowd's id as text; Sweep,
    /// FindMembers and CrowdFromSelection all read it.
    /// </summary>
    public const string CrowdKey = "CrowdControl_Crowd";
    private const string SectionPrefix = "CrowdControl:"; // one section per crowd: CrowdControl:<crowdId>

    /// <summary>
    /// Uses Guid.ToString()'s default hyphenated form, the same text FindMembers compares member
    /// user strings against.
    /// </summary>
    private static string Section(Guid crowdId) => SectionPrefix + crowdId.ToString();

    public static List<Guid> All(RhinoDoc doc)
    {
      var ids = new List<Guid>();
      System.Collections.Generic.IEnumerable<string> sections;
      try
      {
        // A null doc yields a null sequence here, and any exception from the string table also
        // ends in an empty list rather than propagating.
        sections = doc?.Strings.GetSectionNames();
      }
      catch { return ids; }
      if (sections == null) return ids;
      // Only sections with the prefix and a parseable, non-empty Guid count, so a section like
      // "CrowdControl:abc" is ignored.
      foreach (string section in sections)
        if (section != null && section.StartsWith(SectionPrefix, StringComparison.Ordinal)
            && Guid.TryParse(section.Substring(SectionPrefix.Length), out Guid id) && id != Guid.Empty)
          ids.Add(id);
      return ids;
    }

    /// <summary>a string that already holds this value stays untouched, so a no-op edit marks
    /// nothing as changed.</summary>
    private static void Set(RhinoDoc doc, string section, string key, string value)
    {
      // GetValue gives null for a missing key, and null does not equal "", so an empty value is
      // still written the first time a key is saved.
      if (string.Equals(doc.Strings.GetValue(section, key), value, StringComparison.Ordinal)) return;
      doc.Strings.SetString(section, key, value);
    }

    /// <summary>removes the sections of crowds that no object carries any more; returns how many were removed</summary>
    public static int Sweep(RhinoDoc doc)
    {
      if (doc == null) return 0;
      List<Guid> crowds = All(doc);
      // With no crowd sections there is nothing to sweep, so the object scan is skipped.
      if (crowds.Count == 0) return 0;
      var live = new HashSet<Guid>();
      // Locked and hidden objects count as carriers, so hiding every member doesn't get the
      // crowd's section swept; deleted objects don't count.
      var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = true, IncludeLights = false, IncludeGrips = false, DeletedObjects = false };
      foreach (RhinoObject ro in doc.Objects.GetObjectList(settings))
      {
        string k = ro?.Attributes.GetUserString(CrowdKey);
        // The id is parsed here rather than compared as text, so any Guid format accepted by
        // TryParse keeps its crowd alive.
        if (!string.IsNullOrEmpty(k) && Guid.TryParse(k, out Guid id)) live.Add(id);
      }
      int removed = 0;
      foreach (Guid id in crowds)
        if (!live.Contains(id))
        {
          // Delete bumps Revision once for each crowd removed.
          Delete(doc, id);
          removed++;
        }
      return removed;
    }

    /// <summary>bumped whenever the saved sections change.</summary>
    public static int Revision { get; private set; }

    public static void Save(RhinoDoc doc, CrowdData d)
    {
      // A null doc or data, or an empty id, returns before Revision changes.
      if (doc == null || d == null || d.CrowdId == Guid.Empty) return;
      // Revision goes up on every valid call, before the writes, even when every Set below turns
      // out to be a no-op.
      Revision++;
      string s = Section(d.CrowdId);
      Set(doc, s, "Item", d.ItemKey ?? "");
      Set(doc, s, "Mode", d.Mode.ToString());
      Set(doc, s, "Arrangement", d.ArrangementKey ?? "");
      // Num writes round-trip text, so Dbl in Load reads back exactly the same double.
      Set(doc, s, "SpacingX", Num(d.SpacingX));
      Set(doc, s, "SpacingY", Num(d.SpacingY));
      Set(doc, s, "Scale", Num(d.Scale));
      Set(doc, s, "Offset", Num(d.Offset));
      Set(doc, s, "Depth", Num(d.Depth));
      // An invalid or zero direction is saved as empty, and ParseVector maps empty back to
      // Vector3d.Unset.
      Set(doc, s, "RowDirection",
        d.RowDirection.IsValid && !d.RowDirection.IsZero ? $"{Num(d.RowDirection.X)},{Num(d.RowDirection.Y)},{Num(d.RowDirection.Z)}" : "");
      Set(doc, s, "RegionSeed",
        !d.RegionSeed.IsValid ? "" : $"{Num(d.RegionSeed.X)},{Num(d.RegionSeed.Y)},{Num(d.RegionSeed.Z)}");
      Set(doc, s, "GuideId", d.GuideId.ToString());
      Set(doc, s, "ControlAnchor",
        !d.ControlAnchor.IsValid ? "" : $"{Num(d.ControlAnchor.X)},{Num(d.ControlAnchor.Y)},{Num(d.ControlAnchor.Z)}");
      try
      {
        // If serialization throws, Set never runs and the previously stored GuideCurve string
        // stays as it was.
        Set(doc, s, "GuideCurve", d.GuideCurve != null ? d.GuideCurve.ToJSON(new SerializationOptions()) : "");
      }
      catch { }
      Set(doc, s, "BaseId", d.BaseId.ToString());
      // The enum is stored by name; Load falls back to RotationMode.Fixed for a name it can't
      // parse.
      Set(doc, s, "Rotation", d.Rotation.ToString());
      Set(doc, s, "RotationAngle", Num(d.RotationAngle));
      // Stored as an invariant integer; Load reads it through Dbl and casts back to int.
      Set(doc, s, "Seed", d.Seed.ToString(System.Globalization.CultureInfo.InvariantCulture));
      // Booleans are "1"/"0", but Load tests them differently: KeepInside and AttractorLocked are
      // true unless the value is "0" (so a missing key gives true), the others only when it is
      // "1".
      Set(doc, s, "KeepInside", d.KeepInside ? "1" : "0");
      Set(doc, s, "Order", Num(d.Order));
      Set(doc, s, "FillGaps", d.FillGaps ? "1" : "0");
      Set(doc, s, "SizeToFit", d.SizeToFit ? "1" : "0");
      // Face indices are space-separated; FaceList drops negatives and non-integers on the way
      // back.
      Set(doc, s, "RegionFaces",
        d.RegionFaces != null && d.RegionFaces.Count > 0 ? string.Join(" ", d.RegionFaces) : "");
      // each attractor is written as a self-describing token, so it keeps its kind when loaded back
      Set(doc, s, "Attractors",
        d.AttractorRefs != null && d.AttractorRefs.Count > 0
          ? string.Join(" ", d.AttractorRefs.ConvertAll(r => r.ToToken())) : "");
      Set(doc, s, "AttractorIds", ""); // the bare-GUID list this replaced, cleared once the tokens above say the same
      Set(doc, s, "AttractorScaleX", Num(d.AttractorScaleX));
      Set(doc, s, "AttractorScaleY", Num(d.AttractorScaleY));
      Set(doc, s, "AttractorScaleZ", Num(d.AttractorScaleZ));
      Set(doc, s, "AttractorLocked", d.AttractorLocked ? "1" : "0");
      Set(doc, s, "AttractorReach", Num(d.AttractorReach));
      Set(doc, s, "Deform", d.Deform ? "1" : "0");
      Set(doc, s, "WrapTolerance", Num(d.WrapTolerance));
      Set(doc, s, "WholeBase", d.WholeBase ? "1" : "0");
      Set(doc, s, "RegionUnlinked", d.RegionUnlinked ? "1" : "0");
      Set(doc, s, "RegionId", d.RegionId.ToString());
      // With no curve the old RegionCurve string is cleared to empty, as GuideCurve's is.
      try
      {
        Set(doc, s, "RegionCurve", d.RegionCurve != null ? d.RegionCurve.ToJSON(new SerializationOptions()) : "");
      }
      catch { }
    }

    /// <summary>
    /// Returns null when there is no saved section, otherwise a CrowdData with every missing or
    /// unparseable value replaced by its default.
    /// </summary>
    public static CrowdData Load(RhinoDoc doc, Guid crowdId)
    {
      if (doc == null || crowdId == Guid.Empty) return null;
      string s = Section(crowdId);
      string item = doc.Strings.GetValue(s, "Item");
      // The Item key marks that the section exists; Save always writes it, as "" when ItemKey is
      // null.
      if (item == null) return null; // no saved section for this crowd
      // Defaults where a key is missing: Mode Hex, Scale, Order and Seed 1, most other numbers 0.
      // Offset tries "Offset", then "OffsetX", then 0.
      var d = new CrowdData
      {
        CrowdId = crowdId,
        ItemKey = item,
        Mode = ParseEnum(doc.Strings.GetValue(s, "Mode"), PackMode.Hex),
        ArrangementKey = doc.Strings.GetValue(s, "Arrangement") ?? "",
        SpacingX = Dbl(doc.Strings.GetValue(s, "SpacingX"), 0),
        SpacingY = Dbl(doc.Strings.GetValue(s, "SpacingY"), 0),
        Scale = Dbl(doc.Strings.GetValue(s, "Scale"), 1),
        Offset = Dbl(doc.Strings.GetValue(s, "Offset"), Dbl(doc.Strings.GetValue(s, "OffsetX"), 0)),
        Depth = Dbl(doc.Strings.GetValue(s, "Depth"), 0),
        RowDirection = ParseVector(doc.Strings.GetValue(s, "RowDirection")),
        RegionSeed = ParsePoint(doc.Strings.GetValue(s, "RegionSeed")),
        GuideId = ParseGuid(doc.Strings.GetValue(s, "GuideId")),
        ControlAnchor = ParsePoint(doc.Strings.GetValue(s, "ControlAnchor")),
        BaseId = ParseGuid(doc.Strings.GetValue(s, "BaseId")),
        Rotation = ParseEnum(doc.Strings.GetValue(s, "Rotation"), RotationMode.Fixed),
        RotationAngle = Dbl(doc.Strings.GetValue(s, "RotationAngle"), 0),
        Seed = (int)Dbl(doc.Strings.GetValue(s, "Seed"), 1),
        KeepInside = doc.Strings.GetValue(s, "KeepInside") != "0",
        Order = Dbl(doc.Strings.GetValue(s, "Order"), 1),
        FillGaps = doc.Strings.GetValue(s, "FillGaps") == "1",
        SizeToFit = doc.Strings.GetValue(s, "SizeToFit") == "1",
        // the tokens when they are there, the bare-GUID list otherwise - an older file keeps loading
        AttractorRefs = AttractorRefs(doc.Strings.GetValue(s, "Attractors"), doc.Strings.GetValue(s, "AttractorIds")),
        AttractorScaleX = Dbl(doc.Strings.GetValue(s, "AttractorScaleX"), 0),
        AttractorScaleY = Dbl(doc.Strings.GetValue(s, "AttractorScaleY"), 0),
        AttractorScaleZ = Dbl(doc.Strings.GetValue(s, "AttractorScaleZ"), 0),
        AttractorLocked = doc.Strings.GetValue(s, "AttractorLocked") != "0",
        AttractorReach = Dbl(doc.Strings.GetValue(s, "AttractorReach"), 0),
        Deform = doc.Strings.GetValue(s, "Deform") == "1",
        WrapTolerance = Dbl(doc.Strings.GetValue(s, "WrapTolerance"), 0),
        WholeBase = doc.Strings.GetValue(s, "WholeBase") == "1",
        RegionUnlinked = doc.Strings.GetValue(s, "RegionUnlinked") == "1",
        RegionId = ParseGuid(doc.Strings.GetValue(s, "RegionId")),
        RegionFaces = FaceList(doc.Strings.GetValue(s, "RegionFaces"))
      };
      string rc = doc.Strings.GetValue(s, "RegionCurve");
      if (!string.IsNullOrEmpty(rc))
        try
        {
          // `as Curve` gives null when the JSON decodes to some other geometry type, and a parse
          // exception also leaves the curve null.
          d.RegionCurve = CommonObject.FromJSON(rc) as Curve;
        }
        catch { }
      string gc = doc.Strings.GetValue(s, "GuideCurve");
      if (!string.IsNullOrEmpty(gc))
        try
        {
          d.GuideCurve = CommonObject.FromJSON(gc) as Curve;
        }
        catch { }
      return d;
    }

    public static void Delete(RhinoDoc doc, Guid crowdId)
    {
      if (doc == null || crowdId == Guid.Empty) return;
      Revision++;
      string s = Section(crowdId);
      // The list includes names Save doesn't write, such as OffsetX, OffsetY, GuideUV and the
      // AttractorStrength keys, so those are removed along with the current ones.
      string[] keys = { "Item", "Mode", "Arrangement", "SpacingX", "SpacingY", "Scale", "Offset", "OffsetX", "OffsetY", "Depth",
        "RowDirection", "RegionSeed", "Rotation", "RotationAngle", "Seed", "KeepInside", "Order", "FillGaps", "SizeToFit",
        "Deform", "WrapTolerance", "Attractors", "AttractorIds", "AttractorReach", "AttractorLocked", "AttractorScaleX",
        "AttractorScaleY", "AttractorScaleZ", "AttractorStrength", "AttractorStrengthZ", "RegionId", "BaseId", "RegionFaces", "RegionCurve",
        "GuideId", "GuideCurve", "GuideUV", "WholeBase", "RegionUnlinked", "ControlAnchor" };
      foreach (string key in keys)
        try
        {
          // Each key is deleted in its own try, so one failure doesn't stop the rest of the
          // section from being cleared.
          doc.Strings.Delete(s, key);
        }
        catch { }
    }

    /// <summary>every object that carries this crowd in its user strings</summary>
    public static List<Guid> FindMembers(RhinoDoc doc, Guid crowdId)
    {
      var ids = new List<Guid>();
      if (doc == null || crowdId == Guid.Empty) return ids;
      string key = crowdId.ToString();
      var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = true, IncludeLights = false, IncludeGrips = false, DeletedObjects = false };
      foreach (RhinoObject ro in doc.Objects.GetObjectList(settings))
        if (ro != null && ro.Attributes.GetUserString(CrowdKey) == key) ids.Add(ro.Id);
      return ids;
    }

    /// <summary>the crowd id when exactly one crowd owns the selection, else empty</summary>
    public static Guid CrowdFromSelection(RhinoDoc doc)
    {
      if (doc == null) return Guid.Empty;
      Guid found = Guid.Empty;
      foreach (RhinoObject ro in doc.Objects.GetSelectedObjects(false, false))
      {
        if (ro == null) continue;
        string k = ro.Attributes.GetUserString(CrowdKey);
        if (string.IsNullOrEmpty(k) || !Guid.TryParse(k, out Guid id)) continue;
        // Objects without a valid crowd key are skipped: members of crowd A plus a plain object
        // give A, while members of A and B give Guid.Empty.
        if (found == Guid.Empty) found = id;
        else if (found != id) return Guid.Empty;
      }
      return found;
    }

    /// <summary>
    /// The "R" format keeps every bit of the double, and the invariant culture keeps the decimal
    /// point a "." regardless of locale.
    /// </summary>
    private static string Num(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    private static double Dbl(string s, double fallback)
    {
      // Null, empty or unparseable text returns the fallback; the invariant culture matches what
      // Num writes.
      return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : fallback;
    }

    private static Guid ParseGuid(string s) => Guid.TryParse(s, out Guid g) ? g : Guid.Empty;

    private static System.Collections.Generic.List<int> FaceList(string s)
    {
      var list = new System.Collections.Generic.List<int>();
      if (string.IsNullOrWhiteSpace(s)) return list;
      foreach (string t in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        if (int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i) && i >= 0) list.Add(i);
      return list;
    }

    private static System.Collections.Generic.List<Guid> Guids(string s)
    {
      var list = new System.Collections.Generic.List<Guid>();
      if (string.IsNullOrWhiteSpace(s)) return list;
      foreach (string t in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        if (Guid.TryParse(t, out Guid g) && g != Guid.Empty) list.Add(g);
      return list;
    }

    /// <summary>the tokens when they are there, the bare-GUID list otherwise</summary>
    private static List<AttractorRef> AttractorRefs(string tokens, string legacyIds)
    {
      var list = new List<AttractorRef>();
      if (!string.IsNullOrWhiteSpace(tokens))
      {
        // Once the token string is non-blank it wins even if no token parses, and the result is
        // then an empty list; the legacy ids are not read.
        foreach (string t in tokens.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
          if (AttractorRef.TryParse(t, out AttractorRef r)) list.Add(r);
        return list;
      }
      // Each bare GUID becomes a plain AttractorRef; Guids has already dropped empty and
      // unparseable entries.
      foreach (Guid id in Guids(legacyIds)) list.Add(new AttractorRef(id));
      return list;
    }

    private static Point3d ParsePoint(string s)
    {
      if (string.IsNullOrEmpty(s)) return Point3d.Unset;
      string[] t = s.Split(',');
      // A wrong component count gives Point3d.Unset, while a bad single component becomes 0, e.g.
      // "1,x,3" gives (1,0,3).
      return t.Length == 3 ? new Point3d(Dbl(t[0], 0), Dbl(t[1], 0), Dbl(t[2], 0)) : Point3d.Unset;
    }

    private static Vector3d ParseVector(string s)
    {
      if (string.IsNullOrEmpty(s)) return Vector3d.Unset;
      string[] t = s.Split(',');
      if (t.Length != 3) return Vector3d.Unset;
      var v = new Vector3d(Dbl(t[0], 0), Dbl(t[1], 0), Dbl(t[2], 0));
      // A zero vector comes back as Unset, matching Save, which never writes one.
      return v.IsZero ? Vector3d.Unset : v;
    }

    /// <summary>
    /// Enum.TryParse here is case-sensitive and also accepts numeric strings, so "2" parses to the
    /// member with that value.
    /// </summary>
    private static T ParseEnum<T>(string s, T fallback) where T : struct => Enum.TryParse(s, out T v) ? v : fallback;
  }
}
