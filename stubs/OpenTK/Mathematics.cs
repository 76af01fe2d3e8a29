// Stand-in for OpenTK 4 (OpenTK.Mathematics), not the real library: OpenTK 4 is not served here.
// The view does its camera maths with System.Numerics; it only hands a Matrix4 to GL, and
// MainForm names Vector3 in an alias.
namespace OpenTK.Mathematics
{
    /// <summary>A 4x4 float matrix, given row by row.</summary>
    public struct Matrix4
    {
        /// <summary>The elements, M{row}{column}, rows and columns counted from 1.</summary>
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        /// <summary>Takes the elements row by row: m{row}{column}, counted from 0.</summary>
        public Matrix4(
            float m00, float m01, float m02, float m03,
            float m10, float m11, float m12, float m13,
            float m20, float m21, float m22, float m23,
            float m30, float m31, float m32, float m33)
        {
            M11 = m00; M12 = m01; M13 = m02; M14 = m03;
            M21 = m10; M22 = m11; M23 = m12; M24 = m13;
            M31 = m20; M32 = m21; M33 = m22; M34 = m23;
            M41 = m30; M42 = m31; M43 = m32; M44 = m33;
        }
    }

    /// <summary>A 3-component float vector; only its name is used (an alias in MainForm).</summary>
    public struct Vector3
    {
    }
}
