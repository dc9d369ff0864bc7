/*
 * Drives the program with scripted lines through number-field keys and spinners, Escape during a
 * deform, paste then undo, and an empty item name. Each test runs its own lines and reads the text
 * output.
 */
using System.Text.RegularExpressions;
using Xunit;
using static CrowdControl.Tests.ProgramTests;

namespace CrowdControl.Tests;

// Issue 13: keys and spinners in number fields, Escape while the plug-in is busy, Paste and an empty answer.
public class ProgramKeysTests
{
    [Fact]
    public void NumberFieldsTakeKeysSpinnersAndTheStepMenu()
    {
        // The expected final Scale of 1.85 depends on every step below in this exact order;
        // changing one step changes it.
        var output = Run(Plan, [.. Populate, "Check Values on", "Text Scale 0.5", "Key Scale Escape", "Key Scale Up",
            "Spin Scale drag40", "RightClick Scale field", "Menu 0.5", "Spin Scale down",
            "RightClick Scale spinner", "Menu Custom", "0.25", "OK", "Spin Scale up", "Panel"]);
        Assert.Matches(@"Updated \d+ × 'Cube'\.", output);
        Assert.Contains("Scale  |1.85|", After(output, "Panel"));
    }

    [Fact]
    public void EscapeStopsADeformAndLeavesTheCrowd()
    {
        // A Scale of 3 is set before populating so that the deform turned on afterwards has work
        // to stop.
        var output = Run(Sphere, "CrowdControl", "SelName Ring", "Tree Cube", "Check Values on", "Type Scale 3", "Click Populate",
            "Check Deform to surface on", "OK", "Esc", "Panel", "What");
        Assert.Contains("Stopped — the crowd is unchanged.", output);
        Assert.Contains("[ ] Deform to surface", output);
        // Every crowd member is still a block instance, so the stopped deform left nothing behind.
        Assert.All(Regex.Matches(After(output, "What"), ".* CrowdControl_Crowd=.*"),
            m => Assert.Contains(" block ", m.Value));
    }

    [Fact]
    public void APastedMemberIsNotedAndUndoTakesItAway()
    {
        var output = Run(Plan, [.. Populate, "SelNone", "What", "SelId {member}", "Paste", "Undo", "What"]);
        Assert.Contains("Crowd Control: those members belong to the same crowd as the ones they were copied from", output);
        // After Undo, the member count matches the count listed before Paste.
        Assert.Equal(Members(Before(output, "Paste")).Count, Members(output).Count);
    }

    [Fact]
    public void AnEmptyNameIsRefused()
    {
        // The two quote marks are typed as the answer, which gives an empty name.
        var output = Run(Plan, "CrowdControl", "SelName Rectangle", "Click Add selection", "\"\"", "Panel");
        Assert.Contains("Could not add: Invalid item name.", output);
        Assert.DoesNotContain("Added '", output);
    }
}
