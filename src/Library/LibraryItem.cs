/*
 * Reads one model file and returns duplicates of its geometry and attributes, scaled from the
 * file's model units into the requested units. BoundsIn reads all geometry through ReadGeometry
 * and unions every valid box. It keeps the result keyed on the file's last-write time and the
 * requested units, so a changed file or a different unit system triggers a fresh read. Failures
 * during reading give empty bounds, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace CrowdControl.Library;

/// <summary>One model file of the source library.</summary>
public sealed class LibraryItem
{
  /// <summary>
  /// Null until the first BoundsIn call. Together with the stamp and the units, it decides whether
  /// the cache can be reused.
  /// </summary>
  private BoundingBox? _bounds;
  private DateTime _boundsStamp;
  private UnitSystem _boundsUnits = UnitSystem.Unset;

  public LibraryItem(string filePath, string key = null)
  {
    FilePath = filePath;
    Name = Path.GetFileNameWithoutExtension(filePath);
    // A null or empty key falls back to the file name, for example "Cube" for "Cube.3dm".
    Key = string.IsNullOrEmpty(key) ? Name : key;
  }

  public string Name { get; }

  public string Key { get; }

  public string FilePath { get; }

  /// <summary>
  /// The bounds of the file's geometry in the given units. The result is cached until the file or the
  /// units change.
  /// </summary>
  public BoundingBox BoundsIn(UnitSystem into)
  {
    var stamp = Stamp();
    if (_bounds.HasValue && stamp == _boundsStamp && into == _boundsUnits)
    {
      return _bounds.Value;
    }

    // Stamp and units are stored before reading, so a file that throws keeps returning its cached
    // empty bounds until its write time changes.
    _boundsStamp = stamp;
    _boundsUnits = into;
    var bounds = BoundingBox.Empty;
    try
    {
      foreach (var (geometry, _) in ReadGeometry(into))
      {
        var box = geometry.GetBoundingBox(true);
        if (box.IsValid)
        {
          bounds.Union(box);
        }
      }
    }
    catch
    {
      // an unreadable file has empty bounds
    }

    _bounds = bounds;
    return bounds;
  }

  public BoundingBox Bounds => BoundsIn(UnitSystem.Unset);

  private DateTime Stamp()
  {
    try
    {
      return File.GetLastWriteTimeUtc(FilePath);
    }
    catch
    {
      // Any error gives DateTime.MinValue, which still works as a cache stamp.
      return DateTime.MinValue;
    }
  }

  /// <summary>Copies of the file's geometry and attributes, scaled into the given units.</summary>
  public List<(GeometryBase geo, ObjectAttributes attr)> ReadGeometry(UnitSystem into = UnitSystem.Unset)
  {
    var result = new List<(GeometryBase, ObjectAttributes)>();
    if (!File.Exists(FilePath))
    {
      return result;
    }

    using var file = File3dm.Read(FilePath);
    if (file == null)
    {
      return result;
    }

    var scale = UnitScale(file.Settings.ModelUnitSystem, into);
    foreach (var item in file.Objects)
    {
      var geometry = item?.Geometry;
      if (geometry == null)
      {
        continue;
      }

      // The duplicate does not depend on the File3dm, which is disposed when this method returns.
      var copy = geometry.Duplicate();
      if (scale != 1)
      {
        copy.Transform(Transform.Scale(Point3d.Origin, scale));
      }

      result.Add((copy, item.Attributes.Duplicate()));
    }

    return result;
  }

  private static double UnitScale(UnitSystem from, UnitSystem into)
  {
    if (from == into)
    {
      return 1;
    }

    // Files without units, such as those DefaultLibrary writes with UnitSystem.None, are never
    // rescaled.
    if (from == UnitSystem.Unset || from == UnitSystem.None)
    {
      return 1;
    }

    if (into == UnitSystem.Unset || into == UnitSystem.None)
    {
      return 1;
    }

    try
    {
      var scale = RhinoMath.UnitScale(from, into);
      // A factor that is zero, negative or infinite falls back to 1.
      return scale > 0 && !double.IsInfinity(scale) ? scale : 1;
    }
    catch
    {
      return 1;
    }
  }

  public override string ToString() => Name;
}
