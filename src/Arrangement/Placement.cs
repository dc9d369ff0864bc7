using Rhino.Geometry;

namespace CrowdControl.Arrangement
{
    /// <summary>
    /// Where to put one member, and how large it is once it is there.
    /// </summary>
    public readonly struct Placement
    {
        public Placement(Plane frame)
            : this(frame, 1.0, 1.0, 1.0)
        {
        }

        public Placement(Plane frame, double size)
            : this(frame, size, size, size)
        {
        }

        public Placement(Plane frame, double sizeX, double sizeY,
            double sizeZ)
        {
            Frame = frame;

            // Zero or negative sizes fall back to 1, so a placement never collapses or mirrors.
            SizeX = sizeX > 0.0 ? sizeX : 1.0;
            SizeY = sizeY > 0.0 ? sizeY : 1.0;
            SizeZ = sizeZ > 0.0 ? sizeZ : 1.0;
        }

        public Plane Frame { get; }

        // One scale factor per axis of the frame.
        public double SizeX { get; }
        public double SizeY { get; }
        public double SizeZ { get; }

        /// <summary>
        /// True when every axis grows by the same factor.
        /// </summary>
        public bool IsUniform =>
            System.Math.Abs(SizeX - SizeY) <= 1e-12 &&
            System.Math.Abs(SizeX - SizeZ) <= 1e-12;

        public Placement Resized(double size)
        {
            return new Placement(Frame, size, size, size);
        }

        public Placement Resized(double sizeX, double sizeY, double sizeZ)
        {
            return new Placement(Frame, sizeX, sizeY, sizeZ);
        }

        /// <summary>
        /// A factor of zero or less resets every axis to 1 through the constructor, not to zero.
        /// </summary>
        public Placement Scaled(double factor)
        {
            return new Placement(Frame,
                SizeX * factor, SizeY * factor, SizeZ * factor);
        }
    }
}
