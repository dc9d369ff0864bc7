// Stand-in for RhinoCommon: the program that stands in for the CAD program, and the tests, reach its host side.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Rhino")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CrowdControl.Tests")]
