// Stand-in for Unity's Matrix4x4: a 4x4 float matrix (column vectors) with products, translation-rotation-scale,
// inversion and reading back the translation, rotation and scale.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public float this[int row, int column]
        {
            get
            {
                // An out-of-range row or column is not rejected here or in the setter: row +
                // column * 4 picks some field, so [4, 0] reads m01 and sums past 14 land on m33,
                // where Unity throws IndexOutOfRangeException.
                switch (row + column * 4)
                {
                    case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                    case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                    case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                    case 12: return m03; case 13: return m13; case 14: return m23; default: return m33;
                }
            }
            set
            {
                switch (row + column * 4)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; default: m33 = value; break;
                }
            }
        }

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0f, 0f), y = q * new Vector3(0f, s.y, 0f), z = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = x.x, m10 = x.y, m20 = x.z,
                m01 = y.x, m11 = y.y, m21 = y.z,
                m02 = z.x, m12 = z.y, m22 = z.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i, j] = sum;
                }
            return r;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 lossyScale => new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);

        public Quaternion rotation
        {
            get
            {
                Vector3 s = lossyScale;
                float a = m00 / s.x, b = m11 / s.y, c = m22 / s.z;
                float r21 = m21 / s.y, r12 = m12 / s.z, r02 = m02 / s.z, r20 = m20 / s.x, r10 = m10 / s.x, r01 = m01 / s.y;
                float trace = a + b + c;
                if (trace > 0f)
                {
                    float k = Mathf.Sqrt(trace + 1f) * 2f;
                    return new Quaternion((r21 - r12) / k, (r02 - r20) / k, (r10 - r01) / k, 0.25f * k);
                }
                if (a > b && a > c)
                {
                    float k = Mathf.Sqrt(1f + a - b - c) * 2f;
                    return new Quaternion(0.25f * k, (r01 + r10) / k, (r02 + r20) / k, (r21 - r12) / k);
                }
                if (b > c)
                {
                    float k = Mathf.Sqrt(1f + b - a - c) * 2f;
                    return new Quaternion((r01 + r10) / k, 0.25f * k, (r12 + r21) / k, (r02 - r20) / k);
                }
                float n = Mathf.Sqrt(1f + c - a - b) * 2f;
                return new Quaternion((r02 + r20) / n, (r12 + r21) / n, 0.25f * n, (r10 - r01) / n);
            }
        }

        public Matrix4x4 inverse
        {
            get
            {
                var m = this;
                Matrix4x4 r = identity;
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int row = col + 1; row < 4; row++) if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col])) pivot = row;
                    if (Math.Abs(m[pivot, col]) < 1e-12f) return new Matrix4x4();
                    for (int k = 0; k < 4; k++)
                    {
                        float t = m[col, k]; m[col, k] = m[pivot, k]; m[pivot, k] = t;
                        t = r[col, k]; r[col, k] = r[pivot, k]; r[pivot, k] = t;
                    }
                    float d = m[col, col];
                    for (int k = 0; k < 4; k++) { m[col, k] /= d; r[col, k] /= d; }
                    for (int row = 0; row < 4; row++)
                    {
                        if (row == col) continue;
                        float f = m[row, col];
                        for (int k = 0; k < 4; k++) { m[row, k] -= f * m[col, k]; r[row, k] -= f * r[col, k]; }
                    }
                }
                return r;
            }
        }
    }
}
