using Xunit;
using static CrowdControl.Tests.ProgramTests;

namespace CrowdControl.Tests;

// Issue 16: the library's jobs, typed into the program as a user would type them.
public class LibraryJobTests
{
    // Selecting a folder disables Populate, an item enables it.
    [Fact]
    public void SelectingAnItemEnablesPopulateAndAFolderDisablesIt()
    {
        var output = Run(Plan, "CrowdControl", "SelName Rectangle", "Tree Solids", "Panel", "Tree Cube", "Panel");
        Assert.Contains("[Populate] (disabled)", Before(output, "Tree Cube"));
        Assert.Contains("[Populate]  [Update]", After(output, "Panel"));
    }

    // Folder… adopts another folder and keeps it as LibraryFolder; New sub-folder… makes a folder inside
    // the selected one and selects it; Refresh shows a model dropped into the library.
    [Fact]
    public void FolderAdoptsAnotherFolderWhereNewSubFolderAndRefreshWork()
    {
        var library = Path.Combine(AppData.Folder, Guid.NewGuid().ToString());
        var output = Run(Plan, "CrowdControl", "Click Folder…", library, "Tree Solids", "Menu New sub-folder…", "Trees",
            "Save " + Path.Combine(library, "Dropped.3dm"), "Click Refresh", "Panel");
        Assert.Matches(@"(?m)^[> ] +Dropped$", output);
        Assert.Contains(">   Trees  (0)", output);
        Assert.Equal(library, (string)Settings()["LibraryFolder"]);
    }
}
