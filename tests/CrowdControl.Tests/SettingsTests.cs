/*
 * Checks that settings written through one plugin instance are read back by a new one. The first
 * test saves a fully filled CrowdSettings and overlays it onto a fresh object. The second test
 * changes control preferences on one instance and reads them from another. The AppData collection
 * keeps these tests from running in parallel with others in that collection.
 */
using CrowdControl.UI;
using Xunit;

namespace CrowdControl.Tests;

[Collection("AppData")]
public class SettingsTests
{
    [Fact]
    public void PanelSettingsSurviveAReload()
    {
        var saved = new CrowdSettings
        {
            ArrangementKey = "Pack:Grid", ItemKey = "Solids::Cube", SpacingX = 1.25, SpacingY = 0.1 + 0.2, Scale = 2,
            Offset = -0.5, Depth = 3, Order = 0.75, RotationAngle = 30, AttractorScaleX = 0.5, AttractorScaleY = 1.5,
            AttractorScaleZ = 2.5, AttractorReach = 12, RotationIndex = 1, KeepInside = true, FillGaps = true,
            Deform = true, AutoDetect = true, AttractorLocked = true, ValuesExpanded = true,
        };
        saved.Save(new CrowdControlPlugin());

        // These flags are true here but unset in saved, so Overlay must overwrite them for the two
        // objects to match.
        var loaded = new CrowdSettings { SizeToFit = true, SpacingLocked = true, HandlesUp = true };
        loaded.Overlay(new CrowdControlPlugin());
        Assert.Equivalent(saved, loaded, strict: true);
    }

    [Fact]
    public void ControlPreferencesSurviveAReload()
    {
        var colour = System.Drawing.Color.FromArgb(200, 10, 20, 30);
        var before = new CrowdControlPlugin().ControlSettings;
        before.SetColour(ControlHandle.Rotation, colour);
        before.SetStep(ControlHandle.SpacingX, 0.25);
        before.PathOpacity = 40;

        // Nothing calls a save method, so the setters above must store the values for a second
        // plugin instance to see them.
        var after = new CrowdControlPlugin().ControlSettings;
        Assert.Equal(colour.ToArgb(), after.Colour(ControlHandle.Rotation).ToArgb());
        Assert.Equal(0.25, after.Step(ControlHandle.SpacingX));
        Assert.Equal(40, after.PathOpacity);
    }
}
