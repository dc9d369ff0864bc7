/*
 * Carries the panel's settings between sessions. ReadPreferences copies the fields into a
 * CrowdSettings. ApplyPreferences pushes one back through ApplyArrangementSettings and then sets
 * the panel-only toggles, and WatchPreferences saves a fresh copy whenever a field is committed or
 * a choice changes. _loading and _adopting hold off saving while code is setting values, so a load
 * does not write back settings that are only partly applied.
 */
using System;
using Eto.Forms;
using CrowdControl.Arrangement;

namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    // --- What was last set, carried between runs ------------------------------

    CrowdSettings ReadPreferences()
    {
      // Indeterminate boxes are read the way the panel uses them: Keep inside, Auto-detect and
      // handles as on, the rest as off.
      return new CrowdSettings
      {
        ArrangementKey = CurrentArrangement.Key,
        ItemKey = SelectedItem?.Key,
        SpacingX = _spacingX.Value,
        SpacingY = _spacingY.Value,
        Scale = _scale.Value,
        Offset = _offset.Value,
        Depth = _depth.Value,
        Order = _order.Value,
        RotationAngle = _rotationAngle.Value,
        AttractorScaleX = _attractorScaleX.Value,
        AttractorScaleY = _attractorScaleY.Value,
        AttractorScaleZ = _attractorScaleZ.Value,
        AttractorReach = _attractorReach.Value,
        RotationIndex = Math.Max(0, _rotationMode.SelectedIndex),
        KeepInside = _keepInside.Checked != false,
        FillGaps = _fillGaps.Checked == true,
        SizeToFit = _sizeToFit.Checked == true,
        Deform = _deform.Checked == true,
        AutoDetect = _autoDetect.Checked != false,
        SpacingLocked = _spacingLock.Checked,
        AttractorLocked = _attractorLock.Checked,
        ValuesExpanded = _valuesSection.Expanded,
        HandlesUp = _showControls.Checked != false,
      };
    }

    void ApplyPreferences(CrowdSettings preferences)
    {
      if (preferences == null) return;
      // Held across the whole apply, so none of the field changes it makes saves preferences.
      _adopting++;
      try
      {
        // The stored index is clamped into RotationModes, so 5 gives Random and -1 gives Fixed.
        var rotation = RotationModes[Math.Min(Math.Max(preferences.RotationIndex, 0), RotationModes.Length - 1)];
        // Stored values reach the fields by the same path as a crowd's record, using the current
        // pattern's pack mode and the document tolerance.
        ApplyArrangementSettings(preferences.AsCrowdData(ArrangementChoice.ToPackMode(_currentPattern), rotation, DocumentTolerance()));
        _loading = true;
        try
        {
          _autoDetect.Checked = preferences.AutoDetect;
          _spacingLock.Checked = preferences.SpacingLocked;
          _attractorLock.Checked = preferences.AttractorLocked;
          _valuesSection.Expanded = preferences.ValuesExpanded;
          _showControls.Checked = preferences.HandlesUp;
          SelectByKey(preferences.ItemKey);
        }
        finally
        {
          _loading = false;
        }
        // The loaded spacings become the locked ratio.
        RememberSpacingRatio();
        UpdateEnabled();
      }
      finally
      {
        _adopting--;
      }
    }

    void RememberPreferences()
    {
      // Saves nothing while code is setting values.
      if (_loading || _adopting > 0) return;
      ReadPreferences().Save(CrowdControlPlugin.Instance);
    }

    // Every setting the user changes is written back as it changes.
    void WatchPreferences()
    {
      // Number fields save when their value is committed; toggles, drop-downs, the values section
      // and the tree selection save when they change.
      foreach (var field in new[] { _spacingX, _spacingY, _scale, _offset, _depth, _order, _rotationAngle, _attractorScaleX, _attractorScaleY, _attractorScaleZ, _attractorReach })
        field.ValueCommitted += (s, e) => RememberPreferences();
      foreach (var box in new CheckBox[] { _keepInside, _fillGaps, _sizeToFit, _deform, _autoDetect, _showControls })
        box.CheckedChanged += (s, e) => RememberPreferences();
      _spacingLock.CheckedChanged += (s, e) => RememberPreferences();
      _attractorLock.CheckedChanged += (s, e) => RememberPreferences();
      _rotationMode.SelectedIndexChanged += (s, e) => RememberPreferences();
      _pattern.SelectedIndexChanged += (s, e) => RememberPreferences();
      _fit.SelectedIndexChanged += (s, e) => RememberPreferences();
      _valuesSection.ExpandedChanged += (s, e) => RememberPreferences();
      _tree.SelectedItemChanged += (s, e) => RememberPreferences();
    }
  }
}
