// Stand-in for the geometry inside Unity's physics engine: convex shapes (box, sphere, capsule), their distance
// (GJK), linear casts (conservative advancement on GJK) and penetration (SAT), in double precision.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Works in doubles, where Unity's physics engine works in single-precision floats, so
    /// distances and cast results here can differ from Unity's in the last digits.
    /// </summary>
    internal struct PxVec
    {
        public double x, y, z;
        public PxVec(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public PxVec(Vector3 v) : this(v.x, v.y, v.z) { }
        public double this[int i] => i == 0 ? x : i == 1 ? y : z;
        public double SqrMag => x * x + y * y + z * z;
        public double Mag => Math.Sqrt(SqrMag);
        public Vector3 ToVector3() => new Vector3((float)x, (float)y, (float)z);
        public static PxVec operator +(PxVec a, PxVec b) => new PxVec(a.x + b.x, a.y + b.y, a.z + b.z);
        public static PxVec operator -(PxVec a, PxVec b) => new PxVec(a.x - b.x, a.y - b.y, a.z - b.z);
        public static PxVec operator -(PxVec a) => new PxVec(-a.x, -a.y, -a.z);
        public static PxVec operator *(PxVec a, double s) => new PxVec(a.x * s, a.y * s, a.z * s);
        public static PxVec operator /(PxVec a, double s) => new PxVec(a.x / s, a.y / s, a.z / s);
        public static double Dot(PxVec a, PxVec b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static PxVec Cross(PxVec a, PxVec b) => new PxVec(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    /// A world shape: an oriented box core (centre C, unit axes X/Y/Z, half extents H) grown by radius R;
    /// E is the half size of its world bounding box. Box: R = 0. Sphere: H = 0. Capsule: H = (0, half segment, 0).
    internal struct PxShape
    {
        public PxVec C, X, Y, Z, H, E;
        public double R;

        public static PxShape Make(Vector3 position, Quaternion rotation, Vector3 localCenter, Vector3 half, double radius)
        {
            double x = rotation.x, y = rotation.y, z = rotation.z, w = rotation.w;
            double n = x * x + y * y + z * z + w * w;
            if (n < 1e-12) { x = y = z = 0; w = 1; }
            else { n = 1.0 / Math.Sqrt(n); x *= n; y *= n; z *= n; w *= n; }
            var s = new PxShape();
            s.X = new PxVec(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y));
            s.Y = new PxVec(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x));
            s.Z = new PxVec(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y));
            s.C = new PxVec(position) + s.X * localCenter.x + s.Y * localCenter.y + s.Z * localCenter.z;
            s.H = new PxVec(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
            s.R = Math.Abs(radius);
            s.E = new PxVec(s.Extent(new PxVec(1, 0, 0)), s.Extent(new PxVec(0, 1, 0)), s.Extent(new PxVec(0, 0, 1)));
            return s;
        }

        // Farthest core point along v.
        public PxVec Support(PxVec v) =>
            C + X * (PxVec.Dot(v, X) >= 0 ? H.x : -H.x) + Y * (PxVec.Dot(v, Y) >= 0 ? H.y : -H.y) + Z * (PxVec.Dot(v, Z) >= 0 ? H.z : -H.z);

        // Half the length of the shape's projection on the unit axis l.
        public double Extent(PxVec l) =>
            H.x * Math.Abs(PxVec.Dot(l, X)) + H.y * Math.Abs(PxVec.Dot(l, Y)) + H.z * Math.Abs(PxVec.Dot(l, Z)) + R;
    }

    internal static class Px
    {
        // GJK simplex (main thread only): support points of A and B, their difference, barycentric weights.
        static readonly PxVec[] s_A = new PxVec[4], s_B = new PxVec[4], s_W = new PxVec[4];
        static readonly PxVec[] s_KA = new PxVec[4], s_KB = new PxVec[4], s_KW = new PxVec[4];
        static readonly double[] s_L = new double[4], s_KL = new double[4];
        static readonly int[,] s_Faces = { { 0, 1, 2, 3 }, { 0, 1, 3, 2 }, { 0, 2, 3, 1 }, { 1, 2, 3, 0 } };

        struct Sub { public int N, I0, I1, I2; public double L0, L1, L2; public PxVec P; }

        /// Distance between the cores of a and b (radii not counted) and the closest core points; 0 when they meet.
        /// lower: a distance the cores are surely apart along pa - pb (their separating plane), never above the result.
        public static double CoreDistance(in PxShape a, in PxShape b, out PxVec pa, out PxVec pb, out double lower)
        {
            int n = 0, kept = 0;
            PxVec v = a.C - b.C;
            if (v.SqrMag < 1e-24) v = new PxVec(1, 0, 0);
            for (int it = 0; it < 64; it++)
            {
                PxVec wa = a.Support(-v), wb = b.Support(v), w = wa - wb;
                double vv = v.SqrMag;
                if (n > 0 && vv - PxVec.Dot(v, w) <= 1e-12 * vv + 1e-20) break;
                bool dup = false;
                for (int i = 0; i < n; i++) dup |= (s_W[i] - w).SqrMag < 1e-24;
                if (dup) break;
                // Kept to go back to when rounding makes the new simplex worse.
                kept = n;
                for (int i = 0; i < n; i++) { s_KA[i] = s_A[i]; s_KB[i] = s_B[i]; s_KW[i] = s_W[i]; s_KL[i] = s_L[i]; }
                s_A[n] = wa; s_B[n] = wb; s_W[n] = w; n++;
                PxVec next = Solve(ref n);
                if (n == 4 || next.SqrMag < 1e-20) { pa = a.C; pb = b.C; lower = 0; return 0; }
                if (kept > 0 && next.SqrMag >= vv)
                {
                    n = kept;
                    for (int i = 0; i < n; i++) { s_A[i] = s_KA[i]; s_B[i] = s_KB[i]; s_W[i] = s_KW[i]; s_L[i] = s_KL[i]; }
                    break;
                }
                v = next;
            }
            pa = default; pb = default;
            for (int i = 0; i < n; i++) { pa += s_A[i] * s_L[i]; pb += s_B[i] * s_L[i]; }
            double d = v.Mag;
            lower = Math.Min(d, PxVec.Dot(v, a.Support(-v) - b.Support(v)) / d);
            return d;
        }

        // Closest point of the simplex to the origin; keeps only the vertices that support it.
        static PxVec Solve(ref int n)
        {
            if (n == 1) { s_L[0] = 1; return s_W[0]; }
            if (n == 2) return Keep(Seg(0, 1), ref n);
            if (n == 3) return Keep(Tri(0, 1, 2), ref n);
            Sub best = default;
            double bestD = double.MaxValue;
            bool inside = true;
            for (int f = 0; f < 4; f++)
            {
                int i = s_Faces[f, 0], j = s_Faces[f, 1], k = s_Faces[f, 2], o = s_Faces[f, 3];
                PxVec nrm = PxVec.Cross(s_W[j] - s_W[i], s_W[k] - s_W[i]), toO = s_W[o] - s_W[i];
                double so = PxVec.Dot(toO, nrm);
                // Origin on the inner side of a face of a tetrahedron that is not flat: not that face.
                if (-PxVec.Dot(s_W[i], nrm) * so > 0 && Math.Abs(so) > 1e-9 * nrm.Mag * toO.Mag) continue;
                inside = false;
                Sub s = Tri(i, j, k);
                if (s.P.SqrMag < bestD) { bestD = s.P.SqrMag; best = s; }
            }
            if (inside) return default; // n stays 4: overlap
            return Keep(best, ref n);
        }

        static PxVec Keep(Sub s, ref int n)
        {
            Move(0, s.I0, s.L0);
            if (s.N > 1) Move(1, s.I1, s.L1);
            if (s.N > 2) Move(2, s.I2, s.L2);
            n = s.N;
            return s.P;
        }

        static void Move(int to, int from, double l) { s_A[to] = s_A[from]; s_B[to] = s_B[from]; s_W[to] = s_W[from]; s_L[to] = l; }

        static Sub One(int i) => new Sub { N = 1, I0 = i, L0 = 1, P = s_W[i] };

        static Sub Two(int i, int j, double num, double den)
        {
            double t = den > 0 ? num / den : 0;
            return new Sub { N = 2, I0 = i, I1 = j, L0 = 1 - t, L1 = t, P = s_W[i] + (s_W[j] - s_W[i]) * t };
        }

        static Sub Seg(int i, int j)
        {
            PxVec a = s_W[i], ab = s_W[j] - a;
            double den = ab.SqrMag, num = -PxVec.Dot(a, ab);
            if (num <= 0 || den <= 0) return One(i);
            if (num >= den) return One(j);
            return Two(i, j, num, den);
        }

        // Closest point of triangle (i, j, k) to the origin, by Voronoi regions.
        static Sub Tri(int i, int j, int k)
        {
            PxVec a = s_W[i], b = s_W[j], c = s_W[k], ab = b - a, ac = c - a;
            double d1 = -PxVec.Dot(ab, a), d2 = -PxVec.Dot(ac, a);
            if (d1 <= 0 && d2 <= 0) return One(i);
            double d3 = -PxVec.Dot(ab, b), d4 = -PxVec.Dot(ac, b);
            if (d3 >= 0 && d4 <= d3) return One(j);
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return Two(i, j, d1, d1 - d3);
            double d5 = -PxVec.Dot(ab, c), d6 = -PxVec.Dot(ac, c);
            if (d6 >= 0 && d5 <= d6) return One(k);
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return Two(i, k, d2, d2 - d6);
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return Two(j, k, d4 - d3, (d4 - d3) + (d5 - d6));
            double den = va + vb + vc;
            if (!(den > 1e-14 * ab.SqrMag * ac.SqrMag))
            {
                // Degenerate (flat) triangle: the best of its edges.
                Sub e1 = Seg(i, j), e2 = Seg(i, k), e3 = Seg(j, k);
                Sub e = e1.P.SqrMag <= e2.P.SqrMag ? e1 : e2;
                return e.P.SqrMag <= e3.P.SqrMag ? e : e3;
            }
            double v = vb / den, w = vc / den;
            return new Sub { N = 3, I0 = i, I1 = j, I2 = k, L0 = 1 - v - w, L1 = v, L2 = w, P = a + ab * v + ac * w };
        }

        public static bool Overlaps(in PxShape a, in PxShape b) => CoreDistance(a, b, out _, out _, out _) <= a.R + b.R;

        public static bool AabbOverlap(in PxShape a, in PxShape b, double margin)
        {
            PxVec d = a.C - b.C, ea = a.E, eb = b.E;
            return Math.Abs(d.x) <= ea.x + eb.x + margin && Math.Abs(d.y) <= ea.y + eb.y + margin && Math.Abs(d.z) <= ea.z + eb.z + margin;
        }

        /// Whether a moved from its centre along dir (unit) for [0, maxT] can touch b's bounding box (slab test).
        public static bool SweptAabb(in PxShape a, PxVec dir, double maxT, in PxShape b, double margin)
        {
            PxVec e = a.E + b.E;
            double t0 = 0, t1 = maxT;
            for (int k = 0; k < 3; k++)
            {
                double o = a.C[k] - b.C[k], d = dir[k], lo = -e[k] - margin, hi = e[k] + margin;
                if (Math.Abs(d) < 1e-15) { if (o < lo || o > hi) return false; continue; }
                double u = (lo - o) / d, w = (hi - o) / d;
                if (u > w) { double s = u; u = w; w = s; }
                if (u > t0) t0 = u;
                if (w < t1) t1 = w;
                if (t0 > t1) return false;
            }
            return true;
        }

        const double CastSkin = 1e-5, CastTolerance = 1e-7;

        /// Casts a along the unit dir up to maxT against b. On a hit: t, the surface normal of b, the contact point.
        /// When they already overlap at the start: startInside, t = 0, normal = -dir, point = a's centre.
        public static bool Sweep(in PxShape a, PxVec dir, double maxT, in PxShape b, out double t, out PxVec normal, out PxVec point, out bool startInside)
        {
            t = 0; normal = -dir; point = a.C; startInside = false;
            double r = a.R + b.R;
            PxShape moved = a;
            for (int it = 0; it < 64; it++)
            {
                moved.C = a.C + dir * t;
                double d = CoreDistance(moved, b, out PxVec pa, out PxVec pb, out double lower);
                if (it == 0 && d - r <= 0) { startInside = true; return true; }
                // Stops a hair (CastSkin) short of contact, so the closest points still give the normal; steps by the
                // surely-free distance along the normal, so it never passes the contact.
                double sep = lower - r - CastSkin;
                if (d > 1e-9) { normal = (pa - pb) / d; point = pb + normal * b.R; }
                if (sep <= CastTolerance) return true;
                double approach = -PxVec.Dot(dir, normal);
                if (approach <= 1e-12) return false;
                t += sep / approach;
                if (t > maxT) return false;
            }
            return true;
        }

        /// Direction and distance to move a out of b (SAT over the box axes and their cross products when the
        /// cores meet; along the closest points otherwise). False when they don't overlap.
        public static bool Penetration(in PxShape a, in PxShape b, out PxVec direction, out double distance)
        {
            direction = default; distance = 0;
            double r = a.R + b.R;
            double d = CoreDistance(a, b, out PxVec pa, out PxVec pb, out _);
            if (d > r) return false;
            if (d > 1e-9) { direction = (pa - pb) / d; distance = r - d; return true; }
            double best = double.MaxValue;
            for (int i = 0; i < 15; i++)
            {
                PxVec l = Axis(a, b, i);
                double len = l.Mag;
                if (len < 1e-6) continue;
                l /= len;
                double ca = PxVec.Dot(a.C, l), ea = a.Extent(l), cb = PxVec.Dot(b.C, l), eb = b.Extent(l);
                double up = cb + eb - (ca - ea), down = ca + ea - (cb - eb);
                if (up <= 0 || down <= 0) return false;
                if (up < best) { best = up; direction = l; }
                if (down < best) { best = down; direction = -l; }
            }
            distance = best;
            return best < double.MaxValue;
        }

        static PxVec Axis(in PxShape a, in PxShape b, int i)
        {
            if (i < 3) return i == 0 ? a.X : i == 1 ? a.Y : a.Z;
            if (i < 6) return i == 3 ? b.X : i == 4 ? b.Y : b.Z;
            i -= 6;
            PxVec u = i / 3 == 0 ? a.X : i / 3 == 1 ? a.Y : a.Z, v = i % 3 == 0 ? b.X : i % 3 == 1 ? b.Y : b.Z;
            return PxVec.Cross(u, v);
        }
    }
}
