/*
 * Calls Populator.Populate directly on new documents. Each call writes the item to a temp model of
 * its own, wraps it as a LibraryItem keyed "Test::Block", and resolves the arrangement from
 * pattern and fit. The tests then check the block definition, the layer, the members recorded by
 * CrowdStore, the members' bounds and undo, and how region faces on a base object are filled or
 * refused.
 */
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
    /// <summary>
    /// Closed 10 × 6 polyline with one corner at the origin.
    /// </summary>
    static readonly Curve Rectangle = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 6, 0), new Point3d(0, 6, 0), new Point3d(0, 0, 0) });

    // Populates with a unit cube (or the item given) written to a model of its own.
    static PopulateResult Populate(RhinoDoc doc, Curve region, ArrangementPattern pattern, PopulateOptions options, Brep item = null, ArrangementFit fit = ArrangementFit.Flat)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".3dm");
        var model = new File3dm();
        // The default item is a unit cube centred on x and y and standing on z = 0.
        model.Objects.AddBrep(item ?? new Box(Plane.WorldXY, new Interval(-0.5, 0.5), new Interval(-0.5, 0.5), new Interval(0, 1)).ToBrep());
        model.Write(path, new File3dmWriteOptions());
        // The block definition takes this key with a "CrowdControl_" prefix, as the lookup below
        // shows.
        var result = Populator.Populate(doc, region, new LibraryItem(path, "Test::Block"), ArrangementChoice.Resolve(pattern, fit), options);
        // The file is deleted as soon as Populate returns, so the crowd must not need it
        // afterwards.
        File.Delete(path);
        return result;
    }

    [Fact]
    public void AClosedCurveFillsWithBlockInstancesThatOneUndoTakesAway()
    {
        var doc = RhinoDoc.New();
        var result = Populate(doc, Rectangle, ArrangementPattern.Grid, new PopulateOptions { SpacingX = 1, SpacingY = 1 });

        Assert.True(result.Ok, result.Error);
        var block = doc.InstanceDefinitions.Find("CrowdControl_Test::Block");
        var layer = doc.Layers.FindByFullPath("Crowd Control", -1);
        // Block references, CrowdStore members and result ids must be the same set; sorting makes
        // the order irrelevant.
        Assert.Equal(result.Ids.OrderBy(id => id), block.GetReferences(0).Select(o => o.Id).OrderBy(id => id));
        Assert.Equal(result.Ids.OrderBy(id => id), CrowdStore.FindMembers(doc, result.CrowdId).OrderBy(id => id));
        foreach (var id in result.Ids)
        {
            var member = doc.Objects.FindId(id);
            Assert.Equal(layer, member.Attributes.LayerIndex);
            var box = member.Geometry.GetBoundingBox(true);
            // Every member's box stays within the 10 × 6 rectangle, to 1e-6.
            Assert.True(box.Min.X > -1e-6 && box.Min.Y > -1e-6 && box.Max.X < 10 + 1e-6 && box.Max.Y < 6 + 1e-6);
        }

        // A single Undo removes every member and its crowd record, yet the block definition stays
        // in the document.
        Assert.True(doc.Undo());
        Assert.Empty(CrowdStore.FindMembers(doc, result.CrowdId));
        Assert.Empty(doc.Objects);
        Assert.NotNull(doc.InstanceDefinitions.Find("CrowdControl_Test::Block"));
    }

    // An open flat sheet covers its footprint once, so a square one is as boxy as the cube: hex rows as far apart.
    [Fact]
    public void AFlatSquareSheetPacksAsTheCubeDoes()
    {
        var doc = RhinoDoc.New();
        var square = new PolylineCurve(new[] { new Point3d(-0.5, -0.5, 0), new Point3d(0.5, -0.5, 0), new Point3d(0.5, 0.5, 0), new Point3d(-0.5, 0.5, 0), new Point3d(-0.5, -0.5, 0) });
        // Both populates run in the same document with default options, so only the item differs.
        int cubes = Populate(doc, Rectangle, ArrangementPattern.Hex, new PopulateOptions()).Ids.Count;
        // A 1 × 1 flat sheet, the cube's footprint.
        var sheets = Populate(doc, Rectangle, ArrangementPattern.Hex, new PopulateOptions(), Brep.CreatePlanarBreps(square, 1e-6)[0]);
        Assert.True(sheets.Ok, sheets.Error);
        Assert.Equal(cubes, sheets.Ids.Count);
    }

    // Issue 15: Flat on chosen faces lays its lattice over them and drapes it onto them.
    [Fact]
    public void FlatOnTheTopFaceOfABoxFillsItAsARectangleIsFilled()
    {
        var doc = RhinoDoc.New();
        var box = doc.Objects.FindId(doc.Objects.Add(new Box(Plane.WorldXY, new Interval(0, 10), new Interval(0, 6), new Interval(0, 4)).ToBrep(), null));
        foreach (var pattern in new[] { ArrangementPattern.Hex, ArrangementPattern.Grid, ArrangementPattern.Brick })
        {
            // RegionFaces is given with no region curve; the members are expected on z = 4, so
            // face 1 is taken as the top.
            var faces = Populate(doc, null, pattern, new PopulateOptions { SpacingX = 1, SpacingY = 1, Base = BaseSurface.FromObject(box), RegionFaces = new[] { 1 } });
            int flat = Populate(doc, Rectangle, pattern, new PopulateOptions { SpacingX = 1, SpacingY = 1 }).Ids.Count;
            Assert.True(faces.Ok, faces.Error);
            // Draping may gain or lose up to two members against the flat fill.
            Assert.InRange(faces.Ids.Count, flat - 2, flat + 2);
            Assert.All(faces.Ids.Select(id => doc.Objects.FindId(id).Geometry.GetBoundingBox(true)),
                b => Assert.True(Math.Abs(b.Min.Z - 4) < 1e-6 && b.Min.X > -1e-6 && b.Min.Y > -1e-6 && b.Max.X < 10 + 1e-6 && b.Max.Y < 6 + 1e-6, $"{b}"));
        }
    }

    // A UV fit on faces the box no longer has says so, rather than covering the whole box.
    [Fact]
    public void UvOnFacesTheBoxNoLongerHasFailsWithTheRegionsError()
    {
        var doc = RhinoDoc.New();
        var box = doc.Objects.FindId(doc.Objects.Add(new Box(Plane.WorldXY, new Interval(0, 10), new Interval(0, 6), new Interval(0, 4)).ToBrep(), null));
        // A box brep has six faces, 0 to 5, so face 6 does not exist.
        var result = Populate(doc, null, ArrangementPattern.Grid,
            new PopulateOptions { SpacingX = 1, SpacingY = 1, Base = BaseSurface.FromObject(box), RegionFaces = new[] { 6 }, UseSurfaceUv = true }, fit: ArrangementFit.Uv);
        Assert.False(result.Ok);
        Assert.Contains("no longer part of this object", result.Error);
    }
}
