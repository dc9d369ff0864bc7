using CrowdControl.Arrangement;
using CrowdControl.Library;
using CrowdControl.Population;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace CrowdControl.Tests;

public class PopulatorTests
{
    [Fact]
    public void AClosedCurveFillsWithBlockInstancesThatOneUndoTakesAway()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".3dm");
        var model = new File3dm();
        model.Objects.AddBrep(new Box(Plane.WorldXY, new Interval(-0.5, 0.5), new Interval(-0.5, 0.5), new Interval(0, 1)).ToBrep());
        model.Write(path, new File3dmWriteOptions());
        var item = new LibraryItem(path, "Test::Block");
        var doc = RhinoDoc.New();
        var region = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 6, 0), new Point3d(0, 6, 0), new Point3d(0, 0, 0) });

        var result = Populator.Populate(doc, region, item, ArrangementChoice.Resolve(ArrangementPattern.Grid, ArrangementFit.Flat),
            new PopulateOptions { SpacingX = 1, SpacingY = 1 });
        File.Delete(path);

        Assert.True(result.Ok, result.Error);
        var block = doc.InstanceDefinitions.Find("CrowdControl_Test::Block");
        var layer = doc.Layers.FindByFullPath("Crowd Control", -1);
        Assert.Equal(result.Ids.OrderBy(id => id), block.GetReferences(0).Select(o => o.Id).OrderBy(id => id));
        Assert.Equal(result.Ids.OrderBy(id => id), CrowdStore.FindMembers(doc, result.CrowdId).OrderBy(id => id));
        foreach (var id in result.Ids)
        {
            var member = doc.Objects.FindId(id);
            Assert.Equal(layer, member.Attributes.LayerIndex);
            var box = member.Geometry.GetBoundingBox(true);
            Assert.True(box.Min.X > -1e-6 && box.Min.Y > -1e-6 && box.Max.X < 10 + 1e-6 && box.Max.Y < 6 + 1e-6);
        }

        Assert.True(doc.Undo());
        Assert.Empty(CrowdStore.FindMembers(doc, result.CrowdId));
        Assert.Empty(doc.Objects);
        Assert.NotNull(doc.InstanceDefinitions.Find("CrowdControl_Test::Block"));
    }
}
