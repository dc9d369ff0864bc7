using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CrowdControl.Arrangement;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CrowdControl.Population
{
    /// <summary>
    /// Deformer.
    /// </summary>
    public static class Deformer
    {
        /// <summary>Threshold thread.</summary>
        private const int ThreadThreshold = 24;           // below this, the fan-out costs more than it returns

        /// <summary>Poll milliseconds.</summary>
        private const int PollMilliseconds = 30;          // how often the driver looks at the cancel button

        /// <summary>Gets or sets the last cost.</summary>
        public static DeformCost LastCost { get; private set; }

        /// <summary>Builds the deformed bodies of every member; returns <c>null</c> when the run is cancelled.</summary>
        public static List<Body> Build(List<(GeometryBase geometry, ObjectAttributes attributes)> geo,
            Point3d anchor, Wrap wrap, IReadOnlyList<Placement> placements, double scale, double tolerance,
            Action<string, double> progress, Func<bool> cancelled, List<Placement> left)
        {
            // Filled only from members that deformed; a cancelled run returns null instead, so
            // callers can tell cancelling apart from an empty crowd.
            List<Body> bodies = new List<Body>();

            // Missing geometry, wrap or placements gives an empty list rather than null, which is
            // kept for cancelling.
            if (geo == null || geo.Count == 0 || wrap == null || placements == null)
                return bodies;

            // the fan-out pays only once there are enough members to spread over the threads
            int threads = Math.Max(1, Environment.ProcessorCount);
            // With fewer than ThreadThreshold members, say 23, the run stays on the calling thread
            // even on a many-core machine.
            bool fan = threads > 1 && placements.Count >= ThreadThreshold;
            if (!fan) threads = 1;

            // a single member that is not uniform makes every kit replace its proxy surfaces
            bool uneven = false;
            // Stops at the first non-uniform member, since one is enough to decide for every kit.
            for (int i = 0; i < placements.Count && !uneven; i++)
                if (!placements[i].IsUniform) uneven = true;

            // Kits are only made under this lock, so two threads finding the pool empty never fork
            // the wrap at the same moment.
            object forge = new object();                  // taken only while making another kit
            ConcurrentBag<Kit> pool = new ConcurrentBag<Kit>();
            // One kit per thread up front; the lock-guarded path in One covers any iteration that
            // still finds the pool empty.
            for (int i = 0; i < threads; i++) pool.Add(Kit.For(wrap, geo, uneven));

            List<Placement> refused = new List<Placement>();
            object refusedLock = new object();

            // Indexed by placement so that parallel members land in point order; a null slot means
            // refused, failed or never reached.
            List<Body>[] made = new List<Body>[placements.Count];
            int members = 0;
            // A one-slot array so the local function and every thread can write to it; the last
            // writer wins, and it is only a hint for the cost record.
            Conversion[] converted = new Conversion[1];   // the last conversion any member needed

            Stopwatch clock = Stopwatch.StartNew();

            // Set to 1 by the driver on cancel; iterations read it with Volatile.Read and return
            // before touching a kit.
            int stop = 0;
            int done = 0;

            if (!fan)
            {
                for (int i = 0; i < placements.Count; i++)
                {
                    // Reported before the member is done, so the bar reads 0 for the first member
                    // and never quite reaches 1.
                    progress?.Invoke("Deforming", (double)i / placements.Count);

                    // Checked before each member, so a cancel is seen within one member's work.
                    if (cancelled != null && cancelled())
                        return null;

                    One(i);
                }
            }
            else
            {
                // Caps the pool at the kit count made above, so most iterations find a kit
                // waiting.
                ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = threads };

                // each iteration takes a kit from the pool, works on its own copies and puts the kit back
                Task<ParallelLoopResult> work = Task.Run(() => Parallel.For(0, placements.Count, options, One));

                // the driver watches the cancel button while the pool runs
                while (!work.IsCompleted)
                {
                    // The done counter rises in each iteration's finally, so refused and failed
                    // members count too.
                    progress?.Invoke("Deforming", (double)Volatile.Read(ref done) / placements.Count);

                    if (cancelled != null && cancelled())
                        Volatile.Write(ref stop, 1);

                    Thread.Sleep(PollMilliseconds);
                }

                // Faults inside iterations are already caught in One; this only waits out the task
                // and drops anything left.
                try { work.Wait(); } catch { }

                // Stop is checked after the loop has fully ended, so no iteration is still writing
                // into made.
                if (Volatile.Read(ref stop) != 0)
                    return null;                          // whatever was deformed so far is cast aside, and no document has been touched yet
            }

            // The clock covers kit making and deforming but not the gathering below.
            clock.Stop();

            // gathered in point order and once per member
            foreach (List<Body> b in made)
            {
                // Refused, failed or empty members add nothing and do not count toward members.
                if (b == null) continue;

                members++;
                bodies.AddRange(b);
            }

            // the members no build plane could be found for
            left?.AddRange(refused);

            // Kept from the last run when no member was made; Each is the average, for example
            // 1200 ms over 40 members gives 30 ms.
            if (members > 0)
                LastCost = new DeformCost { Members = members, Each = clock.Elapsed.TotalMilliseconds / members, Threads = threads, Tolerance = tolerance, Converted = converted[0] };

            return bodies;

            void One(int i)
            {
                // Also keeps members that start after a cancel from taking a kit.
                if (Volatile.Read(ref stop) != 0) return; // stopped part way: the members left are not deformed

                Kit kit;
                // TryTake can find the pool empty while every kit is in use, so a new kit is made
                // and later joins the pool.
                if (!pool.TryTake(out kit))               // all the kits are out – another one is made, under the lock for making kits
                {
                    lock (forge) kit = Kit.For(wrap, geo, uneven);
                }

                try
                {
                    // a member no build plane can be aimed for is refused and left out
                    Plane build;
                    // Aim runs on the kit's fork of the wrap, so parallel members never share one
                    // wrap.
                    if (!kit.Wrap.Aim(placements[i], out build))
                    { lock (refusedLock) refused.Add(placements[i]); made[i] = null; return; }
                    made[i] = Deformer.One(kit, anchor, placements[i], build, scale, converted);
                }
                catch
                {
                    // A member that throws is left out silently, not refused, so it does not show
                    // up in left.
                    made[i] = null;
                }
                finally
                {
                    // Returned in finally so an exception never loses a kit from the pool.
                    pool.Add(kit);                        // the kit goes back for the next member
                    Interlocked.Increment(ref done);      // counts members finished for the progress bar
                }
            }
        }

        /// <summary>Builds one member: fitted onto its build plane and morphed by the wrap; geometry that fails to morph is skipped.</summary>
        private static List<Body> One(Kit kit, Point3d anchor, Placement p, Plane build, double scale, Conversion[] converted)
        {
            Wrap wrap = kit?.Wrap;
            // A build plane that Aim reported but is invalid gives no body.
            if (wrap == null || !build.IsValid)
                return null;

            // the member is moved off its anchor, scaled by its size and carried onto its build plane
            Transform fit = Fit(build, anchor, scale * p.SizeX, scale * p.SizeY, scale * p.SizeZ);

            // Stays null until a body is made, so a member whose geometry all fails comes back
            // null and is not counted.
            List<Body> body = null;

            foreach ((GeometryBase source, ObjectAttributes attributes) in kit.Geometry)
            {
                Conversion became;
                // Ready works on a copy, so the kit's geometry stays untouched for later members.
                GeometryBase g = Ready(source, out became);
                if (g == null) continue;
                // Only a conversion is recorded; None never overwrites one seen earlier.
                if (became != Conversion.None) converted[0] = became;
                g.Transform(fit);

                // A morph that fails or throws drops just this piece; the member's other pieces
                // still count.
                try { if (!wrap.Morph(g)) continue; } catch { continue; }

                (body ?? (body = new List<Body>(kit.Geometry.Count))).Add(new Body(g, attributes));
            }

            return body;
        }

        /// <summary>Writes the deformed bodies into the document and returns the ids of the objects added.</summary>
        public static List<Guid> Commit(RhinoDoc doc, List<Body> bodies, int layerIndex, int group, Guid crowdId)
        {
            List<Guid> ids = new List<Guid>(bodies?.Count ?? 0);

            if (doc == null || bodies == null)
                return ids;

            foreach (Body b in bodies)
            {
                if (b.Geometry == null)
                    continue;

                // The source attributes are duplicated so that layer, group and tag changes never
                // reach the original objects.
                ObjectAttributes a = b.Source != null ? b.Source.Duplicate() : new ObjectAttributes();
                a.LayerIndex = layerIndex;
                a.AddToGroup(group);
                // tags the object with the crowd it belongs to
                a.SetUserString(CrowdStore.CrowdKey, crowdId.ToString());
                // the crowd is laid out in model space, whichever space the base was showing in
                a.Space = ActiveSpace.ModelSpace;
                // Cleared along with the move to model space, since a viewport id only applies to
                // a layout.
                a.ViewportId = Guid.Empty;

                Guid id = doc.Objects.Add(b.Geometry, a);
                // An object the document refused returns Guid.Empty and is left out of the ids.
                if (id != Guid.Empty) ids.Add(id);
            }

            return ids;
        }

        /// <summary>Fit: the member moved off its anchor, scaled along each axis by its size, and carried onto its build plane.</summary>
        private static Transform Fit(Plane build, Point3d anchor, double sizeX, double sizeY, double sizeZ)
        {
            // Applied right to left: the anchor is moved to the origin, then scaled about WorldXY,
            // then carried onto the build plane.
            Transform shift = Transform.Translation(-(Vector3d)anchor);

            // Exactly unit sizes within 1e-12 skip the scale; sizes 2, 2, 1 scale X and Y about
            // the origin and leave Z.
            Transform size = Math.Abs(sizeX - 1) > 1e-12 || Math.Abs(sizeY - 1) > 1e-12 || Math.Abs(sizeZ - 1) > 1e-12
                ? Transform.Scale(Plane.WorldXY, sizeX, sizeY, sizeZ)
                : Transform.Identity;

            return Transform.PlaneToPlane(Plane.WorldXY, build) * size * shift;
        }

        /// <summary>Returns a morphable copy of the geometry, converting it to a polysurface or a mesh where the wrap cannot morph it as it is.</summary>
        private static GeometryBase Ready(GeometryBase g, out Conversion became)
        {
            became = Conversion.None;

            if (g == null)
                return null;

            // the source is never touched
            GeometryBase copy = g.Duplicate();
            if (copy == null)
                return null;

            // a brep singular at a side is shrunk, and meshed if it still is
            if (copy is Brep brep && HasSingularSide(brep))
            {
                // Shrinking trims the surfaces to their faces, which can remove a singular edge
                // lying outside the trim.
                brep.Faces.ShrinkFaces();
                if (HasSingularSide(brep))
                {
                    Mesh handled = Meshed(brep);
                    // If meshing fails the brep goes on to the morphable test as it is.
                    if (handled != null) { became = Conversion.MeshesForPole; return handled; }
                }
            }

            if (SpaceMorph.IsMorphable(copy))
                return copy;

            // an extrusion the wrap cannot morph may still morph as a polysurface
            if (copy is Extrusion ext)
            {
                // ToBrep(true) splits kinky faces so the polysurface has smooth faces.
                Brep faced = ext.ToBrep(true);
                if (faced != null && SpaceMorph.IsMorphable(faced)) { became = Conversion.Polysurfaces; return faced; }
            }

            Mesh whole = Meshed(copy);
            if (whole != null) { became = Conversion.Meshes; return whole; }

            return null;
        }

        /// <summary>Replaces the underlying surface of every face that is not a nurbs surface by its nurbs form.</summary>
        private static void Unproxy(GeometryBase g)
        {
            if (!(g is Brep brep)) return;

            bool any = false;
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                Surface under = brep.Faces[i].UnderlyingSurface();
                if (under == null || under is NurbsSurface) continue;

                NurbsSurface proper = under.ToNurbsSurface();

                if (proper == null) continue;

                int index = brep.AddSurface(proper);
                // Counted only when the face took the new surface; otherwise the old one is kept.
                if (index >= 0 && brep.Faces[i].ChangeSurface(index)) any = true;
            }

            // Compact drops the surfaces that are no longer used after the swaps.
            if (any) brep.Compact();
        }

        /// <summary>Whether the underlying surface of any face is singular at one of its sides.</summary>
        private static bool HasSingularSide(Brep brep)
        {
            if (brep == null) return false;

            foreach (BrepFace face in brep.Faces)
            {
                Surface surface = face.UnderlyingSurface();
                if (surface == null) continue;

                // Sides 0 to 3 are the four edges of the surface's parameter rectangle.
                for (int side = 0; side < 4; side++)
                    if (surface.IsSingular(side)) return true;
            }
            return false;
        }

        /// <summary>Meshed: a mesh is returned as it is, anything else is meshed; <c>null</c> if it cannot be.</summary>
        private static Mesh Meshed(GeometryBase g)
        {
            try
            {
                MeshingParameters p = MeshingParameters.Default;

                switch (g)
                {
                    // A mesh is returned as it is, without copying; Ready passes it a copy
                    // already.
                    case Mesh m: return m;
                    case SubD sub: return Mesh.CreateFromSubD(sub, 3);
                    case Brep brep: return Join(Mesh.CreateFromBrep(brep, p));
                    case Extrusion x: return Join(Mesh.CreateFromBrep(x.ToBrep(true), p));
                    case Surface surface: return Join(Mesh.CreateFromBrep(Brep.CreateFromSurface(surface), p));
                    default: return null;
                }
            }
            catch { return null; }
        }

        /// <summary>Appends the parts into one mesh; <c>null</c> if the result has no faces.</summary>
        private static Mesh Join(Mesh[] parts)
        {
            if (parts == null || parts.Length == 0)
                return null;

            Mesh whole = new Mesh();
            foreach (Mesh part in parts)
                if (part != null) whole.Append(part);

            // Null parts are skipped; parts that give no faces at all count as failed meshing.
            return whole.Faces.Count > 0 ? whole : null;
        }

        // -------------------------------------------------------------------------------------------
        // A kit, and what comes back from a kit

        /// <summary>A fork of the wrap and its own copies of the geometry, used by one member at a time.</summary>
        private sealed class Kit
        {
            /// <summary>
            /// Built only through For, so every kit has its own copies and its own fork.
            /// </summary>
            private Kit(Wrap wrap, List<(GeometryBase geometry, ObjectAttributes attributes)> geometry)
            {
                Wrap = wrap;
                Geometry = geometry;
            }

            public Wrap Wrap { get; }
            public List<(GeometryBase geometry, ObjectAttributes attributes)> Geometry { get; }

            public static Kit For(Wrap wrap, List<(GeometryBase geometry, ObjectAttributes attributes)> geo, bool uneven)
            {
                List<(GeometryBase geometry, ObjectAttributes attributes)> copies =
                    new List<(GeometryBase geometry, ObjectAttributes attributes)>(geo?.Count ?? 0);

                if (geo != null)
                {
                    foreach ((GeometryBase source, ObjectAttributes attributes) in geo)
                    {
                        // Null sources and failed duplicates are dropped, so a kit may hold fewer
                        // pieces than geo.
                        GeometryBase copy = source?.Duplicate();
                        if (copy == null) continue;

                        if (uneven) Unproxy(copy); // proxy surfaces are replaced only when some member is not uniform

                        copies.Add((copy, attributes));
                    }
                }

                // Each kit forks the wrap so its morphing state is never shared between threads.
                return new Kit(wrap?.Fork(), copies);
            }
        }

        /// <summary>Body.</summary>
        public readonly struct Body
        {
            /// <summary>
            /// Source holds the attributes of the source object; Commit duplicates them before
            /// writing.
            /// </summary>
            public Body(GeometryBase geometry, ObjectAttributes source)
            {
                Geometry = geometry;
                Source = source;
            }

            public GeometryBase Geometry { get; }
            public ObjectAttributes Source { get; }
        }
    }
}
