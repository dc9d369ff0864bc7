/*
 * Exercises LibraryManager on folders under AppData.Folder. The tests cover seeding of the starter
 * library, the size of the starter models, and an item's life from a document selection through
 * folder creation, move, rename and delete. Each test uses a folder name of its own, so the runs
 * do not share items.
 */
using CrowdControl.Library;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CrowdControl.Tests;

[Collection("AppData")]
public class LibraryTests
{
    /// <summary>
    /// SetFolder must succeed; the name picks a sub-folder of AppData.Folder.
    /// </summary>
    static LibraryManager Library(string name)
    {
        var library = new LibraryManager(new CrowdControlPlugin());
        Assert.True(library.SetFolder(Path.Combine(AppData.Folder, name), out _));
        return library;
    }

    [Fact]
    public void TheStarterLibraryIsSeededOnce()
    {
        var library = Library("seeded");
        // A second manager on a fresh plug-in reports the same folder, so the folder choice
        // outlasts the instance.
        Assert.Equal(library.Folder, new LibraryManager(new CrowdControlPlugin()).Folder);
        var cube = library.FindByKey("Solids::Cube");
        File.Delete(cube.FilePath);

        // Seeding does not bring the deleted cube back: 10 starter models minus the cube leaves 9.
        library.EnsureSeeded();
        Assert.Null(library.FindByKey("Solids::Cube"));
        Assert.Equal(9, library.ListAllItems().Count);
    }

    [Fact]
    public void TheStarterModelsReadBackAtUnitSize()
    {
        var folder = Path.Combine(AppData.Folder, "starter");
        DefaultLibrary.Seed(folder);
        var items = Directory.GetFiles(folder, "*.3dm", SearchOption.AllDirectories).Select(f => new LibraryItem(f)).ToList();
        Assert.Equal(10, items.Count);
        foreach (var item in items)
        {
            var size = item.Bounds.Diagonal;
            // Each starter model is 1 on its largest side and rests on z = 0.
            Assert.Equal(1, Math.Max(size.X, Math.Max(size.Y, size.Z)), 6);
            Assert.Equal(0, item.Bounds.Min.Z, 6);
        }
    }

    [Fact]
    public void ASelectionBecomesAnItemToRenameMoveAndDelete()
    {
        var library = Library("managed");
        var doc = RhinoDoc.CreateHeadless(null);
        var box = new Box(Plane.WorldXY, new Interval(0, 2), new Interval(0, 3), new Interval(0, 4)).ToBrep();
        // Only the box is selected; the unselected line must not widen the item's bounds of 2 × 3
        // × 4.
        doc.Objects.FindId(doc.Objects.Add(box, new ObjectAttributes { Name = "Bin" })).Select(true);
        doc.Objects.AddCurve(new LineCurve(Point3d.Origin, new Point3d(9, 9, 9)));

        var item = library.AddSelection(doc, "Bin", out _);
        Assert.Equal(new Vector3d(2, 3, 4), item.Bounds.Diagonal);
        var site = library.CreateFolder(null, "Site", out _);
        var moved = library.MoveItem(item, site, out _);
        // Keys join the folder and the name with "::".
        Assert.Equal("Site::Bin", moved.Key);
        Assert.Equal("Site::Bin 2", library.Rename(moved, "Bin 2", out _).Key);
        var yard = library.RenameFolder(site, "Yard", out _);
        Assert.True(library.Delete(library.FindByKey("Yard::Bin 2"), out _));
        Assert.Null(library.FindByKey("Bin 2"));
        Assert.True(library.DeleteFolder(yard, out _));
        Assert.DoesNotContain(library.BuildTree().Folders, f => f.Name == "Yard");
    }
}
