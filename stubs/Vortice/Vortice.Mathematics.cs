// Stand-in, not the real Vortice.Mathematics (Vortice 3.x does not target net48, and there is no
// Direct3D device here). Written from the callers (MeshViewDXRenderer): only what they use.
namespace Vortice.Mathematics
{
    /// <summary>A colour of four floats, red to alpha.</summary>
    public readonly struct Color4
    {
        public Color4(float r, float g, float b, float a)
        {
            R = r; G = g; B = b; A = a;
        }

        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }
    }

    /// <summary>The render target rectangle and its depth range.</summary>
    public readonly struct Viewport
    {
        public Viewport(float x, float y, float width, float height, float minDepth, float maxDepth)
        {
            X = x; Y = y; Width = width; Height = height; MinDepth = minDepth; MaxDepth = maxDepth;
        }

        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
        public float MinDepth { get; }
        public float MaxDepth { get; }
    }
}
