/*
 * Evaluates a cubic point-normal triangle patch at barycentric weights. Point builds six edge
 * control points with Toward, forms a centre control point from their average and the corners'
 * average, then sums the ten cubic Bernstein terms for each coordinate. The helpers keep no state.
 */
using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    // A curved point-normal triangle: a cubic Bezier patch through the
    // three corners, bent to meet the normals given at them.  How far an
    // edge's control point may lean off the edge is bounded by MaxLean
    // of the edge's length.
    internal static class CurvedTriangle
    {
        private const double MaxLean = 0.35;

        /// <summary>
        /// u, v and w weight a, b and c. With u=1 and v=w=0, every term but a·u³ vanishes, so the
        /// patch passes through the corners exactly.
        /// </summary>
        public static Point3d Point(Point3d a, Point3d b, Point3d c, Vector3d na, Vector3d nb, Vector3d nc,
                                    double u, double v, double w)
        {
            var pAB = Toward(a, b, na);
            var pBA = Toward(b, a, nb);
            var pBC = Toward(b, c, nb);
            var pCB = Toward(c, b, nc);
            var pCA = Toward(c, a, nc);
            var pAC = Toward(a, c, na);
            var pABC = Average(pAB, pBA, pBC, pCB, pCA, pAC);

            var pHat = Average3(a, b, c);
            // pE is the average edge control point pushed out by half again its offset from the
            // corner centroid, so that bent edges carry their bulge into the middle.
            var pE = new Point3d(
                pABC.X + (pABC.X - pHat.X) * 0.5,
                pABC.Y + (pABC.Y - pHat.Y) * 0.5,
                pABC.Z + (pABC.Z - pHat.Z) * 0.5);

            double uu = u * u, vv = v * v, ww = w * w;
            double x = a.X * uu * u + b.X * vv * v + c.X * ww * w +
                3 * (pAB.X * uu * v + pBA.X * u * vv + pBC.X * vv * w +
                     pCB.X * v * ww + pCA.X * u * ww + pAC.X * uu * w) +
                6 * pE.X * u * v * w;
            double y = a.Y * uu * u + b.Y * vv * v + c.Y * ww * w +
                3 * (pAB.Y * uu * v + pBA.Y * u * vv + pBC.Y * vv * w +
                     pCB.Y * v * ww + pCA.Y * u * ww + pAC.Y * uu * w) +
                6 * pE.Y * u * v * w;
            double z = a.Z * uu * u + b.Z * vv * v + c.Z * ww * w +
                3 * (pAB.Z * uu * v + pBA.Z * u * vv + pBC.Z * vv * w +
                     pCB.Z * v * ww + pCA.Z * u * ww + pAC.Z * uu * w) +
                6 * pE.Z * u * v * w;
            return new Point3d(x, y, z);
        }

        private static Point3d Toward(Point3d from, Point3d to, Vector3d normal)
        {
            double dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z;
            double along = dx * normal.X + dy * normal.Y + dz * normal.Z;
            // along is the edge's component along the normal. With an edge of length 10 and along
            // 5, it is clamped to 3.5. The control point then sits a third of the way along the
            // edge, moved along/3 against the normal.
            double bound = MaxLean * System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (along > bound) along = bound;
            else if (along < -bound) along = -bound;
            return new Point3d(
                (2 * from.X + to.X - along * normal.X) / 3,
                (2 * from.Y + to.Y - along * normal.Y) / 3,
                (2 * from.Z + to.Z - along * normal.Z) / 3);
        }

        private static Point3d Average(Point3d a, Point3d b, Point3d c, Point3d d, Point3d e, Point3d f)
            => new Point3d((a.X + b.X + c.X + d.X + e.X + f.X) / 6,
                           (a.Y + b.Y + c.Y + d.Y + e.Y + f.Y) / 6,
                           (a.Z + b.Z + c.Z + d.Z + e.Z + f.Z) / 6);

        private static Point3d Average3(Point3d a, Point3d b, Point3d c)
            => new Point3d((a.X + b.X + c.X) / 3,
                           (a.Y + b.Y + c.Y) / 3,
                           (a.Z + b.Z + c.Z) / 3);
    }
}
