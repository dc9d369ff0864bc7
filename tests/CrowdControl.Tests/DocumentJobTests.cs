using System.Text.RegularExpressions;
using Xunit;
using static CrowdControl.Tests.ProgramTests;

namespace CrowdControl.Tests;

// Issue 16: what the plug-in does by itself when the document changes, typed into the program as a user would type it.
public class DocumentJobTests
{
    // The panel follows the selection from one crowd to another, with its item and pattern.
    [Fact]
    public void ThePanelFollowsTheSelection()
    {
        var output = Run(Plan, "CrowdControl", "SelName Rectangle", "Tree Cube", "Choose Pattern Hex", "Click Populate", "What",
            "SelNone", "SelName Circle", "Tree Pyramid", "Choose Pattern Grid", "Click Populate", "SelNone", "SelId {member}", "Panel");
        Assert.Contains(">   Cube", After(output, "Panel"));
        Assert.Contains("Pattern  Hex v", After(output, "Panel"));
    }

    // With the panel closed, moving the region rebuilds the crowd where it went.
    [Fact]
    public void MovingTheRegionWithThePanelClosedRebuildsTheCrowd()
    {
        var output = Run(Plan, [.. Populate, "CrowdControl", "SelName Rectangle", "Move 0,20,0", "What"]);
        Assert.Matches(@"Crowd Control: Updated \d+ × 'Cube'\. Followed what it was built on\.", output);
        Assert.All(Members(output), m => Assert.True(m.MinY > 19.9));
    }

    // A new texture mapping on the base lays a UV crowd out again.
    [Fact]
    public void AMappingChangeRebuildsAUvCrowd()
    {
        var output = Run(Path.Combine(Models, "mesh.3dm"),
            "CrowdControl", "SelName Terrain", "Tree Cube", "Choose Fit UV", "Click Populate", "What", "Mapping Terrain sphere", "What");
        Assert.NotEmpty(Members(output));
        Assert.NotEqual(Members(Before(output, "Mapping")).Count, Members(output).Count);
    }

    // Deleting a member keeps the crowd: Update fills it again, under the same crowd.
    [Fact]
    public void DeletingSomeMembersKeepsTheCrowd()
    {
        var output = Run(Plan, [.. Populate, "What", "SelNone", "SelId {member}", "Delete", "Click Update", "What"]);
        var before = Members(Before(output, "SelNone"));
        Assert.Equal(before.Count, Members(output).Count);
        Assert.All(Members(output), m => Assert.Equal(before[0].Crowd, m.Crowd));
    }

    // A block edit asks; Update writes the library object, closing the question keeps the edit in the
    // document, New library object… saves the edit as a new object that the crowd then uses.
    [Fact]
    public void ABlockEditAsksAndEachAnswerIsCarriedOut()
    {
        const string edit = "BlockEdit CrowdControl_Solids::Cube 0,0,1";
        var output = Run(Plan, [.. Populate, edit, "Update 'Cube'", edit, "Esc", "Panel", edit, "New library object…", "", "Panel"]);
        Assert.Contains("Block edit kept in this document only — library 'Cube' unchanged.", Before(output, "BlockEdit"));
        Assert.Contains("Saved as 'Cube 01'; this crowd now uses it.", After(output, "Panel"));
        // The library's cube was raised once, by Update, and not by the edit kept in the document.
        var cube = File.ReadAllText(Path.Combine(Folder, "McNeel", "Rhinoceros", "CrowdControl", "Library", "Solids", "Cube.3dm"));
        Assert.Equal("1", Regex.Match(cube, @"""points"":\[\[[^,]+,[^,]+,([^,]+),").Groups[1].Value);
    }
}
