/*
 * Small building blocks for the panel's layout, and UpdateEnabled, which sets every button's
 * enabled state and visibility from the selected item, the region, the crowd being edited, the
 * rotation mode and the saved curves, then refreshes the arrangement lists and rows.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Geometry;
using CrowdControl.Arrangement;
using CrowdControl.Population;

namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    /// <summary>
    /// Subtracted from the scroller's width in FitWrappingLabels.
    /// </summary>
    const int LayoutInset = 12;           // kept clear beside the wrapping labels

    // --- Building the panel ---------------------------------------------------

    static Label Faint(string text) => new Label
    {
      Text = text,
      VerticalAlignment = VerticalAlignment.Center,
      TextColor = SystemColors.DisabledText,
    };

    static Label SectionLabel(string text) => new Label { Text = text, Font = SystemFonts.Bold() };

    static Control Gap(int height) => new Panel { Height = height };

    static Control Divider() => new Panel { Height = 1, BackgroundColor = SystemColors.DisabledText };

    void UpdateEnabled()
    {
      bool haveItem = SelectedItem != null;
      bool haveRegion = _regionId != Guid.Empty;
      // Populate needs a library object and an armed region; Update needs a library object and a
      // crowd being edited.
      _populateBtn.Enabled = haveItem && haveRegion;
      _updateBtn.Enabled = haveItem && _crowdId != Guid.Empty;
      _clearAttractorBtn.Enabled = _attractorRefs.Count > 0;

      // Random rotation hides the angle and shows Reseed; Fixed does the opposite.
      bool random = CurrentRotation == RotationMode.Random;
      _rotationAngleGroup.Visible = !random;
      _rotationAngleLabel.Visible = !random;
      _reseedBtn.Visible = random;

      RefreshArrangementChoices();
      UpdateArrangementControls();

      bool regionGone = _regionId == Guid.Empty || Doc != null && Doc.Objects.FindId(_regionId) == null;
      // Extract is offered only while the crowd is linked, its region is gone or not armed, and a
      // saved curve exists.
      _extractRegionBtn.Enabled = !_regionUnlinked && regionGone && SavedRegionCurve() != null;
      _unlinkRegionBtn.Text = _regionUnlinked ? "Link" : "Unlink";
      // One button serves as Unlink and Link; it needs a crowd, and either an armed region or an
      // already unlinked state.
      _unlinkRegionBtn.Enabled = _crowdId != Guid.Empty && (_regionUnlinked || _regionId != Guid.Empty);

      bool guideGone = _guideId == Guid.Empty || Doc != null && Doc.Objects.FindId(_guideId) == null;
      // The guide's Extract needs the guide to be gone or unset, and a saved curve.
      _extractGuideBtn.Enabled = guideGone && SavedGuideCurve() != null;
    }

    // The guide curve in the document if it is still there, else the saved copy.
    Curve LiveGuideCurve()
    {
      if (_guideId != Guid.Empty)
      {
        // A guide id that no longer resolves to a curve falls through to the panel's copy.
        if (Doc?.Objects.FindId(_guideId)?.Geometry is Curve live) return live;
      }
      return _guideCurve;
    }

    Curve SavedRegionCurve()
    {
      // The panel's copy first, then the stored crowd record; null without either.
      if (_crowdRegion != null) return _crowdRegion;
      if (_crowdId == Guid.Empty || Doc == null) return null;
      return CrowdStore.Load(Doc, _crowdId)?.RegionCurve;
    }
  }
}
