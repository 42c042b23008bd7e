// Stand-in for the host's geometry types. GeMatrix uses row vectors (v' = v * M), translation in row 3.
using System;

namespace Pelvitor.Plugin
{
    public struct GeVec2f
    {
        public float x, y;
        public GeVec2f(float px, float py) { x = px; y = py; }
        public GeVec2d ToVec2d() { return new GeVec2d(x, y); }
        public int CompareTo(GeVec2f pOther)
        {
            int c = x.CompareTo(pOther.x);
            return c != 0 ? c : y.CompareTo(pOther.y);
        }
        public override int GetHashCode() { return y.GetHashCode() + x.GetHashCode() * 31; }
    }

    public struct GeVec3f
    {
        public float x, y, z;
        public GeVec3f(float px, float py, float pz) { x = px; y = py; z = pz; }
        public GeVec3d ToVec3d() { return new GeVec3d(x, y, z); }
        public int CompareTo(GeVec3f pOther)
        {
            int c = x.CompareTo(pOther.x);
            if (c == 0) c = y.CompareTo(pOther.y);
            return c != 0 ? c : z.CompareTo(pOther.z);
        }
        public override int GetHashCode() { return z.GetHashCode() + (y.GetHashCode() + x.GetHashCode() * 31) * 31; }
    }

    public struct GeVec2d
    {
        public double x, y;
        public GeVec2d(double px, double py) { x = px; y = py; }
    }

    public struct GeVec3d
    {
        public double x, y, z;
        public GeVec3d(double px, double py, double pz) { x = px; y = py; z = pz; }
        public GeVec3d CrossProduct(GeVec3d v) { return new GeVec3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x); }
        public double Length() { return Math.Sqrt(x * x + y * y + z * z); }
        public static GeVec3d operator -(GeVec3d v) { return new GeVec3d(-v.x, -v.y, -v.z); }
        public static GeVec3d operator -(GeVec3d a, GeVec3d b) { return new GeVec3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct GeQuat
    {
        public double x, y, z, w;

        // Angle in radians about the unit axis (x, y, z).
        public void GetRotate(out double pAngle, out double pX, out double pY, out double pZ)
        {
            double s = Math.Sqrt(x * x + y * y + z * z);
            pAngle = 2.0 * Math.Atan2(s, w);
            if (s > 1e-12) { pX = x / s; pY = y / s; pZ = z / s; }
            else { pX = 0; pY = 0; pZ = 1; }
        }
    }

    public class GeMatrix
    {
        private readonly double[] m = new double[16];

        public GeMatrix() { m[0] = m[5] = m[10] = m[15] = 1; }
        public GeMatrix(GeMatrix pOther) { Array.Copy(pOther.m, m, 16); }
        public GeMatrix(double[] pValues) { Array.Copy(pValues, m, 16); }

        // Rows: the three axes and the origin.
        public GeMatrix(GeVec3d pU, GeVec3d pV, GeVec3d pW, GeVec3d pOrigin)
        {
            SetRow(0, pU, 0); SetRow(1, pV, 0); SetRow(2, pW, 0); SetRow(3, pOrigin, 1);
        }

        private void SetRow(int r, GeVec3d v, double w) { m[r * 4] = v.x; m[r * 4 + 1] = v.y; m[r * 4 + 2] = v.z; m[r * 4 + 3] = w; }

        public double[] Get() { return (double[])m.Clone(); }

        // Returns pOther * this: pOther applies first.
        public GeMatrix PreMult(GeMatrix pOther)
        {
            var r = new GeMatrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += pOther.m[i * 4 + k] * m[k * 4 + j];
                    r.m[i * 4 + j] = s;
                }
            return r;
        }

        // Right-handed rotation of pAngle radians about the axis (x, y, z).
        public static GeMatrix Rotate(double pAngle, double x, double y, double z)
        {
            double l = Math.Sqrt(x * x + y * y + z * z);
            x /= l; y /= l; z /= l;
            double c = Math.Cos(pAngle), s = Math.Sin(pAngle), t = 1 - c;
            return new GeMatrix(new double[] {
                t * x * x + c,     t * x * y + s * z, t * x * z - s * y, 0,
                t * x * y - s * z, t * y * y + c,     t * y * z + s * x, 0,
                t * x * z + s * y, t * y * z - s * x, t * z * z + c,     0,
                0, 0, 0, 1 });
        }

        public GeVec3d Transform(GeVec3d v)
        {
            return new GeVec3d(v.x * m[0] + v.y * m[4] + v.z * m[8] + m[12],
                               v.x * m[1] + v.y * m[5] + v.z * m[9] + m[13],
                               v.x * m[2] + v.y * m[6] + v.z * m[10] + m[14]);
        }

        public GeVec3f Transform(GeVec3f v)
        {
            var r = Transform(v.ToVec3d());
            return new GeVec3f((float)r.x, (float)r.y, (float)r.z);
        }

        public GeVec2d Transform(GeVec2d v)
        {
            var r = Transform(new GeVec3d(v.x, v.y, 0));
            return new GeVec2d(r.x, r.y);
        }

        // Translation, rotation and scale; the scale orientation is the identity.
        public void Decompose(out GeVec3d pTranslation, out GeQuat pRotation, out GeVec3d pScale, out GeQuat pScaleOrientation)
        {
            pTranslation = new GeVec3d(m[12], m[13], m[14]);
            var sx = new GeVec3d(m[0], m[1], m[2]).Length();
            var sy = new GeVec3d(m[4], m[5], m[6]).Length();
            var sz = new GeVec3d(m[8], m[9], m[10]).Length();
            pScale = new GeVec3d(sx, sy, sz);
            // Rotation matrix in column-vector form: R[i][j] = m[j * 4 + i] / scale j.
            double r00 = m[0] / sx, r11 = m[5] / sy, r22 = m[10] / sz;
            double r21 = m[6] / sy, r12 = m[9] / sz, r02 = m[8] / sz, r20 = m[2] / sx, r10 = m[1] / sx, r01 = m[4] / sy;
            double w = Math.Sqrt(Math.Max(0, 1 + r00 + r11 + r22)) / 2;
            var q = new GeQuat { w = w };
            if (w > 1e-6)
            {
                q.x = (r21 - r12) / (4 * w); q.y = (r02 - r20) / (4 * w); q.z = (r10 - r01) / (4 * w);
            }
            else
            {
                q.x = Math.Sqrt(Math.Max(0, 1 + r00 - r11 - r22)) / 2;
                q.y = Math.Sqrt(Math.Max(0, 1 - r00 + r11 - r22)) / 2 * (r01 + r10 < 0 ? -1 : 1);
                q.z = Math.Sqrt(Math.Max(0, 1 - r00 - r11 + r22)) / 2 * (r02 + r20 < 0 ? -1 : 1);
            }
            pRotation = q;
            pScaleOrientation = new GeQuat { w = 1 };
        }
    }
}
