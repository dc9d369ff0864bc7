// Stands in for the CAD program: loads the plug-in, then runs one typed command per line.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Runtime;
using Rhino.UI;
using Rhino.UI.Headless;

namespace Rhino;

public sealed partial class Host
{
  readonly TextReader _in;
  readonly TextWriter _out;
  readonly bool _echo;
  readonly Dictionary<string, Command> _commands = new(StringComparer.OrdinalIgnoreCase);
  // A line read ahead to see whether it is Esc, kept for the next read.
  string _held;

  Host(TextReader input, TextWriter output)
  {
    _in = input;
    _out = output;
    _echo = input != Console.In || Console.IsInputRedirected;
  }

  // Runs the program on these lines until Exit or the end of input; prompts, messages and answers go
  // to output. The model is opened first, or a new document started.
  public static void Run(TextReader input, TextWriter output, string model)
  {
    var console = Console.Out;
    Console.SetOut(output);
    try { new Host(input, output).Session(model); }
    finally
    {
      HostInput.ReadLine = HostInput.PeekLine = null;
      output.Flush();
      Console.SetOut(console);
    }
  }

  static RhinoDoc Doc => RhinoDoc.ActiveDoc;

  void Session(string model)
  {
    // The user's application-data folder is there on any desktop; the plug-in's library goes in it.
    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify));
    HeadlessPlatform.Start();
    HostInput.ReadLine = () =>
    {
      var line = Next();
      if (_echo && line != null) _out.WriteLine("> " + line);
      return line;
    };
    // A script's next line is there at once; at the console, once the user has started typing it.
    HostInput.PeekLine = () => _held ??= (_echo || Console.KeyAvailable ? _in.ReadLine() : null);
    RhinoDoc.New();
    if (model != null) Open(model);
    Try("Loading the plug-in", LoadPlugIn);
    RhinoApp.RaiseInitialized();
    Idle(500);
    for (string line; (line = Prompt()) != null;)
    {
      line = line.Trim();
      if (line.Length == 0) continue;
      if (line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
      int wait = 500;
      Try(line, () => wait = Do(line));
      Idle(wait);
    }
    // Leaving the program closes its panels and windows, as the CAD program does when it quits.
    Try("Closing the panels", () => { foreach (var panel in Panels.OpenPanels.ToList()) Panels.ClosePanel(panel.GetType()); });
    Try("Closing the windows", () => { foreach (var form in HeadlessPlatform.OpenForms.ToList()) form.Close(); });
  }

  void Try(string what, Action act)
  {
    try { act(); }
    catch (Exception ex) { _out.WriteLine($"{what}: {ex.GetType().Name}: {ex.Message}"); }
  }

  string Prompt()
  {
    _out.Write("Command: ");
    var line = Next();
    if (_echo || line == null) _out.WriteLine(line ?? "Exit");
    return line;
  }

  string Next()
  {
    var line = _held ?? _in.ReadLine();
    _held = null;
    return line;
  }

  // The plug-in's assembly beside the program, its PlugIn class and its Command classes, made as the
  // CAD program makes them.
  void LoadPlugIn()
  {
    var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "CrowdControl")
      ?? Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CrowdControl.dll"));
    var types = asm.GetTypes().Where(t => !t.IsAbstract).ToList();
    var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(PlugIn))));
    foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Command))))
    {
      var command = (Command)Activator.CreateInstance(t);
      _commands[command.EnglishName] = command;
    }
    string error = "";
    var loaded = plugIn.Load(ref error);
    _out.WriteLine($"{asm.GetName().Name} loaded: {loaded}{(string.IsNullOrEmpty(error) ? "" : " " + error)}.");
  }

  // Raises Idle for this long and runs the platform's queued work and timers between.
  void Idle(int ms)
  {
    var clock = Stopwatch.StartNew();
    do
    {
      try
      {
        HeadlessPlatform.RunPending();
        RhinoApp.RaiseIdle();
      }
      catch (Exception ex)
      {
        _out.WriteLine($"Idle: {ex.GetType().Name}: {ex.Message}");
        return;
      }
      Thread.Sleep(10);
    } while (clock.ElapsedMilliseconds < ms);
  }

  // Runs one line; returns how long to idle afterwards.
  int Do(string line)
  {
    int space = line.IndexOf(' ');
    string verb = space < 0 ? line : line[..space], rest = space < 0 ? "" : line[(space + 1)..].Trim();
    // A context menu stays open for the next line only if that line picks from it.
    if (!verb.Equals("menu", StringComparison.OrdinalIgnoreCase)) HeadlessPlatform.LastShownMenu = null;
    switch (verb.ToLowerInvariant())
    {
      case "open": Open(rest); break;
      case "save": _out.WriteLine(Doc.SaveAs(rest) ? $"Saved {rest}." : $"Could not save {rest}."); break;
      case "selname" or "selid": Select(rest); break;
      case "selnone": Doc.Objects.UnselectAll(); break;
      case "what": What(); break;
      case "move": Transform(rest, false); break;
      case "copy": Transform(rest, true); break;
      case "delete": Delete(); break;
      case "paste": Paste(); break;
      case "undo": if (!Doc.Undo()) _out.WriteLine("Nothing to undo."); break;
      case "redo": if (!Doc.Redo()) _out.WriteLine("Nothing to redo."); break;
      case "mapping": Mapping(rest); break;
      case "blockedit": BlockEdit(rest); break;
      case "panel": PrintPanel(); break;
      case "click": Click(rest); break;
      case "check": Check(rest); break;
      case "choose": Choose(rest); break;
      case "type": Type(rest); break;
      case "tree": Tree(rest); break;
      case "text": Put(rest); break;
      case "key": Key(rest); break;
      case "spin": Spin(rest); break;
      case "rightclick": RightClick(rest); break;
      case "menu": Menu(rest); break;
      case "mouse":
        var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        RhinoView.SendMouse(a[0].ToLowerInvariant(), int.Parse(a[1]), int.Parse(a[2]), a.Length > 3 && a[3].Equals("right", StringComparison.OrdinalIgnoreCase));
        break;
      case "redraw": foreach (var drawn in RhinoView.RedrawAndReport()) _out.WriteLine(drawn); break;
      case "esc": RhinoApp.RaiseEscapeKeyPressed(); break;
      case "wait": return int.Parse(rest);
      default:
        if (!_commands.TryGetValue(line, out var command)) { _out.WriteLine($"Unknown command: {line}"); break; }
        _out.WriteLine($"{command.EnglishName}: {command.Run(Doc)}");
        break;
    }
    return 500;
  }

  void Open(string path)
  {
    if (RhinoDoc.OpenFile(path) == null) _out.WriteLine($"Could not read {path}.");
  }

  static List<RhinoObject> Selected() => Doc.Objects.GetSelectedObjects(false, false).ToList();

  // SelName <names> [face indices], SelId <ids>: objects, or faces of an object, named as a pick answer names them.
  void Select(string names)
  {
    var picks = GetObject.Parse(Doc, names);
    if (picks == null) return;
    GetObject.Select(picks);
    _out.WriteLine($"{picks.Count} selected.");
  }

  // One line per object: id, name, kind, layer, bounding box and user strings; * marks the selection.
  void What()
  {
    int n = 0;
    foreach (var o in Doc.Objects)
    {
      var box = o.Geometry.GetBoundingBox(true);
      var layer = o.Attributes.LayerIndex >= 0 ? Doc.Layers[o.Attributes.LayerIndex].Name : "";
      var strings = string.Concat(o.Attributes.UserStrings.Select(p => $" {p.Key}={p.Value}"));
      _out.WriteLine($"{(o.Selected ? "*" : " ")}{o.Id} {(string.IsNullOrEmpty(o.Attributes.Name) ? "-" : o.Attributes.Name)} {Kind(o)} layer={layer} box={Text(box.Min)}..{Text(box.Max)}{strings}");
      n++;
    }
    _out.WriteLine($"{n} object(s).");
  }

  static string Kind(RhinoObject o) => o.Geometry is InstanceReferenceGeometry i ? $"block {i.Definition.Name}" : o.Geometry.GetType().Name;

  static string Text(Point3d p) => string.Join(",", new[] { p.X, p.Y, p.Z }.Select(v => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture)));

  static Vector3d ParseVector(string text) => HostInput.TryPoint(text, out var p) ? new Vector3d(p) : throw new FormatException("Type x,y,z.");

  // Move or Copy the selection by x,y,z, one undo step, as the CAD program's commands do.
  void Transform(string by, bool copy)
  {
    var objects = Selected();
    Doc.Objects.Transform(objects, Geometry.Transform.Translation(ParseVector(by)), !copy);
    _out.WriteLine($"{objects.Count} object(s) {(copy ? "copied" : "moved")}.");
  }

  void Delete()
  {
    var objects = Selected();
    var undo = Doc.BeginUndoRecord("Delete");
    foreach (var o in objects) Doc.Objects.Delete(o.Id, true);
    Doc.EndUndoRecord(undo);
    _out.WriteLine($"{objects.Count} object(s) deleted.");
  }

  // Paste: copies of the selection in place, as copying to the clipboard and pasting does.
  void Paste()
  {
    var objects = Selected();
    Doc.Objects.Paste(objects);
    _out.WriteLine($"{objects.Count} object(s) pasted.");
  }

  // Mapping <name> planar|box|sphere|surface: the object's texture mapping, sized to its box.
  void Mapping(string args)
  {
    var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (GetObject.Parse(Doc, words[0]) is not { } picks) return;
    var o = picks[0].o;
    var box = o.Geometry.GetBoundingBox(true);
    var plane = Plane.WorldXY;
    plane.Origin = box.Min;
    var d = box.Diagonal;
    Interval Span(double size) => new(0, size > 0 ? size : 1);
    var mapping = words[1].ToLowerInvariant() switch
    {
      "planar" => TextureMapping.CreatePlaneMapping(plane, Span(d.X), Span(d.Y), Span(d.Z)),
      "box" => TextureMapping.CreateBoxMapping(plane, Span(d.X), Span(d.Y), Span(d.Z), true),
      "sphere" => TextureMapping.CreateSphereMapping(new Sphere(box.Center, Math.Max(d.X, Math.Max(d.Y, d.Z)) / 2)),
      "surface" => TextureMapping.CreateSurfaceParameterMapping(),
      _ => throw new ArgumentException("planar, box, sphere or surface"),
    };
    var undo = Doc.BeginUndoRecord("Mapping");
    Doc.Objects.ModifyTextureMapping(o, 1, mapping);
    Doc.EndUndoRecord(undo);
    _out.WriteLine($"{o.Attributes.Name} has a {words[1].ToLowerInvariant()} mapping.");
  }

  // BlockEdit <definition> x,y,z: moves the geometry inside a block definition.
  void BlockEdit(string args)
  {
    int last = args.LastIndexOf(' ');
    var idef = Doc.InstanceDefinitions.Find(args[..last].Trim()) ?? throw new ArgumentException($"no block {args[..last]}");
    var xform = Geometry.Transform.Translation(ParseVector(args[(last + 1)..]));
    var parts = idef.GetObjects();
    var geometry = parts.Select(p => { var g = p.Geometry.Duplicate(); g.Transform(xform); return g; }).ToList();
    var undo = Doc.BeginUndoRecord("Block edit");
    bool done = Doc.InstanceDefinitions.ModifyGeometry(idef.Index, geometry, parts.Select(p => p.Attributes.Duplicate()).ToList());
    Doc.EndUndoRecord(undo);
    _out.WriteLine(done ? $"Block {idef.Name} edited." : $"Block {idef.Name} not edited.");
  }
}
