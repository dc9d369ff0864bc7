/*
 * Tests CrowdStore against headless documents: a full record saved and loaded back matches the
 * original, a region curve set to null stays null after a second save, and Sweep forgets a crowd
 * once no member of it is left. Each test makes a document of its own.
 */
using CrowdControl.Arrangement;
using CrowdControl.Population;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CrowdControl.Tests;

public class CrowdStoreTests
{
    [Fact]
    public void ARecordLoadsBackAsSaved()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        // Every field gets a value other than its default, so a field that Save or Load drops
        // fails the strict comparison below.
        var saved = new CrowdData
        {
            CrowdId = Guid.NewGuid(), ItemKey = "Solids::Cube", ArrangementKey = "Pack:Grid", Mode = PackMode.Grid,
            SpacingX = 1.5, SpacingY = 0.1 + 0.2, Scale = 2, Offset = -0.25, Depth = 3, RowDirection = new Vector3d(1, 1, 0),
            RegionSeed = new Point3d(1, 2, 0), ControlAnchor = new Point3d(0.9, 0.8, 0), GuideId = Guid.NewGuid(),
            BaseId = Guid.NewGuid(), RegionId = Guid.NewGuid(), Rotation = RotationMode.Random, RotationAngle = 45, Seed = 7,
            KeepInside = false, Order = 2, FillGaps = true, SizeToFit = true, RegionFaces = new() { 0, 2 },
            AttractorRefs = new() { new AttractorRef(Guid.NewGuid()), new AttractorRef(Guid.NewGuid(), ComponentIndexType.BrepEdge, 3) },
            AttractorScaleX = 0.5, AttractorScaleY = 1.5, AttractorScaleZ = 2, AttractorLocked = false, AttractorReach = 4,
            Deform = true, WrapTolerance = 0.01, RegionUnlinked = true,
            RegionCurve = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 5, 0), new Point3d(0, 0, 0) }),
            GuideCurve = new LineCurve(new Point3d(0, 0, 0), new Point3d(3, 4, 0)),
        };
        CrowdStore.Save(doc, saved);

        var loaded = CrowdStore.Load(doc, saved.CrowdId);
        // Separate curve instances would not compare as equal, so the curves are compared by their
        // JSON and then set to null on both sides before Assert.Equivalent checks the rest.
        Assert.Equal(saved.RegionCurve.ToJSON(null), loaded.RegionCurve.ToJSON(null));
        Assert.Equal(saved.GuideCurve.ToJSON(null), loaded.GuideCurve.ToJSON(null));
        saved.RegionCurve = saved.GuideCurve = loaded.RegionCurve = loaded.GuideCurve = null;
        Assert.Equivalent(saved, loaded, strict: true);
    }

    [Fact]
    public void ARegionCurveTakenAwayStaysAwayWhenSavedAgain()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        var data = new CrowdData { CrowdId = Guid.NewGuid(), ItemKey = "Cube", RegionCurve = new LineCurve(Point3d.Origin, new Point3d(3, 4, 0)) };
        CrowdStore.Save(doc, data);
        data.RegionCurve = null;
        // The second save has a null curve and must remove the stored one rather than keep it.
        CrowdStore.Save(doc, data);

        Assert.Null(CrowdStore.Load(doc, data.CrowdId).RegionCurve);
    }

    [Fact]
    public void SweepForgetsACrowdWhoseMembersAreGone()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        // Saves a record and adds one point member tagged with its crowd id under CrowdKey, hidden
        // or shown as asked.
        Guid Crowd(bool hidden, out Guid member)
        {
            var data = new CrowdData { CrowdId = Guid.NewGuid(), ItemKey = "Cube" };
            CrowdStore.Save(doc, data);
            var attributes = new ObjectAttributes { Visible = !hidden };
            attributes.SetUserString(CrowdStore.CrowdKey, data.CrowdId.ToString());
            member = doc.Objects.Add(new Point(Point3d.Origin), attributes);
            return data.CrowdId;
        }
        var kept = Crowd(true, out _);
        var gone = Crowd(false, out var member);
        doc.Objects.Delete(member, true);

        // A hidden member still counts as present, so only the crowd whose member was deleted is
        // swept, and Sweep returns 1.
        Assert.Equal(1, CrowdStore.Sweep(doc));
        Assert.Equal(new[] { kept }, CrowdStore.All(doc));
        Assert.Null(CrowdStore.Load(doc, gone));
    }
}
