/*
 * Carries the panel's values from one crowd to the next through the plugin's PersistentSettings,
 * with one key per field. Overlay copies each stored key over its field, Save writes every field
 * back, and AsCrowdData builds a new CrowdData from the current values. HandlesWanted and
 * SpacingLockWanted read one flag straight from the store and fall back to true. With a null
 * plugin or no settings object, Overlay and Save do nothing and the two readers return true.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;

using CrowdControl.Arrangement;
using CrowdControl.Population;

namespace CrowdControl.UI
{
  /// <summary>
  /// Everything worth carrying between one crowd and the next, kept in the plugin's persistent settings.
  /// </summary>
  sealed class CrowdSettings
  {
    const string Prefix = "Panel";

    /// <summary>
    /// Fields start at their type defaults. Overlay replaces only those whose key is stored, so a
    /// caller can set defaults first and let saved values win.
    /// </summary>
    public string ArrangementKey;
    public string ItemKey;
    public double SpacingX;
    public double SpacingY;
    public double Scale;
    public double Offset;
    public double Depth;
    public double Order;
    public double RotationAngle;
    public double AttractorScaleX;
    public double AttractorScaleY;
    public double AttractorScaleZ;
    public double AttractorReach;
    public int RotationIndex;
    public bool KeepInside;
    public bool FillGaps;
    public bool SizeToFit;
    public bool Deform;
    public bool AutoDetect;
    public bool SpacingLocked;
    public bool AttractorLocked;
    public bool ValuesExpanded;
    public bool HandlesUp;

    public void Overlay(PlugIn plugin)
    {
      // A null plugin, or one without settings, leaves every field as it was.
      PersistentSettings s = plugin?.Settings;
      if (s == null) { return; }

      try
      {
        // Each field changes only when its key exists and reads as the right type, so a key that
        // was never saved keeps the field's earlier value.
        if (s.TryGetString("PanelArrangement", out string a)) { ArrangementKey = a; }
        if (s.TryGetString("PanelItem", out string i)) { ItemKey = i; }
        if (s.TryGetDouble("PanelSpacingX", out double sx)) { SpacingX = sx; }
        if (s.TryGetDouble("PanelSpacingY", out double sy)) { SpacingY = sy; }
        if (s.TryGetDouble("PanelScale", out double sc)) { Scale = sc; }
        if (s.TryGetDouble("PanelOffset", out double of)) { Offset = of; }
        if (s.TryGetDouble("PanelDepth", out double dp)) { Depth = dp; }
        if (s.TryGetDouble("PanelOrder", out double ord)) { Order = ord; }
        if (s.TryGetDouble("PanelRotationAngle", out double ra)) { RotationAngle = ra; }
        if (s.TryGetDouble("PanelAttractorScaleX", out double asx)) { AttractorScaleX = asx; }
        if (s.TryGetDouble("PanelAttractorScaleY", out double asy)) { AttractorScaleY = asy; }
        if (s.TryGetDouble("PanelAttractorScaleZ", out double asz)) { AttractorScaleZ = asz; }
        if (s.TryGetDouble("PanelAttractorReach", out double ar)) { AttractorReach = ar; }
        // The key is "PanelRotation" while the field is RotationIndex; Save writes the same key,
        // and both must match for the value to round-trip.
        if (s.TryGetInteger("PanelRotation", out int ri)) { RotationIndex = ri; }
        if (s.TryGetBool("PanelKeepInside", out bool ki)) { KeepInside = ki; }
        if (s.TryGetBool("PanelFillGaps", out bool fg)) { FillGaps = fg; }
        if (s.TryGetBool("PanelSizeToFit", out bool stf)) { SizeToFit = stf; }
        if (s.TryGetBool("PanelDeform", out bool de)) { Deform = de; }
        if (s.TryGetBool("PanelAutoDetect", out bool ad)) { AutoDetect = ad; }
        if (s.TryGetBool("PanelSpacingLocked", out bool sl)) { SpacingLocked = sl; }
        if (s.TryGetBool("PanelAttractorLocked", out bool al)) { AttractorLocked = al; }
        if (s.TryGetBool("PanelValuesExpanded", out bool ve)) { ValuesExpanded = ve; }
        if (s.TryGetBool("PanelHandlesUp", out bool hu)) { HandlesUp = hu; }
      }
      catch { /* a setting that fails to read leaves the rest intact */ }
    }

    /// <summary>Whether the handles are wanted, read straight from the settings every time.</summary>
    public static bool HandlesWanted(PlugIn plugin) { return Stored(plugin, "PanelHandlesUp", true); }

    /// <summary>Whether the spacing lock is wanted, read straight from the settings every time.</summary>
    public static bool SpacingLockWanted(PlugIn plugin) { return Stored(plugin, "PanelSpacingLocked", true); }

    /// <summary>
    /// One user preference, or its default if it has never been set or will not read.
    /// </summary>
    static bool Stored(PlugIn plugin, string key, bool fallback)
    {
      // Any exception from the settings store is swallowed here, so a preference that won't read
      // gives the fallback instead of failing the caller.
      try
      {
        PersistentSettings s = plugin?.Settings;
        if (s != null && s.TryGetBool(key, out bool value)) { return value; }
      }
      catch { }
      // Reached when the plugin or its settings are null, when the key is absent, or when the read
      // threw.
      return fallback;
    }

    public void Save(PlugIn plugin)
    {
      PersistentSettings s = plugin?.Settings;
      if (s == null) { return; }

      try
      {
        // A null key is written as an empty string, so after Save and then Overlay the field holds
        // an empty string rather than null.
        s.SetString("PanelArrangement", ArrangementKey ?? string.Empty);
        s.SetString("PanelItem", ItemKey ?? string.Empty);
        // Every field is written each time, so the stored set always mirrors the whole object,
        // including values the user never changed.
        s.SetDouble("PanelSpacingX", SpacingX);
        s.SetDouble("PanelSpacingY", SpacingY);
        s.SetDouble("PanelScale", Scale);
        s.SetDouble("PanelOffset", Offset);
        s.SetDouble("PanelDepth", Depth);
        s.SetDouble("PanelOrder", Order);
        s.SetDouble("PanelRotationAngle", RotationAngle);
        s.SetDouble("PanelAttractorScaleX", AttractorScaleX);
        s.SetDouble("PanelAttractorScaleY", AttractorScaleY);
        s.SetDouble("PanelAttractorScaleZ", AttractorScaleZ);
        s.SetDouble("PanelAttractorReach", AttractorReach);
        s.SetInteger("PanelRotation", RotationIndex);
        s.SetBool("PanelKeepInside", KeepInside);
        s.SetBool("PanelFillGaps", FillGaps);
        s.SetBool("PanelSizeToFit", SizeToFit);
        s.SetBool("PanelDeform", Deform);
        s.SetBool("PanelAutoDetect", AutoDetect);
        s.SetBool("PanelSpacingLocked", SpacingLocked);
        s.SetBool("PanelAttractorLocked", AttractorLocked);
        s.SetBool("PanelValuesExpanded", ValuesExpanded);
        s.SetBool("PanelHandlesUp", HandlesUp);
      }
      catch { }
    }

    /// <summary>One crowd's worth of all this.</summary>
    public CrowdData AsCrowdData(PackMode mode, RotationMode rotation, double wrapTolerance)
    {
      // Only the arrangement values are copied. SpacingLocked, AutoDetect, ValuesExpanded,
      // HandlesUp and RotationIndex are not carried over, and the rotation comes from the caller's
      // RotationMode instead. RegionSeed starts Unset, the same value a SideChoice holds when no
      // side was picked.
      return new CrowdData
      {
        ItemKey = ItemKey,
        ArrangementKey = ArrangementKey,
        Mode = mode,
        Rotation = rotation,
        SpacingX = SpacingX,
        SpacingY = SpacingY,
        Scale = Scale,
        Offset = Offset,
        Depth = Depth,
        Order = Order,
        RotationAngle = RotationAngle,
        AttractorScaleX = AttractorScaleX,
        AttractorScaleY = AttractorScaleY,
        AttractorScaleZ = AttractorScaleZ,
        AttractorReach = AttractorReach,
        AttractorLocked = AttractorLocked,
        KeepInside = KeepInside,
        FillGaps = FillGaps,
        SizeToFit = SizeToFit,
        Deform = Deform,
        WrapTolerance = wrapTolerance,
        RegionSeed = Point3d.Unset
      };
    }
  }
}
