using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

// The plug-in and the stand-in keep static state (the active document, the panel, the watchers).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrowdControl.Tests;

// Issue 9: the jobs a user does first, typed into the program in-process as a user would type them.
public class ProgramTests
{
    internal static readonly string Models = Path.Combine(Root(), "stubs", "models"), Plan = Path.Combine(Models, "plan.3dm"), Sphere = Path.Combine(Models, "sphere.3dm");
    internal static readonly string[] Populate = { "CrowdControl", "SelName Rectangle", "Tree Cube", "Click Populate" };

    internal static string Root()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "CrowdControl.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    // The application-data folder of the last run: the plug-in's settings and library.
    internal static string Folder { get; private set; }

    // Runs the lines with an application-data folder of their own. "{member}" stands for a crowd
    // member listed by the last What before it, "{members}" for all of them.
    internal static string Run(string model, params string[] lines)
    {
        var folder = Folder = Directory.CreateDirectory(Path.Combine(AppData.Folder, Guid.NewGuid().ToString())).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        var output = new StringWriter();
        try { Rhino.Host.Run(new Script(lines, output), output, model); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData.Folder); }
        return output.ToString();
    }

    sealed class Script(string[] lines, StringWriter output) : TextReader
    {
        int _next;
        public override string ReadLine()
        {
            if (_next >= lines.Length) return null;
            var ids = Members(output.ToString()).Select(m => m.Id).ToList();
            return lines[_next++].Replace("{members}", string.Join(" ", ids)).Replace("{member}", ids.LastOrDefault());
        }
    }

    // The crowd members the last What listed: id, crowd id, kind and box (min x, y, z, max x, y, z).
    internal static List<(string Id, string Crowd, string Kind, double[] Box)> Listed(string output) =>
        Regex.Matches(output[Math.Max(0, output.LastIndexOf("Command: What", StringComparison.Ordinal))..],
                @"^[* ](\S+) \S+ (\S+) .*? box=(\S+)\.\.(\S+) .*CrowdControl_Crowd=(\S+)", RegexOptions.Multiline)
            .Select(m => (m.Groups[1].Value, m.Groups[5].Value, m.Groups[2].Value,
                $"{m.Groups[3]},{m.Groups[4]}".Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()))
            .ToList();

    // The same members by id, crowd id and the lowest Y of its box.
    internal static List<(string Id, string Crowd, double MinY)> Members(string output) =>
        Listed(output).Select(m => (m.Id, m.Crowd, m.Box[1])).ToList();

    // The plug-in's settings file as the last run left it.
    internal static JsonNode Settings() => JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, "StandInHost", "PlugIns", "CrowdControlPlugin.json")));

    internal static string Before(string output, string line) => output[..output.LastIndexOf("Command: " + line, StringComparison.Ordinal)];

    internal static string After(string output, string line) => output[output.LastIndexOf("Command: " + line, StringComparison.Ordinal)..];

    [Fact]
    public void CommandOpensAndClosesThePanel()
    {
        var output = Run(null, "CrowdControl", "Panel", "CrowdControl", "Panel");
        Assert.Contains("CrowdControl loaded: Success", output);
        Assert.Contains("Crowd Control panel opened.", output);
        Assert.Contains("[Populate]", output);
        Assert.Contains("Crowd Control panel closed.", output);
        Assert.EndsWith("No panel is open.", Before(output, "Exit").Trim());
    }

    [Fact]
    public void SelectingAClosedCurveArmsTheRegionAndPopulateFillsIt()
    {
        var saved = Path.Combine(AppData.Folder, Guid.NewGuid() + ".3dm");
        var output = Run(Plan, [.. Populate, "Panel", "What", "Save " + saved]);
        Assert.Contains("Region: closed planar curve ✓ (from selection)", output);
        Assert.Matches(@"Placed \d+ × 'Cube'\.", output);
        Assert.True(Members(output).Count > 1);
        Assert.Single(Members(output).Select(m => m.Crowd).Distinct());
        // Library: what Populate leaves: one block, on the region's layer, and the members in one group.
        Assert.Equal("CrowdControl_Solids::Cube Default",
            Assert.Single(Regex.Matches(output, @" block (\S+) layer=(\S+) .*CrowdControl_Crowd=").Select(m => m.Groups[1] + " " + m.Groups[2]).Distinct()));
        Assert.Matches(@"""groups"":\[\d+\]", Assert.Single(File.ReadLines(saved)
            .Where(l => l.Contains("CrowdControl_Crowd")).Select(l => Regex.Match(l, @"""groups"":\[\d+\]").Value).Distinct()));
    }

    [Fact]
    public void UpdateRebuildsTheCrowdWithAnotherItem()
    {
        var output = Run(Plan, [.. Populate, "What", "Tree Pyramid", "Click Update", "Panel", "What"]);
        Assert.Matches(@"Changed crowd to \d+ × 'Pyramid'\.", output);
        Assert.Equal(Members(Before(output, "Tree Pyramid"))[0].Crowd, Assert.Single(Members(output).Select(m => m.Crowd).Distinct()));
    }

    [Fact]
    public void UndoTakesTheCrowdAway()
    {
        var output = Run(Plan, [.. Populate, "What", "Undo", "What"]);
        Assert.NotEmpty(Members(Before(output, "Undo")));
        Assert.Empty(Members(output));
    }

    [Fact]
    public void ACopiedMemberBecomesACrowdOfItsOwn()
    {
        var output = Run(Plan, [.. Populate, "SelNone", "What", "SelId {member}", "Copy 0,20,0", "What"]);
        Assert.Contains("Crowd Control: the copy is its own crowd now", output);
        Assert.Equal(2, Members(output).Select(m => m.Crowd).Distinct().Count());
    }

    [Fact]
    public void MovingTheRegionRebuildsTheCrowd()
    {
        var output = Run(Plan, [.. Populate, "Panel", "SelName Rectangle", "Move 0,20,0", "Wait 2000", "Panel", "What"]);
        Assert.Matches(@"Updated \d+ × 'Cube'\.", After(output, "Panel"));
        Assert.All(Members(output), m => Assert.True(m.MinY > 19.9));
    }

    [Fact]
    public void FacesPickedByIndexMakeTheRegion()
    {
        var output = Run(Path.Combine(Models, "box.3dm"), "CrowdControl", "SelName Subd 0 1 2", "Panel", "SelName Box 99");
        Assert.Contains("3 faces of a SubD", output);
        Assert.DoesNotContain("selected", After(output, "SelName"));
    }

    [Fact]
    public void DeletingTheMembersTakesTheirBadgeAway()
    {
        var output = Run(Plan, [.. Populate, "CrowdControl", "SelNone", "What", "SelId {member}", "Redraw", "SelId {members}", "Delete", "Redraw"]);
        Assert.Contains("Badge:", Before(output, "SelId"));
        Assert.DoesNotContain("Badge:", After(output, "Redraw"));
    }

    [Fact]
    public void UndoAfterCopyingTheCrowdTakesTheCopiesAway()
    {
        var output = Run(Plan, [.. Populate, "SelNone", "What", "SelId {members}", "Copy 0,10,0", "Undo", "What"]);
        Assert.Equal(Members(Before(output, "SelId")), Members(output));
    }
}
