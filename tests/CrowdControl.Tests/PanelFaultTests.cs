/*
 * Drives the program with scripted lines on two models. One model is written to a temp file with a
 * sphere and a box; each gets a crowd, and a member of the sphere's crowd is then selected. The
 * other test sets a guide, deletes it and extracts it again.
 */
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace CrowdControl.Tests;

// Issue 15: the panel's faults, typed into the program as a user would.
public class PanelFaultTests
{
    [Fact]
    public void SelectingAMemberOfACrowdOnAnotherBaseOnlyEditsIt()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".3dm");
        var model = new File3dm();
        // The sphere sits at x = 20, clear of the 4 × 3 × 2 box at the origin.
        model.Objects.Add(Brep.CreateFromRevSurface(RevSurface.CreateFromSphere(new Sphere(new Point3d(20, 0, 0), 2)), false, false), new ObjectAttributes { Name = "Sphere" });
        model.Objects.Add(new Box(Plane.WorldXY, new Interval(0, 4), new Interval(0, 3), new Interval(0, 2)).ToBrep(), new ObjectAttributes { Name = "Box" });
        model.Write(path, new File3dmWriteOptions());

        // {member} resolves from the last What, which ran before the box was populated, so it
        // names a member of the sphere's crowd. Wait 500 gives delayed work time to run before the
        // panel is read.
        var output = ProgramTests.Run(path, "CrowdControl", "SelName Sphere", "Tree Cube", "Click Populate", "SelNone", "What",
            "SelName Box", "Click Populate", "SelNone", "SelId {member}", "Wait 500", "Panel");
        // The file is removed before the asserts run.
        File.Delete(path);
        var panel = ProgramTests.After(output, "Panel");
        Assert.Matches(@"Editing crowd of \d+ × 'Cube'\.", panel);
        Assert.DoesNotContain("Updated", panel);
    }

    [Fact]
    public void ExtractPutsBackADeletedGuide()
    {
        var output = ProgramTests.Run(ProgramTests.Plan, "CrowdControl", "SelName Rectangle", "Tree Cube",
            "SelNone", "Check Values on", "Click Guide Set", "Guide", "Click Populate", "SelName Guide", "Delete", "Click Guide Extract", "What");
        // The restored curve should span x from 0 to 10, the rectangle's width, at z = 0.
        Assert.Matches(@"\n \S+ - NurbsCurve layer=Default box=0,-3.577,0\.\.10,-2.423,0", ProgramTests.After(output, "What"));
    }
}
