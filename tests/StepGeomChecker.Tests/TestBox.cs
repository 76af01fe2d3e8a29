namespace StepGeomChecker.Tests;

/// <summary>
/// The views' test mesh: a 40 x 30 x 20 box centred on (10, 20, 30), two triangles a side in the
/// order -X, +X, -Y, +Y, -Z, +Z, wound outwards.
/// </summary>
internal static class TestBox
{
    public static readonly float[] Verts =
    {
        -10, 5, 20,   30, 5, 20,   -10, 35, 20,   30, 35, 20,
        -10, 5, 40,   30, 5, 40,   -10, 35, 40,   30, 35, 40,
    };
    public static readonly int[] Indices =
    {
        0, 4, 6, 0, 6, 2,   1, 3, 7, 1, 7, 5,   0, 1, 5, 0, 5, 4,
        2, 6, 7, 2, 7, 3,   0, 2, 3, 0, 3, 1,   4, 5, 7, 4, 7, 6,
    };
}
