/*
 * ValueBridge lets the viewport handles read and write the panel's number fields through
 * ICrowdValues, mapping each handle to its field and passing gesture start and end to TrackLive
 * and CommitLive.
 */
namespace CrowdControl.UI
{
  public partial class CrowdControlPanel
  {
    // What the viewport handles read and write: the panel's own value fields.
    sealed class ValueBridge : ICrowdValues
    {
      readonly CrowdControlPanel _panel;

      public ValueBridge(CrowdControlPanel panel)
      {
        _panel = panel;
      }

      NumberBox Field(ControlHandle handle)
      {
        switch (handle)
        {
          case ControlHandle.SpacingX: return _panel._spacingX;
          case ControlHandle.SpacingY: return _panel._spacingY;
          case ControlHandle.Offset: return _panel._offset;
          case ControlHandle.Scale: return _panel._scale;
          case ControlHandle.Depth: return _panel._depth;
          // Any other handle, Rotation included, maps to the rotation angle field.
          default: return _panel._rotationAngle;
        }
      }

      public double Get(ControlHandle handle) => Field(handle).Value;

      public double Step(ControlHandle handle) => Field(handle).Increment;

      public void SetStep(ControlHandle handle, double step) => Field(handle).Increment = step;

      public void Set(ControlHandle handle, double value, bool live)
      {
        var field = Field(handle);
        // A value is snapped to the handle's range and the field's step before it is written.
        value = ControlSettings.Range(handle).Snap(value, field.Increment);
        field.Value = value;
        // During a live drag the locked spacing partner is left alone; only a final, non-live set
        // pulls it along.
        if (!live) _panel.MatchLockedSpacing(handle);
      }

      public void Track(ControlHandle handle) => _panel.TrackLive(handle);

      public void Commit(ControlHandle handle) => _panel.CommitLive(handle);
    }
  }
}
