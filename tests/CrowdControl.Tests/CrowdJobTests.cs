using Xunit;
using static CrowdControl.Tests.ProgramTests;

namespace CrowdControl.Tests;

// Issue 16: the panel taking up and letting go of crowds, typed into the program as a user would type them.
public class CrowdJobTests
{
    // Selecting a member adopts its crowd into the panel: its item and Update come back.
    [Fact]
    public void SelectingAMemberAdoptsItsCrowd()
    {
        var output = Run(Plan, [.. Populate, "SelNone", "SelName Circle", "Tree Pyramid", "What", "Panel", "SelNone", "SelId {member}", "Panel"]);
        Assert.Contains("[Update] (disabled)", Before(output, "SelNone"));
        var adopted = After(output, "SelId");
        Assert.Contains(">   Cube", adopted);
        Assert.Contains("[Populate]  [Update]", adopted);
    }

    // Deleting all the members lets the crowd go: Update is disabled again.
    [Fact]
    public void DeletingAllMembersLetsTheCrowdGo()
    {
        var output = Run(Plan, [.. Populate, "What", "SelNone", "SelId {members}", "Delete", "Panel"]);
        Assert.Contains("[Update] (disabled)", After(output, "Delete"));
    }
}
