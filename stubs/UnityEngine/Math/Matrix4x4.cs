// Stand-in for Unity's Matrix4x4 (the engine is not available here).
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace UnityEngine
{
    // mRC is row R, column C; the single index is column-major, as in Unity.
    [Serializable]
    [JsonObject(MemberSerialization.Fields)]
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00;
        public float m10;
        public float m20;
        public float m30;
        public float m01;
        public float m11;
        public float m21;
        public float m31;
        public float m02;
        public float m12;
        public float m22;
        public float m32;
        public float m03;
        public float m13;
        public float m23;
        public float m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public float this[int row, int column]
        {
            get { return this[row + column * 4]; }
            set { this[row + column * 4] = value; }
        }

        public float this[int index]
        {
            get { return At(ref this, index); }
            set { At(ref this, index) = value; }
        }

        private static ref float At(ref Matrix4x4 m, int index)
        {
            switch (index)
            {
                case 0: return ref m.m00;
                case 1: return ref m.m10;
                case 2: return ref m.m20;
                case 3: return ref m.m30;
                case 4: return ref m.m01;
                case 5: return ref m.m11;
                case 6: return ref m.m21;
                case 7: return ref m.m31;
                case 8: return ref m.m02;
                case 9: return ref m.m12;
                case 10: return ref m.m22;
                case 11: return ref m.m32;
                case 12: return ref m.m03;
                case 13: return ref m.m13;
                case 14: return ref m.m23;
                case 15: return ref m.m33;
                default: throw new IndexOutOfRangeException("Invalid matrix index!");
            }
        }

        public static Matrix4x4 zero => new Matrix4x4();

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public bool isIdentity
        {
            get
            {
                for (int i = 0; i < 16; i++)
                {
                    if (Math.Abs(this[i] - (i % 5 == 0 ? 1f : 0f)) > 1e-5f)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);
        public Vector4 GetRow(int index) => new Vector4(this[index, 0], this[index, 1], this[index, 2], this[index, 3]);

        public void SetColumn(int index, Vector4 column)
        {
            for (int r = 0; r < 4; r++)
            {
                this[r, index] = column[r];
            }
        }

        public void SetRow(int index, Vector4 row)
        {
            for (int c = 0; c < 4; c++)
            {
                this[index, c] = row[c];
            }
        }

        public Matrix4x4 transpose
        {
            get
            {
                var t = new Matrix4x4();
                for (int r = 0; r < 4; r++)
                {
                    t.SetColumn(r, GetRow(r));
                }
                return t;
            }
        }

        private double[] Cofactors(out double det)
        {
            double[] a = new double[16], c = new double[16];
            for (int i = 0; i < 16; i++)
            {
                a[i] = this[i / 4, i % 4];
            }
            for (int i = 0; i < 16; i++)
            {
                int r = i / 4, k = i % 4;
                double[] m = new double[9];
                int n = 0;
                for (int rr = 0; rr < 4; rr++)
                {
                    for (int cc = 0; cc < 4; cc++)
                    {
                        if (rr != r && cc != k)
                        {
                            m[n++] = a[rr * 4 + cc];
                        }
                    }
                }
                double minor = m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
                c[i] = (r + k) % 2 == 0 ? minor : -minor;
            }
            det = a[0] * c[0] + a[1] * c[1] + a[2] * c[2] + a[3] * c[3];
            return c;
        }

        // Like Unity, a singular matrix gives the zero matrix.
        public Matrix4x4 inverse
        {
            get
            {
                double[] c = Cofactors(out double det);
                var inv = new Matrix4x4();
                if (det == 0)
                {
                    return inv;
                }
                for (int r = 0; r < 4; r++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        inv[r, k] = (float)(c[k * 4 + r] / det);
                    }
                }
                return inv;
            }
        }

        // A transform matrix: last row (0, 0, 0, 1) and an invertible 3x3 part.
        public bool ValidTRS()
        {
            if (m30 != 0f || m31 != 0f || m32 != 0f || m33 != 1f)
            {
                return false;
            }
            float det3 = Vector3.Dot(Vector3.Cross(GetColumn(0), GetColumn(1)), GetColumn(2));
            return !float.IsNaN(det3) && !float.IsInfinity(det3) && Math.Abs(det3) > 1e-12f;
        }

        public Vector3 MultiplyPoint(Vector3 point)
        {
            Vector4 p = this * new Vector4(point.x, point.y, point.z, 1f);
            float w = 1f / p.w;
            return new Vector3(p.x * w, p.y * w, p.z * w);
        }

        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                m00 * vector.x + m01 * vector.y + m02 * vector.z,
                m10 * vector.x + m11 * vector.y + m12 * vector.z,
                m20 * vector.x + m21 * vector.y + m22 * vector.z);
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Matrix4x4 m = Rotate(q);
            m.SetColumn(0, m.GetColumn(0) * s.x);
            m.SetColumn(1, m.GetColumn(1) * s.y);
            m.SetColumn(2, m.GetColumn(2) * s.z);
            m.m03 = pos.x;
            m.m13 = pos.y;
            m.m23 = pos.z;
            return m;
        }

        public static Matrix4x4 Translate(Vector3 vector)
        {
            Matrix4x4 m = identity;
            m.m03 = vector.x;
            m.m13 = vector.y;
            m.m23 = vector.z;
            return m;
        }

        public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4 { m00 = vector.x, m11 = vector.y, m22 = vector.z, m33 = 1f };

        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4
            {
                m00 = 1f - 2f * (y * y + z * z), m01 = 2f * (x * y - w * z), m02 = 2f * (x * z + w * y),
                m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z), m12 = 2f * (y * z - w * x),
                m20 = 2f * (x * z - w * y), m21 = 2f * (y * z + w * x), m22 = 1f - 2f * (x * x + y * y),
                m33 = 1f
            };
        }


        // OpenGL convention, as Unity: the camera looks down -z, depth maps to -1..1.
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            float cot = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad / 2f);
            float depth = zNear - zFar;
            return new Matrix4x4
            {
                m00 = cot / aspect, m11 = cot,
                m22 = (zFar + zNear) / depth, m23 = 2f * zFar * zNear / depth,
                m32 = -1f
            };
        }

        public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            return new Matrix4x4
            {
                m00 = 2f / (right - left), m03 = -(right + left) / (right - left),
                m11 = 2f / (top - bottom), m13 = -(top + bottom) / (top - bottom),
                m22 = -2f / (zFar - zNear), m23 = -(zFar + zNear) / (zFar - zNear),
                m33 = 1f
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
                }
            }
            return m;
        }

        public static Vector4 operator *(Matrix4x4 m, Vector4 v)
        {
            return new Vector4(
                m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
                m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
                m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
                m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
        }

        public static bool operator ==(Matrix4x4 a, Matrix4x4 b)
        {
            return a.GetColumn(0) == b.GetColumn(0) && a.GetColumn(1) == b.GetColumn(1) && a.GetColumn(2) == b.GetColumn(2) && a.GetColumn(3) == b.GetColumn(3);
        }

        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !(a == b);

        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

        public bool Equals(Matrix4x4 other)
        {
            return GetColumn(0).Equals(other.GetColumn(0)) && GetColumn(1).Equals(other.GetColumn(1)) && GetColumn(2).Equals(other.GetColumn(2)) && GetColumn(3).Equals(other.GetColumn(3));
        }

        public override int GetHashCode()
        {
            return GetColumn(0).GetHashCode() ^ (GetColumn(1).GetHashCode() << 2) ^ (GetColumn(2).GetHashCode() >> 2) ^ (GetColumn(3).GetHashCode() >> 1);
        }

        public override string ToString() => ToString("F5");

        // Four rows, values separated by tabs, each row ending in a new line.
        public string ToString(string format)
        {
            var s = new System.Text.StringBuilder();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    s.Append(this[r, c].ToString(format, CultureInfo.InvariantCulture)).Append(c < 3 ? '\t' : '\n');
                }
            }
            return s.ToString();
        }
    }
}
