using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    // Placeholder until the UV fit's logic lands (issue 4).
    internal static class UvSheets
    {
        public static IReadOnlyList<Mesh> Split(Mesh guide) => throw new NotImplementedException();
        public static void Forget() => throw new NotImplementedException();
    }

    internal static class UvSettle
    {
        public static void Run(UvDrape drape, List<Point3d> spots, double step, double shift, double probe) => throw new NotImplementedException();
    }
}
