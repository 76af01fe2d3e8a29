using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using PrimitiveTopology = Vortice.Direct3D.PrimitiveTopology;

namespace StepGeomChecker
{
    public sealed partial class MeshViewDXRenderer : IDisposable
    {
        /// <summary>
        /// Each member is a single bit, so DebugRenderMask can enable any subset of Render's gated
        /// passes; All is the OR of all eleven pass bits. The background and the measurement line
        /// and marker draws are not tested against this mask, so they still appear with None.
        /// </summary>
        [Flags]
        public enum DebugRenderPassMask
        {
            None = 0,
            BaseOpaque = 1 << 0,
            SmokeDepthPrepass = 1 << 1,
            SmokeBackfaceColor = 1 << 2,
            SmokeFrontfaceColor = 1 << 3,
            ClipCapStencilWrite = 1 << 4,
            ClipCapColor = 1 << 5,
            SelectionOccluded = 1 << 6,
            SelectionVisible = 1 << 7,
            HighlightOccluded = 1 << 8,
            HighlightVisible = 1 << 9,
            EdgeOverlay = 1 << 10,
            All = BaseOpaque
                  | SmokeDepthPrepass
                  | SmokeBackfaceColor
                  | SmokeFrontfaceColor
                  | ClipCapStencilWrite
                  | ClipCapColor
                  | SelectionOccluded
                  | SelectionVisible
                  | HighlightOccluded
                  | HighlightVisible
                  | EdgeOverlay
        }
        /// <summary>
        /// Render checks each gated pass through IsPassEnabled, and every pass sets its own
        /// rasterizer, depth and blend state, so dropping one pass does not change how the others
        /// are set up. The cap passes depend on each other: without ClipCapStencilWrite the stencil
        /// keeps its cleared 0, so ClipCapColor, which requires bit 0 to be 1, draws nothing.
        /// </summary>
        public DebugRenderPassMask DebugRenderMask { get; set; } = DebugRenderPassMask.All;

        /// <summary>
        /// IsInitialized requires device, context and swap chain all to be set; DeleteResources
        /// releases them last, after every view, buffer and state created from the device.
        /// </summary>
        private ID3D11Device? _device;
        private ID3D11DeviceContext? _context;
        private IDXGISwapChain1? _swapChain;
        /// <summary>
        /// The render target view wraps swap chain buffer 0, and the depth texture and its view
        /// match the window size. Resize releases and recreates all three, because DXGI refuses to
        /// resize buffers while views of them are still alive.
        /// </summary>
        private ID3D11RenderTargetView? _rtv;
        private ID3D11Texture2D? _depthTex;
        private ID3D11DepthStencilView? _dsv;
        private ID3D11VertexShader? _vs;
        private ID3D11PixelShader? _ps;
        private ID3D11InputLayout? _layout;
        /// <summary>
        /// One constant buffer bound to slot b0 of both mesh shaders; UpdateConstantBuffer
        /// overwrites it before every draw, so each pass sets the color and flags it needs.
        /// </summary>
        private ID3D11Buffer? _cb;
        private ID3D11VertexShader? _bgVs;
        private ID3D11PixelShader? _bgPs;

        /// <summary>
        /// Mesh vertex buffer with 6 floats per vertex (position then normal), its index buffer and
        /// the index count. Every overlay pass that rebinds other buffers rebinds these afterwards.
        /// </summary>
        private ID3D11Buffer? _vb;
        private ID3D11Buffer? _ib;
        private int _indexCount;

        /// <summary>
        /// Edge indices point into the mesh vertex buffer and are drawn as a line list, so each
        /// pair of indices is one segment. The measurement buffers carry their own vertices in the
        /// same 6-float layout.
        /// </summary>
        private ID3D11Buffer? _edgeIb;
        private int _edgeIndexCount;
        private ID3D11Buffer? _measureLineVb;
        private ID3D11Buffer? _measureLineIb;
        private int _measureLineIndexCount;
        /// <summary>
        /// One color per measurement segment, in the same order as the segments in the line buffer;
        /// Render uses entry i for indices 2i and 2i+1.
        /// </summary>
        private Vector4[] _measureLineColors = Array.Empty<Vector4>();
        private ID3D11Buffer? _measurePointVb;
        private ID3D11Buffer? _measurePointIb;
        private int _measurePointIndexCount;
        /// <summary>
        /// One color per point marker; Render uses entry i for the six indices of marker i.
        /// </summary>
        private Vector4[] _measurePointColors = Array.Empty<Vector4>();

        /// <summary>
        /// Highlight and selection buffers hold copies of triangle index triples taken from
        /// _cpuIndices, so they draw against the mesh vertex buffer without a vertex buffer of
        /// their own.
        /// </summary>
        private ID3D11Buffer? _hlIb;
        private int _hlIndexCount;

        private ID3D11Buffer? _selIb;
        private int _selIndexCount;

        /// <summary>
        /// Section cap geometry uses the mesh vertex layout. _capDirty marks that the clip flag,
        /// clip plane or mesh changed, and Render rebuilds the cap before the next shaded frame.
        /// </summary>
        private ID3D11Buffer? _capVb;
        private ID3D11Buffer? _capIb;
        private int _capIndexCount = 0;
        private bool _capDirty = false;

        /// <summary>
        /// Blend, rasterizer and depth-stencil state objects are created once in
        /// CreateShadersAndStates; Render picks among them per pass and never creates states while
        /// drawing.
        /// </summary>
        private ID3D11BlendState? _blendAlpha;
        private ID3D11BlendState? _blendNoColorWrite;
        private ID3D11RasterizerState? _rsSolidCullBack;
        private ID3D11RasterizerState? _rsSolidCullNone;
        private ID3D11RasterizerState? _rsSolidCullFront;
        private ID3D11RasterizerState? _rsWireCullBack;
        private ID3D11RasterizerState? _rsWireCullNone;
        private ID3D11RasterizerState? _rsCapBias;   // backface/cap 在同深度 z-fight 时抬一层
        private ID3D11DepthStencilState? _dsWrite;
        private ID3D11DepthStencilState? _dsNoWrite;
        private ID3D11DepthStencilState? _dsGreaterNoWrite;
        private ID3D11DepthStencilState? _dsDisabled;
        private ID3D11DepthStencilState? _dsStencilWrite;
        private ID3D11DepthStencilState? _dsStencilTest;

        /// <summary>
        /// Cloned copies of the last uploaded vertex and index arrays, plus positions extracted
        /// from them. Picking, cap estimation and marker sizing read these, so they stay usable
        /// without reading back from the GPU.
        /// </summary>
        private nint _hwnd;
        private float[]? _cpuPackedPosNrm;
        private int[]? _cpuIndices;
        private Vector3[]? _cpuPos;

        /// <summary>
        /// Per-triangle face and part ids indexed by triangle number, and the reverse map from face
        /// id to triangle numbers. A highlight face id of -1 means that nothing is highlighted.
        /// </summary>
        private int[]? _triFaceIds;
        private int[]? _triPartIds;
        private Dictionary<int, int[]>? _faceToTris;
        private int _highlightFaceId = -1;
        /// <summary>
        /// Runs of consecutive triangles that share a part id and a colored face id. When this is
        /// null, the base passes draw the whole index buffer in one fallback color.
        /// </summary>
        private List<ColorDrawUnit>? _drawUnits;
        /// <summary>
        /// Color tables indexed by face id and by part id; an out-of-range id or an entry whose
        /// HasColor is false falls back to the next source in DrawBaseMeshPass.
        /// </summary>
        private StepBridgeNative.PartColorInfo[]? _faceColors;
        private StepBridgeNative.PartColorInfo[]? _partColors;
        /// <summary>
        /// Passed as the blend factor argument; none of the blend states created here blend by the
        /// factor, so its value has no effect on the output.
        /// </summary>
        private static readonly Color4 BlendZero = new Color4(0f, 0f, 0f, 0f);
        /// <summary>
        /// Optional callback that receives one formatted line from LogPass for every pass Render
        /// draws.
        /// </summary>
        private Action<string>? _debugLogSink;

        /// <summary>
        /// Default selection colors; SetSelectionColors replaces them and ResetSelectionColors
        /// restores them. The occluded alpha acts as a scale and an upper bound in the occluded
        /// selection pass, not as the final alpha.
        /// </summary>
        private static readonly Vector4 DefaultSelectionVisibleColor = new Vector4(1.0f, 0.58f, 0.12f, 0.18f);
        private static readonly Vector4 DefaultSelectionOccludedColor = new Vector4(1.0f, 0.58f, 0.12f, 0.22f);
        private Vector4 _selectionVisibleColor = DefaultSelectionVisibleColor;
        private Vector4 _selectionOccludedColor = DefaultSelectionOccludedColor;
        /// <summary>
        /// The first flag gates the occluded selection pass; the second switches the selection
        /// passes between cull-none and cull-back rasterizer states.
        /// </summary>
        private bool _selectionShowOccluded = true;
        private bool _selectionTwoSided = true;

        /// <summary>
        /// With twoSided off, TryPick drops a triangle unless the dot product of its unnormalized
        /// normal and the ray direction is below minus this value. Triangles seen edge-on, whose
        /// dot product lies within the tolerance of zero, are dropped as well; because the normal
        /// is not normalized, larger triangles give larger dot products.
        /// </summary>
        public float BackfaceCullEps { get; set; } = 1e-6f;

        public bool IsInitialized => _device != null && _context != null && _swapChain != null;
        /// <summary>
        /// Reported backend; DeleteResources resets it to Hardware, and IsUsingWarp just compares
        /// against Warp.
        /// </summary>
        public DeviceBackend CurrentBackend { get; private set; } = DeviceBackend.Hardware;
        public bool IsUsingWarp => CurrentBackend == DeviceBackend.Warp;

        /// <summary>
        /// The plane is stored as (nx, ny, nz, d). Points where nx*x+ny*y+nz*z+d is at least zero
        /// are kept by the pixel shader and by TryPick; the other side is cut away.
        /// </summary>
        private bool _clipEnabled = false;
        private Vector4 _clipPlane = new Vector4(1, 0, 0, 0);

        public enum DeviceBackend
        {
            Hardware,
            Warp
        }

        /// <summary>
        /// A contiguous range of the mesh index buffer drawn with one color: StartIndex and
        /// IndexCount are multiples of 3, and FaceId is -1 when the run's face has no face color.
        /// </summary>
        private readonly struct ColorDrawUnit
        {
            public readonly int StartIndex;
            public readonly int IndexCount;
            public readonly int PartId;
            public readonly int FaceId;

            public ColorDrawUnit(int startIndex, int indexCount, int partId, int faceId)
            {
                StartIndex = startIndex;
                IndexCount = indexCount;
                PartId = partId;
                FaceId = faceId;
            }
        }

        /// <summary>
        /// T is the distance along the normalized pick ray from its near-plane origin, Position is
        /// the hit point, and FaceId is -1 when no face ids cover the hit triangle.
        /// </summary>
        public readonly struct PickResult
        {
            public readonly bool Hit;
            public readonly float T;
            public readonly int TriIndex;
            public readonly int FaceId;
            public readonly Vector3 Position;
            public PickResult(bool hit, float t, int triIndex, int faceId, Vector3 pos)
            {
                Hit = hit; T = t; TriIndex = triIndex; FaceId = faceId; Position = pos;
            }
        }
        /// <summary>
        /// P2 and P3 hold the same loop in plane coordinates and in world coordinates, index for
        /// index. Area2 is twice the signed area, positive for counter-clockwise order, and is
        /// computed once in the constructor.
        /// </summary>
        private sealed class CapLoop
        {
            public List<Vector2> P2;
            public List<Vector3> P3;
            public float Area2;
            public CapLoop(List<Vector2> p2, List<Vector3> p3)
            {
                P2 = p2; P3 = p3; Area2 = PolygonArea2(p2);
            }
        }

        /// <summary>
        /// Two 64-byte matrices plus five float4 make 208 bytes, a multiple of 16 as constant
        /// buffers require. The field order must match the cbuffer in both shaders. LightingParams
        /// holds ambient in x, a lighting flag in y and a clipping flag in z; flags count as on
        /// above 0.5.
        /// </summary>
        private struct CB
        {
            public Matrix4x4 View;
            public Matrix4x4 Proj;
            public Vector4 Color;
            public Vector4 KeyLightDirIntensity;
            public Vector4 FillLightDirIntensity;
            public Vector4 LightingParams;
            public Vector4 ClipPlane;
        }

        /// <summary>
        /// The input position is passed through as worldPos with no model matrix, so the clip plane
        /// works in the same space as the uploaded vertices. row_major with mul(v, M) matches the
        /// System.Numerics row-vector layout. Normals are moved into view space, so the constant
        /// light directions stay fixed relative to the camera.
        /// </summary>
        private const string VS_HLSL = @"
cbuffer CB : register(b0)
{
    row_major float4x4 View;
    row_major float4x4 Proj;
    float4 Color;
    float4 KeyLightDirIntensity;
    float4 FillLightDirIntensity;
    float4 LightingParams;
    float4 ClipPlane;
};

struct VSIn
{
    float3 pos : POSITION;
    float3 nrm : NORMAL;
};

struct VSOut
{
    float4 pos      : SV_POSITION;
    float3 nrm      : TEXCOORD0;
    float3 worldPos : TEXCOORD1;
};

VSOut VSMain(VSIn i)
{
    VSOut o;

    o.worldPos = i.pos;

    float4 vpos = mul(float4(i.pos, 1), View);
    o.pos = mul(vpos, Proj);

    float3 vn = mul(float4(i.nrm, 0), View).xyz;
    o.nrm = normalize(vn);
    return o;
}
";

        /// <summary>
        /// clip(s) discards the pixel when the plane value is negative. With lighting on, the light
        /// is ambient plus key and fill, capped at 1.15: a normal facing the key light with no fill
        /// gives 0.30+0.85 = 1.15, exactly the cap. Alpha comes unchanged from Color.a.
        /// </summary>
        private const string PS_HLSL = @"
cbuffer CB : register(b0)
{
    row_major float4x4 View;
    row_major float4x4 Proj;
    float4 Color;
    float4 KeyLightDirIntensity;
    float4 FillLightDirIntensity;
    float4 LightingParams;
    float4 ClipPlane;
};

struct PSIn
{
    float4 pos      : SV_POSITION;
    float3 nrm      : TEXCOORD0;
    float3 worldPos : TEXCOORD1;
};

float4 PSMain(PSIn i) : SV_TARGET
{
    if (LightingParams.z > 0.5)
    {
        float s = dot(ClipPlane, float4(i.worldPos, 1));
        clip(s);
    }

    float3 base = Color.rgb;

    if (LightingParams.y > 0.5)
    {
        float3 N = normalize(i.nrm);
        float3 keyDir = normalize(KeyLightDirIntensity.xyz);
        float3 fillDir = normalize(FillLightDirIntensity.xyz);
        float key = KeyLightDirIntensity.w * max(dot(N, keyDir), 0.0);
        float fill = FillLightDirIntensity.w * max(dot(N, fillDir), 0.0);
        float light = min(LightingParams.x + key + fill, 1.15);
        base *= light;
    }

    return float4(base, Color.a);
}
";

        /// <summary>
        /// No vertex buffer is needed: SV_VertexID 0, 1 and 2 give (-1,-1), (-1,3) and (3,-1), a
        /// triangle that covers the whole clip square. uv rescales clip x and y into the 0..1
        /// range.
        /// </summary>
        private const string BG_VS_HLSL = @"
struct VSOut
{
    float4 pos : SV_POSITION;
    float2 uv  : TEXCOORD0;
};

VSOut BGVSMain(uint vid : SV_VertexID)
{
    VSOut o;

    float2 pos;
    if (vid == 0) pos = float2(-1.0, -1.0);
    else if (vid == 1) pos = float2(-1.0, 3.0);
    else pos = float2(3.0, -1.0);

    o.pos = float4(pos, 0.0, 1.0);
    o.uv = float2(0.5 * (pos.x + 1.0), 1.0 - 0.5 * (pos.y + 1.0));
    return o;
}
";

        /// <summary>
        /// Blends two constant colors by the clamped uv.y; no constant buffer is read, so
        /// DrawBackground unbinds slot b0.
        /// </summary>
        private const string BG_PS_HLSL = @"
struct PSIn
{
    float4 pos : SV_POSITION;
    float2 uv  : TEXCOORD0;
};

float4 BGPSMain(PSIn i) : SV_TARGET
{
    const float3 top = float3(0.2902, 0.3098, 0.3412);
    const float3 bottom = float3(0.1176, 0.1294, 0.1529);
    float t = saturate(i.uv.y);
    return float4(lerp(bottom, top, t), 1.0);
}
";

        /// <summary>
        /// The order matters: the views need the swap chain's back buffer, and the shaders and
        /// states need the device. The window handle is kept for later use.
        /// </summary>
        public void Initialize(nint hwnd, int width, int height, bool preferWarp = false)
        {
            _hwnd = hwnd;
            CreateDeviceAndSwapChain(hwnd, width, height, preferWarp);
            CreateSizeDependentResources(width, height);
            CreateShadersAndStates();
        }

        /// <summary>
        /// DeleteResources also drops the uploaded mesh, the pick data, the overlays and the
        /// backend flag, so the caller must upload mesh, ids, colors and edges again after this
        /// call.
        /// </summary>
        public void Reinitialize(nint hwnd, int width, int height, bool preferWarp = false)
        {
            DeleteResources();
            Initialize(hwnd, width, height, preferWarp);
        }

        /// <summary>
        /// No-op before Initialize. The size is clamped to at least 1, and two B8G8R8A8 buffers are
        /// requested; the depth texture is recreated to match the new size.
        /// </summary>
        public void Resize(int width, int height)
        {
            if (!IsInitialized) return;

            DisposeSizeDependentResources();
            _swapChain!.ResizeBuffers(2, (uint)Math.Max(1, width), (uint)Math.Max(1, height), Format.B8G8R8A8_UNorm, SwapChainFlags.None);
            CreateSizeDependentResources(width, height);
        }

        /// <summary>
        /// Each vertex is 6 floats (position, normal). Empty input drops every mesh buffer and all
        /// pick data. Otherwise DisposeMeshBuffers also removes edges, highlight, selection,
        /// measurement overlay and cap, so those must be set again. Face and part ids from an
        /// earlier call are kept and applied to the new indices.
        /// </summary>
        public void UploadMesh(float[] packedPosNrm, int[] indices)
        {
            if (!IsInitialized) return;

            if (packedPosNrm == null || packedPosNrm.Length == 0 || indices == null || indices.Length == 0)
            {
                DisposeMeshBuffers();
                ClearPickData();
                _triPartIds = null;
                _drawUnits = null;
                return;
            }

            DisposeMeshBuffers();

            _vb = CreateBufferFromArray(packedPosNrm, BindFlags.VertexBuffer);
            _ib = CreateBufferFromArray(indices, BindFlags.IndexBuffer);
            _indexCount = indices.Length;

            // CachePickData must come first, because the highlight buffer and the draw units both
            // read the _cpuIndices and _faceToTris it rebuilds.
            CachePickData(packedPosNrm, indices);
            RebuildHighlightIndexBufferIfNeeded();
            RebuildDrawUnits();

            // 重新绘制剖面
            _capDirty = true;
        }

        /// <summary>
        /// Expects one face id per triangle and clones the array. Calling this before UploadMesh
        /// stores the ids with a null map until UploadMesh's CachePickData builds it. If there are
        /// fewer ids than triangles the map stays null, and face highlight and face selection find
        /// nothing.
        /// </summary>
        public void UploadTriFaceIds(int[]? triFaceIds)
        {
            if (triFaceIds == null || triFaceIds.Length == 0)
            {
                _triFaceIds = null;
                _faceToTris = null;
                RebuildDrawUnits();

                ClearHighlight();
                ClearSelection();
                return;
            }

            _triFaceIds = (int[])triFaceIds.Clone();
            BuildFaceToTriMap();
            RebuildDrawUnits();
            RebuildHighlightIndexBufferIfNeeded();
        }

        /// <summary>
        /// The null path nulls the draw units directly instead of rebuilding them, so base passes
        /// use the single fallback color until the next rebuild, even if face colors are set.
        /// </summary>
        public void UploadTriPartIds(int[]? triPartIds)
        {
            if (triPartIds == null || triPartIds.Length == 0)
            {
                _triPartIds = null;
                _drawUnits = null;
                return;
            }

            _triPartIds = (int[])triPartIds.Clone();
            RebuildDrawUnits();
        }

        /// <summary>
        /// No rebuild is needed: run boundaries depend on part ids, not part colors, and
        /// DrawBaseMeshPass looks the colors up per unit at draw time.
        /// </summary>
        internal void SetPartColors(StepBridgeNative.PartColorInfo[]? partColors)
        {
            _partColors = partColors == null || partColors.Length == 0
                ? null
                : (StepBridgeNative.PartColorInfo[])partColors.Clone();
        }

        /// <summary>
        /// Rebuilds the runs because GetTriDrawFaceId maps faces without a color to -1. Changing
        /// which faces have colors therefore changes where runs split.
        /// </summary>
        internal void SetFaceColors(StepBridgeNative.PartColorInfo[]? faceColors)
        {
            _faceColors = faceColors == null || faceColors.Length == 0
                ? null
                : (StepBridgeNative.PartColorInfo[])faceColors.Clone();
            RebuildDrawUnits();
        }

        public void SetDebugLogSink(Action<string>? sink)
        {
            _debugLogSink = sink;
        }

        /// <summary>
        /// Replaces any previous edges. It is ignored before Initialize; null or empty input just
        /// leaves no edges drawn.
        /// </summary>
        public void UploadEdges(int[]? edgeIndices)
        {
            if (!IsInitialized) return;

            _edgeIb?.Dispose();
            _edgeIb = null;
            _edgeIndexCount = 0;

            if (edgeIndices == null || edgeIndices.Length == 0)
                return;

            _edgeIb = CreateBufferFromArray(edgeIndices, BindFlags.IndexBuffer);
            _edgeIndexCount = edgeIndices.Length;
        }

        /// <summary>
        /// Releases both measurement buffers and empties the color arrays; it does not need the
        /// device, so DisposeMeshBuffers can call it at any time.
        /// </summary>
        internal void ClearMeasurementOverlay()
        {
            _measureLineVb?.Dispose();
            _measureLineVb = null;
            _measureLineIb?.Dispose();
            _measureLineIb = null;
            _measureLineIndexCount = 0;
            _measureLineColors = Array.Empty<Vector4>();

            _measurePointVb?.Dispose();
            _measurePointVb = null;
            _measurePointIb?.Dispose();
            _measurePointIb = null;
            _measurePointIndexCount = 0;
            _measurePointColors = Array.Empty<Vector4>();
        }

        /// <summary>
        /// Always clears first, so passing null removes the overlay. Line colors come from each
        /// line's Color and point colors from each point's StrokeColor, converted from 0..255 bytes
        /// to 0..1.
        /// </summary>
        internal void SetMeasurementOverlay(MeasurementOverlayData? overlay)
        {
            ClearMeasurementOverlay();

            if (!IsInitialized || overlay == null)
                return;

            if (overlay.Lines.Count > 0)
            {
                _measureLineColors = new Vector4[overlay.Lines.Count];
                for (int i = 0; i < overlay.Lines.Count; i++)
                    _measureLineColors[i] = ToVector4(overlay.Lines[i].Color);
            }
            if (overlay.Points.Count > 0)
            {
                _measurePointColors = new Vector4[overlay.Points.Count];
                for (int i = 0; i < overlay.Points.Count; i++)
                    _measurePointColors[i] = ToVector4(overlay.Points[i].StrokeColor);
            }

            if (overlay.Lines.Count > 0)
                BuildMeasurementLineBuffers(overlay);
            if (overlay.Points.Count > 0)
                BuildMeasurementPointBuffers(overlay);
        }

        /// <summary>
        /// A negative id clears the highlight. Asking for the same face while its buffer exists
        /// returns early, so repeated picks on one face do not recreate the GPU buffer; an unknown
        /// face leaves the buffer empty.
        /// </summary>
        public void SetHighlightFace(int faceId)
        {
            if (faceId < 0)
            {
                ClearHighlight();
                return;
            }

            if (_highlightFaceId == faceId && _hlIb != null && _hlIndexCount > 0)
                return;

            _highlightFaceId = faceId;
            RebuildHighlightIndexBuffer();
        }

        public void ClearHighlight()
        {
            _highlightFaceId = -1;
            _hlIb?.Dispose();
            _hlIb = null;
            _hlIndexCount = 0;
        }

        public void ClearSelection()
        {
            _selIb?.Dispose();
            _selIb = null;
            _selIndexCount = 0;
        }

        /// <summary>
        /// Each channel is clamped to 0..1; for example (1.2, 0.5, -0.1, 0.3) is stored as (1, 0.5,
        /// 0, 0.3).
        /// </summary>
        public void SetSelectionColors(Vector4 visibleColor, Vector4 occludedColor)
        {
            _selectionVisibleColor = ClampColor01(visibleColor);
            _selectionOccludedColor = ClampColor01(occludedColor);
        }

        public void ResetSelectionColors()
        {
            _selectionVisibleColor = DefaultSelectionVisibleColor;
            _selectionOccludedColor = DefaultSelectionOccludedColor;
        }

        public void SetSelectionBehavior(bool showOccluded, bool twoSided)
        {
            _selectionShowOccluded = showOccluded;
            _selectionTwoSided = twoSided;
        }

        public void ResetSelectionBehavior()
        {
            _selectionShowOccluded = true;
            _selectionTwoSided = true;
        }

        /// <summary>
        /// Splits triangles into runs that share part id and draw face id. Example: part ids
        /// [3,3,3,7], face ids [10,11,11,12], only face 11 colored: draw face ids become
        /// [-1,11,11,-1], giving units (start 0, count 3), (3, 6) and (9, 3).
        /// </summary>
        private void RebuildDrawUnits()
        {
            _drawUnits = null;
            if (_cpuIndices == null || _cpuIndices.Length < 3)
                return;

            // The triangle count is cut to the shortest of the index-derived count, the part ids
            // and the face ids when present. Triangles past that count fall in no unit, so the
            // base passes do not draw them while units exist.
            int triCount = _cpuIndices.Length / 3;
            if (_triPartIds != null && _triPartIds.Length != 0)
                triCount = Math.Min(triCount, _triPartIds.Length);
            if (_triFaceIds != null && _triFaceIds.Length != 0)
                triCount = Math.Min(triCount, _triFaceIds.Length);
            if (triCount <= 0)
                return;

            // The capacity hint is capped at 4096 so that huge meshes with few color changes do
            // not reserve one slot per triangle.
            List<ColorDrawUnit> units = new List<ColorDrawUnit>(Math.Min(triCount, 4096));
            int runStartTri = 0;
            int currentPartId = GetTriPartId(0);
            int currentFaceId = GetTriDrawFaceId(0);

            for (int tri = 1; tri < triCount; tri++)
            {
                int nextPartId = GetTriPartId(tri);
                int nextFaceId = GetTriDrawFaceId(tri);
                // A change in either id closes the current run at this triangle; StartIndex and
                // IndexCount are triangle counts times 3 because the index buffer holds three
                // indices per triangle.
                if (nextPartId != currentPartId || nextFaceId != currentFaceId)
                {
                    units.Add(new ColorDrawUnit(runStartTri * 3, (tri - runStartTri) * 3, currentPartId, currentFaceId));
                    runStartTri = tri;
                    currentPartId = nextPartId;
                    currentFaceId = nextFaceId;
                }
            }

            // The final run is added after the loop, so at least one unit exists whenever triCount
            // is positive.
            units.Add(new ColorDrawUnit(runStartTri * 3, (triCount - runStartTri) * 3, currentPartId, currentFaceId));
            _drawUnits = units;
        }

        /// <summary>
        /// Returns -1 for missing ids, which lets meshes without part ids form one run as long as
        /// face colors do not split it.
        /// </summary>
        private int GetTriPartId(int tri)
        {
            if (_triPartIds == null || tri < 0 || tri >= _triPartIds.Length)
                return -1;
            return _triPartIds[tri];
        }

        /// <summary>
        /// Faces without a resolvable color collapse to -1, so neighboring uncolored faces of one
        /// part merge into a single draw instead of splitting the run.
        /// </summary>
        private int GetTriDrawFaceId(int tri)
        {
            if (_triFaceIds == null || tri < 0 || tri >= _triFaceIds.Length)
                return -1;

            int faceId = _triFaceIds[tri];
            if (!FaceHasColor(faceId))
                return -1;

            return faceId;
        }

        private bool FaceHasColor(int faceId)
        {
            if (_faceColors == null || faceId < 0 || faceId >= _faceColors.Length)
                return false;
            return _faceColors[faceId].HasColor;
        }

        /// <summary>
        /// Succeeds only when the face index is in range and the entry has a color; the channels
        /// are clamped to 0..1 before use.
        /// </summary>
        private bool TryResolveFaceColor(int faceId, out Vector4 color)
        {
            color = default;
            if (_faceColors == null || faceId < 0 || faceId >= _faceColors.Length)
                return false;

            var info = _faceColors[faceId];
            if (!info.HasColor)
                return false;

            var c = info.Color;
            color = new Vector4(
                Math.Clamp(c.X, 0.0f, 1.0f),
                Math.Clamp(c.Y, 0.0f, 1.0f),
                Math.Clamp(c.Z, 0.0f, 1.0f),
                Math.Clamp(c.W, 0.0f, 1.0f));
            return true;
        }

        /// <summary>
        /// Returns the fallback for an out-of-range part or an entry without a color; otherwise the
        /// part color with every channel clamped to 0..1.
        /// </summary>
        private Vector4 ResolvePartColor(int partId, Vector4 fallback)
        {
            if (_partColors == null || partId < 0 || partId >= _partColors.Length)
                return fallback;

            var info = _partColors[partId];
            if (!info.HasColor)
                return fallback;

            var c = info.Color;
            return new Vector4(
                Math.Clamp(c.X, 0.0f, 1.0f),
                Math.Clamp(c.Y, 0.0f, 1.0f),
                Math.Clamp(c.Z, 0.0f, 1.0f),
                Math.Clamp(c.W, 0.0f, 1.0f));
        }

        /// <summary>
        /// Keeps RGB and replaces alpha with a value clamped to 0..1; the translucent passes use it
        /// to set per-pass opacity.
        /// </summary>
        private static Vector4 WithAlpha(Vector4 color, float alpha)
        {
            return new Vector4(color.X, color.Y, color.Z, Math.Clamp(alpha, 0.0f, 1.0f));
        }

        private bool IsPassEnabled(DebugRenderPassMask pass)
        {
            return (DebugRenderMask & pass) != 0;
        }

        /// <summary>
        /// With the null-conditional call the interpolated string is built only when a sink is set,
        /// so logging costs nothing per frame when it is off.
        /// </summary>
        private void LogPass(
            string name,
            string depthState,
            string blendState,
            string rasterizerState,
            string stencilState,
            string cullMode,
            string bias)
        {
            _debugLogSink?.Invoke(
                $"pass={name} depth={depthState} blend={blendState} rasterizer={rasterizerState} stencil={stencilState} cull={cullMode} bias={bias}");
        }

        /// <summary>
        /// For each unit the color comes from the face, then the part, then the fallback, but alpha
        /// always comes from the fallback, so per-pass opacity overrides any alpha in the color
        /// tables. Each unit costs one constant buffer update and one indexed draw;
        /// fallbackIndexCount is used only when no units exist.
        /// </summary>
        private void DrawBaseMeshPass(
            ID3D11DeviceContext ctx,
            CB cbBase,
            int fallbackIndexCount,
            Vector4 fallbackColor,
            bool useLighting)
        {
            if (_drawUnits == null || _drawUnits.Count == 0)
            {
                CB drawCb = cbBase;
                drawCb.Color = fallbackColor;
                drawCb.LightingParams.Y = useLighting ? 1.0f : 0.0f;
                UpdateConstantBuffer(drawCb);
                ctx.DrawIndexed((uint)fallbackIndexCount, 0, 0);
                return;
            }

            for (int i = 0; i < _drawUnits.Count; i++)
            {
                var unit = _drawUnits[i];
                if (unit.IndexCount <= 0)
                    continue;

                CB drawCb = cbBase;
                if (!TryResolveFaceColor(unit.FaceId, out Vector4 faceColor))
                    faceColor = ResolvePartColor(unit.PartId, fallbackColor);
                drawCb.Color = faceColor;
                drawCb.Color.W = fallbackColor.W;
                drawCb.LightingParams.Y = useLighting ? 1.0f : 0.0f;
                UpdateConstantBuffer(drawCb);
                ctx.DrawIndexed((uint)unit.IndexCount, (uint)unit.StartIndex, 0);
            }
        }

        /// <summary>
        /// Clears the previous selection first, so an empty, uninitialized or unmapped call leaves
        /// nothing selected. Ids missing from the map are skipped, and a face id listed twice adds
        /// its triangles twice.
        /// </summary>
        public void SetSelectionFaces(int[]? faceIds)
        {
            ClearSelection();

            if (faceIds == null || faceIds.Length == 0)
                return;
            if (!IsInitialized)
                return;
            if (_cpuIndices == null)
                return;
            if (_faceToTris == null)
                return;

            // Capacity guesses 96 indices per face and is capped at 256000 entries.
            var selected = new List<int>(Math.Min(256000, faceIds.Length * 96));

            for (int i = 0; i < faceIds.Length; i++)
            {
                int faceId = faceIds[i];
                if (!_faceToTris.TryGetValue(faceId, out var tris) || tris == null || tris.Length == 0)
                    continue;

                for (int j = 0; j < tris.Length; j++)
                {
                    int tri = tris[j];
                    int baseIdx = tri * 3;
                    // The unsigned compare also rejects negative triangle numbers, so an
                    // out-of-range triangle is skipped instead of throwing.
                    if ((uint)(baseIdx + 2) >= (uint)_cpuIndices.Length)
                        continue;

                    selected.Add(_cpuIndices[baseIdx + 0]);
                    selected.Add(_cpuIndices[baseIdx + 1]);
                    selected.Add(_cpuIndices[baseIdx + 2]);
                }
            }

            if (selected.Count == 0)
                return;

            var selIdx = selected.ToArray();

            _selIb = CreateBufferFromArray(selIdx, BindFlags.IndexBuffer);
            _selIndexCount = selIdx.Length;
        }

        /// <summary>
        /// The indices are copied into a GPU buffer as they are and drawn as a triangle list
        /// against the mesh vertex buffer, so they must refer to mesh vertices in triples.
        /// </summary>
        public void SetSelectionIndices(int[]? indices)
        {
            ClearSelection();

            if (indices == null || indices.Length == 0)
                return;
            if (!IsInitialized)
                return;

            _selIb = CreateBufferFromArray(indices, BindFlags.IndexBuffer);
            _selIndexCount = indices.Length;
        }

        /// <summary>
        /// Tests the ray against every triangle in turn and keeps the nearest hit, so the cost
        /// grows with triangle count. Triangles with out-of-range vertex indices are skipped. When
        /// clipping is on, a hit on the cut-away side is ignored, matching what the pixel shader
        /// discards.
        /// </summary>
        public bool TryPick(
            int mouseX, int mouseY,
            int viewportW, int viewportH,
            Matrix4x4 view,
            Matrix4x4 proj,
            bool twoSided,
            out PickResult result)
        {
            result = default;
            if (_cpuPos == null || _cpuIndices == null || _cpuIndices.Length < 3)
                return false;

            var (ro, rd) = MakePickRay(mouseX, mouseY, viewportW, viewportH, view, proj);

            float bestT = float.PositiveInfinity;
            int bestTri = -1;
            Vector3 bestPos = default;
            // The plane is normalized, but only the sign of the plane value is used below, so this
            // matches the shader test for any non-zero normal length.
            bool clipOn = ClipEnabled;
            Vector4 pPick = NormalizePlane(ClipPlane);

            int triCount = _cpuIndices.Length / 3;

            for (int tri = 0; tri < triCount; tri++)
            {
                int ia = _cpuIndices[tri * 3 + 0];
                int ib = _cpuIndices[tri * 3 + 1];
                int ic = _cpuIndices[tri * 3 + 2];
                if ((uint)ia >= (uint)_cpuPos.Length || (uint)ib >= (uint)_cpuPos.Length || (uint)ic >= (uint)_cpuPos.Length)
                    continue;

                Vector3 p0 = _cpuPos[ia];
                Vector3 p1 = _cpuPos[ib];
                Vector3 p2 = _cpuPos[ic];

                // With twoSided off, only triangles whose normal opposes the ray survive, which
                // mirrors the counter-clockwise front faces of the cull-back rasterizer state.
                if (!twoSided)
                {
                    Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
                    if (Vector3.Dot(n, rd) >= -BackfaceCullEps)
                        continue;
                }

                if (RayTri(ro, rd, p0, p1, p2, out float t))
                {
                    if (t < bestT)
                    {
                        Vector3 hit = ro + rd * t;
                        // A hit on the clipped side is skipped with continue, so a farther
                        // triangle on the kept side can still win later in the loop.
                        if (clipOn)
                        {
                            float s = pPick.X * hit.X + pPick.Y * hit.Y + pPick.Z * hit.Z + pPick.W;
                            if (s < 0.0f)
                                continue;
                        }

                        bestT = t;
                        bestTri = tri;
                        bestPos = hit;
                    }
                }
            }

            if (bestTri < 0)
                return false;

            // The face id stays -1 when face ids are absent or shorter than the triangle count.
            int faceId = -1;
            if (_triFaceIds != null && bestTri >= 0 && bestTri < _triFaceIds.Length)
                faceId = _triFaceIds[bestTri];

            result = new PickResult(true, bestT, bestTri, faceId, bestPos);
            return true;
        }

        /// <summary>
        /// On a hit with a known face it highlights that face; on a hit without a face id it clears
        /// the highlight. On a miss it returns false and leaves the current highlight as it was.
        /// </summary>
        public bool TryPickAndHighlight(
            int mouseX, int mouseY,
            int viewportW, int viewportH,
            Matrix4x4 view,
            Matrix4x4 proj,
            bool twoSided,
            out PickResult result)
        {
            if (!TryPick(mouseX, mouseY, viewportW, viewportH, view, proj, twoSided, out result))
                return false;

            if (result.FaceId >= 0)
                SetHighlightFace(result.FaceId);
            else
                ClearHighlight();

            return true;
        }

        /// <summary>
        /// Marking the cap dirty only on a real change avoids rebuilding the section when the same
        /// value is set every frame.
        /// </summary>
        public bool ClipEnabled
        {
            get => _clipEnabled;
            set
            {
                if (_clipEnabled == value) return;
                _clipEnabled = value;
                _capDirty = true;
            }
        }

        /// <summary>
        /// A change with squared length below 1e-18 (each component moving by roughly less than
        /// 1e-9) counts as no change and keeps the cached cap.
        /// </summary>
        public Vector4 ClipPlane
        {
            get => _clipPlane;
            set
            {
                if ((value - _clipPlane).LengthSquared() < 1e-18f) return;
                _clipPlane = value;
                _capDirty = true;
            }
        }

        /// <summary>
        /// A near-zero normal falls back to +X. Example: normal (0,0,2) and point (0,0,5) give the
        /// plane (0,0,1,-5), so points with z of at least 5 are kept.
        /// </summary>
        public void SetClipPlaneFromPointNormal(Vector3 normal, Vector3 point, bool enabled = true)
        {
            if (normal.LengthSquared() < 1e-20f)
                normal = Vector3.UnitX;
            normal = Vector3.Normalize(normal);
            float d = -Vector3.Dot(normal, point);
            ClipPlane = new Vector4(normal, d);
            ClipEnabled = enabled;
        }

        /// <summary>
        /// Pass order: rebuild the cap if needed, clear, background, base mesh (one opaque pass or
        /// three translucent passes), cap stencil and color, selection, highlight, edges,
        /// measurement lines and markers, then present. Every overlay rebinds the mesh buffers when
        /// it finishes.
        /// </summary>
        public void Render(
            Matrix4x4 view,
            Matrix4x4 proj,
            int width,
            int height,
            MeshRenderMode mode,
            bool twoSided,
            bool showEdgesInShaded,
            float opacity)
        {
            if (!IsInitialized) return;
            if (_rtv == null || _dsv == null) return;

            bool wire = (mode == MeshRenderMode.Wireframe);

            // ===== 静止态重建剖面（不在 Resize 里做）=====
            //   shaded: 还原剖面（先清理，再根据当前 ClipPlane 重建 cap）
            if (_capDirty)
            {
                if (!ClipEnabled)
                {
                    // 仅当真的关闭剖面时才释放缓存；wireframe 模式下保留缓存以便切回 shaded 即时还原
                    DisposeCapBuffers();
                    _capDirty = false;
                }
                else if (!wire)
                {
                    // A failing rebuild is handled by dropping the cap and clearing the dirty
                    // flag, so it is not retried every frame until the plane, the clip flag or the
                    // mesh changes again.
                    try { RebuildClipCapIfPossible(); }
                    catch { DisposeCapBuffers(); }
                    _capDirty = false;
                }
                // wireframe + clipOn：保留 _capDirty=true，等切回 shaded 时一次性重建
            }

            var ctx = _context!;
            // A zero or negative size would give an empty viewport, so both sides are clamped to
            // 1; opacity is clamped into 0..1.
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            float alpha = Math.Clamp(opacity, 0.0f, 1.0f);

            ctx.OMSetRenderTargets(_rtv, _dsv);
            ctx.RSSetViewport(new Viewport(0, 0, width, height, 0.0f, 1.0f));

            // Depth is cleared to 1 so that LessEqual passes for the first surface. Stencil is
            // cleared to 0 because the cap stencil pass inverts bit 0 and the cap color pass tests
            // for it being 1.
            const float BgR = 0.1176f, BgG = 0.1294f, BgB = 0.1529f;
            ctx.ClearRenderTargetView(_rtv, new Color4(BgR, BgG, BgB, 1.0f));
            ctx.ClearDepthStencilView(_dsv, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, 1.0f, 0);
            DrawBackground(ctx);

            // Without a mesh the frame shows only the background and returns before any mesh state
            // is bound.
            if (_vb == null || _ib == null || _indexCount <= 0)
            {
                _swapChain!.Present(1);
                return;
            }

            // The 24-byte stride matches the input layout: POSITION at offset 0 and NORMAL at
            // offset 12.
            uint stride = sizeof(float) * 6;
            uint offset = 0;

            ctx.IASetInputLayout(_layout);
            ctx.IASetVertexBuffers(0, new[] { _vb }, new[] { stride }, new[] { offset });
            ctx.IASetIndexBuffer(_ib, Format.R32_UInt, 0);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

            ctx.VSSetShader(_vs);
            ctx.PSSetShader(_ps);
            ctx.VSSetConstantBuffer(0, _cb);
            ctx.PSSetConstantBuffer(0, _cb);

            Vector4 clipN = NormalizePlane(ClipPlane);

            // Wireframe uses a lighter color with lighting off, shaded uses lighting on with 0.30
            // ambient, and the clip flag goes into LightingParams.z for the pixel shader.
            CB cb = new CB
            {
                View = view,
                Proj = proj,
                Color = wire ? new Vector4(0.90f, 0.90f, 0.92f, 1.0f) : new Vector4(0.78f, 0.78f, 0.80f, 1.0f),
                KeyLightDirIntensity = new Vector4(Vector3.Normalize(new Vector3(0.35f, 0.75f, 0.55f)), 0.85f),
                FillLightDirIntensity = new Vector4(Vector3.Normalize(new Vector3(-0.45f, 0.30f, -0.25f)), 0.20f),
                LightingParams = new Vector4(0.30f, wire ? 0.0f : 1.0f, ClipEnabled ? 1.0f : 0.0f, 0.0f),
                ClipPlane = clipN
            };

            // Opacity at or above 0.999 counts as opaque, so tiny float differences from 1 do not
            // switch to the three-pass translucent path.
            if (wire || alpha >= 0.999f)
            {
                if (IsPassEnabled(DebugRenderPassMask.BaseOpaque))
                {
                    var rsOpaque = SelectRS(wire, twoSided);
                    ctx.RSSetState(rsOpaque);
                    ctx.OMSetDepthStencilState(_dsWrite, 0);
                    ctx.OMSetBlendState(null, BlendZero);
                    LogPass("base opaque", "write/lequal", "none", wire ? "wireframe" : "solid", "off",
                        twoSided ? "none" : "back", "none");
                    DrawBaseMeshPass(ctx, cb, _indexCount, cb.Color, useLighting: !wire);
                }
            }
            else
            {
                // 半透明：深度预写 → 背面颜色（greater-equal）→ 正面颜色（alpha 混合）
                if (IsPassEnabled(DebugRenderPassMask.SmokeDepthPrepass))
                {
                    // The prepass fills depth with the nearest surface while color writes are off;
                    // the passes after it compare against that front-most depth.
                    ctx.RSSetState(twoSided ? _rsSolidCullNone : _rsSolidCullBack);
                    ctx.OMSetDepthStencilState(_dsWrite, 0);
                    ctx.OMSetBlendState(_blendNoColorWrite, BlendZero);
                    LogPass("smoke depth prepass", "write/lequal", "color-write-off", "solid", "off",
                        twoSided ? "none" : "back", "none");
                    CB cbPrepass = cb;
                    cbPrepass.Color.W = 1.0f;
                    DrawBaseMeshPass(ctx, cbPrepass, _indexCount, WithAlpha(cb.Color, 1.0f), useLighting: false);
                }
                if (IsPassEnabled(DebugRenderPassMask.SmokeBackfaceColor))
                {
                    // With front faces culled and a GreaterEqual test, only surfaces at or behind
                    // the nearest depth are drawn, which shows the far side through the body.
                    // Their alpha is 45 percent of opacity, for example 0.5 gives 0.225.
                    ctx.RSSetState(twoSided ? _rsSolidCullNone : _rsSolidCullFront);
                    ctx.OMSetDepthStencilState(_dsGreaterNoWrite, 0);
                    ctx.OMSetBlendState(_blendAlpha, BlendZero);
                    LogPass("smoke backface color pass", "no-write/greater-equal", "alpha", "solid", "off",
                        twoSided ? "none" : "front", "none");
                    float backAlpha = alpha * 0.45f;
                    DrawBaseMeshPass(ctx, cb, _indexCount, WithAlpha(cb.Color, backAlpha), useLighting: true);
                }
                if (IsPassEnabled(DebugRenderPassMask.SmokeFrontfaceColor))
                {
                    // LessEqual without depth writes lets through only fragments at the prepass
                    // depth, so the front-most surface is blended once on top of the back faces.
                    ctx.RSSetState(twoSided ? _rsSolidCullNone : _rsSolidCullBack);
                    ctx.OMSetDepthStencilState(_dsNoWrite, 0);
                    ctx.OMSetBlendState(_blendAlpha, BlendZero);
                    LogPass("smoke frontface color pass", "no-write/lequal", "alpha", "solid", "off",
                        twoSided ? "none" : "back", "none");
                    DrawBaseMeshPass(ctx, cb, _indexCount, WithAlpha(cb.Color, alpha), useLighting: true);
                }
                // Restores opaque defaults so that later passes that set only part of the state
                // start from a known point.
                ctx.OMSetBlendState(null, BlendZero);
                ctx.OMSetDepthStencilState(_dsWrite, 0);
                ctx.RSSetState(SelectRS(false, twoSided));
            }

            // Cap 剖面（剖面开启且不是线框时绘制；Shaded 半透明时主体会通过 stencil 限制断面）
            if (!wire && ClipEnabled && _capVb != null && _capIb != null && _capIndexCount > 0)
            {
                // 同平面 z-fight：给 cap 抬一层 depth bias；单侧 cap 不受 twoSided 影响
                ctx.RSSetState(_rsCapBias ?? _rsSolidCullNone);

                // The cap reuses the mesh shaders and the 24-byte layout, so only the vertex and
                // index buffers are swapped here.
                ctx.IASetVertexBuffers(0, new[] { _capVb }, new[] { stride }, new[] { offset });
                ctx.IASetIndexBuffer(_capIb, Format.R32_UInt, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

                var cbCap = cb;
                cbCap.LightingParams.Y = 0.0f;   // no lighting
                cbCap.LightingParams.Z = 0.0f;   // clip 对 cap 关闭（由 stencil 掩码控制）

                if (IsPassEnabled(DebugRenderPassMask.ClipCapStencilWrite))
                {
                    // 第一阶段：剖面面只写入 stencil，不写颜色/深度。
                    ctx.OMSetBlendState(_blendNoColorWrite, BlendZero);
                    // With reference 1 and mask 0x01, every cap triangle covering a pixel inverts
                    // bit 0. Overlapping triangles cancel in pairs, so the bit ends at 1 only
                    // where an odd number cover the pixel. Depth is off, so the mesh cannot block
                    // this count.
                    ctx.OMSetDepthStencilState(_dsStencilWrite, 1);
                    LogPass("clip cap stencil write", "disabled", "color-write-off", "solid", "invert-bit0",
                        "none", "depth-bias");

                    var cbStencil = cbCap;
                    cbStencil.Color = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
                    UpdateConstantBuffer(cbStencil);
                    ctx.DrawIndexed((uint)_capIndexCount, 0, 0);
                }

                // 第二阶段：只在 stencil 标记的断面区域绘制带颜色的剖面面。
                float capAlpha = alpha >= 0.999f ? 1.0f : Math.Clamp(0.35f + 0.65f * alpha, 0.05f, 0.95f);
                // Opaque frames draw the cap at alpha 1; otherwise alpha is 0.35+0.65*opacity
                // clamped to 0.05..0.95, so opacity 0.5 gives 0.675.
                if (IsPassEnabled(DebugRenderPassMask.ClipCapColor))
                {
                    ctx.OMSetBlendState(_blendAlpha, BlendZero);
                    // Only pixels whose bit 0 is 1 pass. This state also tests and writes depth,
                    // and the cap rasterizer's bias pulls the cap toward the camera so it wins
                    // ties with mesh surfaces on the same plane.
                    ctx.OMSetDepthStencilState(_dsStencilTest, 1);
                    LogPass("clip cap color pass", "stencil-test", "alpha", "solid", "equal-bit0",
                        "none", "depth-bias");

                    var cbCapColor = cbCap;
                    cbCapColor.Color = new Vector4(0.95f, 0.68f, 0.30f, capAlpha);  // (242,173,77)
                    UpdateConstantBuffer(cbCapColor);
                    ctx.DrawIndexed((uint)_capIndexCount, 0, 0);
                }

                // 恢复状态
                ctx.OMSetBlendState(null, BlendZero);
                // Opaque defaults are restored before the overlays, and the mesh buffers are
                // rebound because the selection and highlight buffers index the mesh vertices.
                ctx.OMSetDepthStencilState(_dsWrite, 0);
                ctx.RSSetState(SelectRS(false, twoSided));

                // 恢复主体绑定（边缘/选择会用到）
                ctx.IASetVertexBuffers(0, new[] { _vb }, new[] { stride }, new[] { offset });
                ctx.IASetIndexBuffer(_ib, Format.R32_UInt, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            }

            // 选中高亮（隐藏面透明 + 可见面高亮）
            if (!wire && _selIb != null && _selIndexCount > 0)
            {
                // Selection uses its own two-sided flag rather than the mesh's, and binds the
                // selection index buffer over the mesh vertex buffer, which is still bound.
                ctx.RSSetState(SelectRS(false, _selectionTwoSided));
                ctx.OMSetBlendState(_blendAlpha, BlendZero);
                ctx.IASetIndexBuffer(_selIb, Format.R32_UInt, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

                // The occluded pass draws selected triangles behind the nearest depth, so it only
                // appears in translucent frames; opaque frames skip it because nothing behind the
                // front surface shows.
                if (_selectionShowOccluded && alpha < 0.999f && IsPassEnabled(DebugRenderPassMask.SelectionOccluded))
                {
                    ctx.OMSetDepthStencilState(_dsGreaterNoWrite, 0);
                    LogPass("selection occluded pass", "no-write/greater-equal", "alpha", "solid", "off",
                        _selectionTwoSided ? "none" : "back", "none");
                    var cbHiddenSel = cb;
                    cbHiddenSel.LightingParams.Y = 0.0f;
                    // Example: opacity 0.5 and occluded alpha 0.22 give 0.11, clamped between 0.02
                    // and min(0.22, 0.35). A high occluded alpha is therefore capped at 0.35.
                    float occludedAlpha = Math.Clamp(_selectionOccludedColor.W, 0.01f, 1.0f);
                    float hiddenSelAlpha = Math.Clamp(alpha * occludedAlpha, 0.02f,
                        Math.Clamp(occludedAlpha, 0.02f, 0.35f));
                    cbHiddenSel.Color = new Vector4(_selectionOccludedColor.X, _selectionOccludedColor.Y,
                        _selectionOccludedColor.Z, hiddenSelAlpha);
                    UpdateConstantBuffer(cbHiddenSel);
                    ctx.DrawIndexed((uint)_selIndexCount, 0, 0);
                }

                if (IsPassEnabled(DebugRenderPassMask.SelectionVisible))
                {
                    // The selected triangles share vertices with the mesh, so their depth equals
                    // the stored depth and LessEqual passes only where they are the visible
                    // surface.
                    ctx.OMSetDepthStencilState(_dsNoWrite, 0);
                    LogPass("selection visible pass", "no-write/lequal", "alpha", "solid", "off",
                        _selectionTwoSided ? "none" : "back", "none");
                    var cbVisibleSel = cb;
                    cbVisibleSel.Color = _selectionVisibleColor;
                    cbVisibleSel.LightingParams.Y = 0.0f;
                    UpdateConstantBuffer(cbVisibleSel);
                    ctx.DrawIndexed((uint)_selIndexCount, 0, 0);
                }

                ctx.OMSetBlendState(null, BlendZero);
                ctx.OMSetDepthStencilState(_dsWrite, 0);

                ctx.IASetIndexBuffer(_ib, Format.R32_UInt, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            }

            // The highlight follows the same occluded and visible structure as the selection, but
            // with fixed colors and the mesh's own cull mode.
            if (!wire && _hlIb != null && _hlIndexCount > 0)
            {
                ctx.RSSetState(SelectRS(false, twoSided));
                ctx.OMSetBlendState(_blendAlpha, BlendZero);
                ctx.IASetIndexBuffer(_hlIb, Format.R32_UInt, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

                if (alpha < 0.999f && IsPassEnabled(DebugRenderPassMask.HighlightOccluded))
                {
                    ctx.OMSetDepthStencilState(_dsGreaterNoWrite, 0);
                    LogPass("highlight occluded pass", "no-write/greater-equal", "alpha", "solid", "off",
                        twoSided ? "none" : "back", "none");
                    var cbHidden = cb;
                    cbHidden.LightingParams.Y = 0.0f;
                    // Example: opacity 0.5 gives 0.15; the result always stays within 0.05..0.28.
                    float ha = Math.Clamp(alpha * 0.3f, 0.05f, 0.28f);
                    cbHidden.Color = new Vector4(1.0f, 0.58f, 0.12f, ha);
                    UpdateConstantBuffer(cbHidden);
                    ctx.DrawIndexed((uint)_hlIndexCount, 0, 0);
                }

                if (IsPassEnabled(DebugRenderPassMask.HighlightVisible))
                {
                    ctx.OMSetDepthStencilState(_dsNoWrite, 0);
                    LogPass("highlight visible pass", "no-write/lequal", "alpha", "solid", "off",
                        twoSided ? "none" : "back", "none");
                    var cbVisible = cb;
                    cbVisible.Color = new Vector4(1.0f, 0.58f, 0.12f, 0.35f);
                    cbVisible.LightingParams.Y = 0.0f;
                    UpdateConstantBuffer(cbVisible);
                    ctx.DrawIndexed((uint)_hlIndexCount, 0, 0);
                }

                ctx.OMSetBlendState(null, BlendZero);
                ctx.OMSetDepthStencilState(_dsWrite, 0);

                ctx.IASetIndexBuffer(_ib, Format.R32_UInt, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            }

            if (!wire && showEdgesInShaded && _edgeIb != null && _edgeIndexCount > 0 &&
                IsPassEnabled(DebugRenderPassMask.EdgeOverlay))
            {
                // Culling does not apply to lines, so cull none is used. Depth is tested without
                // writes, so edges behind the surface stay hidden and later draws do not collide
                // with line depth.
                ctx.RSSetState(SelectRS(false, true));
                ctx.OMSetDepthStencilState(_dsNoWrite, 0);
                ctx.OMSetBlendState(null, BlendZero);
                ctx.IASetIndexBuffer(_edgeIb, Format.R32_UInt, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.LineList);
                LogPass("edge overlay", "no-write/lequal", "none", "solid", "off", "none", "none");

                CB cbEdge = cb;
                cbEdge.Color = new Vector4(0.12f, 0.12f, 0.13f, 1.0f);
                cbEdge.LightingParams.Y = 0.0f;
                UpdateConstantBuffer(cbEdge);
                ctx.DrawIndexed((uint)_edgeIndexCount, 0, 0);

                ctx.OMSetDepthStencilState(_dsWrite, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                ctx.IASetIndexBuffer(_ib, Format.R32_UInt, 0);
            }

            // Measurement lines draw with depth disabled, so they show over the model and the cap;
            // the clip flag is turned off per draw, so parts beyond the plane still appear.
            if (!wire && _measureLineVb != null && _measureLineIb != null && _measureLineIndexCount > 0)
            {
                ctx.RSSetState(_rsSolidCullNone);
                ctx.OMSetDepthStencilState(_dsDisabled, 0);
                ctx.OMSetBlendState(null, BlendZero);
                ctx.IASetVertexBuffers(0, new[] { _measureLineVb }, new[] { stride }, new[] { offset });
                ctx.IASetIndexBuffer(_measureLineIb, Format.R32_UInt, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.LineList);

                // One draw per segment lets each segment use its own color. If there are fewer
                // colors than segments, only the colored ones are drawn; with no colors at all,
                // every segment is drawn in dark gray.
                int segmentCount = Math.Min(_measureLineColors.Length, _measureLineIndexCount / 2);
                if (segmentCount <= 0)
                    segmentCount = _measureLineIndexCount / 2;
                for (int i = 0; i < segmentCount; i++)
                {
                    var cbMeasure = cb;
                    cbMeasure.Color = i < _measureLineColors.Length
                        ? _measureLineColors[i]
                        : new Vector4(0.02f, 0.02f, 0.02f, 1.0f);
                    cbMeasure.LightingParams.Y = 0.0f;
                    cbMeasure.LightingParams.Z = 0.0f;
                    UpdateConstantBuffer(cbMeasure);
                    ctx.DrawIndexed(2, (uint)(i * 2), 0);
                }
            }

            if (!wire && _measurePointVb != null && _measurePointIb != null && _measurePointIndexCount > 0)
            {
                ctx.RSSetState(_rsSolidCullNone);
                ctx.OMSetDepthStencilState(_dsDisabled, 0);
                ctx.OMSetBlendState(null, BlendZero);
                ctx.IASetVertexBuffers(0, new[] { _measurePointVb }, new[] { stride }, new[] { offset });
                ctx.IASetIndexBuffer(_measurePointIb, Format.R32_UInt, 0);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.LineList);

                // Each marker is three segments, that is 6 indices, so marker i draws indices 6i
                // to 6i+5 with color i.
                int markerCount = Math.Min(_measurePointColors.Length, _measurePointIndexCount / 6);
                if (markerCount <= 0)
                    markerCount = _measurePointIndexCount / 6;
                for (int i = 0; i < markerCount; i++)
                {
                    var cbMarker = cb;
                    cbMarker.Color = i < _measurePointColors.Length
                        ? _measurePointColors[i]
                        : new Vector4(0.02f, 0.02f, 0.02f, 1.0f);
                    cbMarker.LightingParams.Y = 0.0f;
                    cbMarker.LightingParams.Z = 0.0f;
                    UpdateConstantBuffer(cbMarker);
                    ctx.DrawIndexed(6, (uint)(i * 6), 0);
                }
            }

            // Leaves the device bound to the mesh with depth writes on, so the next frame or any
            // other caller starts from the same bindings. Present with interval 1 waits for one
            // vertical blank.
            ctx.OMSetDepthStencilState(_dsWrite, 0);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.IASetVertexBuffers(0, new[] { _vb }, new[] { stride }, new[] { offset });
            ctx.IASetIndexBuffer(_ib, Format.R32_UInt, 0);

            _swapChain!.Present(1);
        }

        /// <summary>
        /// Draws the three-vertex gradient with no input layout or constant buffer. Depth is off,
        /// so the cleared depth of 1 is kept; Render rebinds the mesh shaders and layout
        /// afterwards.
        /// </summary>
        private void DrawBackground(ID3D11DeviceContext ctx)
        {
            if (_bgVs == null || _bgPs == null)
                return;

            ctx.IASetInputLayout(null);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.VSSetShader(_bgVs);
            ctx.PSSetShader(_bgPs);
            ctx.VSSetConstantBuffer(0, null);
            ctx.PSSetConstantBuffer(0, null);
            ctx.RSSetState(_rsSolidCullNone);
            ctx.OMSetBlendState(null, BlendZero);
            ctx.OMSetDepthStencilState(_dsDisabled, 0);
            ctx.Draw(3, 0);
            ctx.OMSetDepthStencilState(_dsWrite, 0);
        }

        /// <summary>
        /// Scales normal and offset by one over the normal length, so the plane value becomes a
        /// signed distance; (0,0,2,-10) becomes (0,0,1,-5). A near-zero normal is returned
        /// unchanged.
        /// </summary>
        private static Vector4 NormalizePlane(Vector4 p)
        {
            var n = new Vector3(p.X, p.Y, p.Z);
            float len2 = n.LengthSquared();
            if (len2 < 1e-20f)
                return p;
            float inv = 1.0f / MathF.Sqrt(len2);
            n *= inv;
            return new Vector4(n, p.W * inv);
        }

        private static Vector4 ClampColor01(Vector4 c)
        {
            return new Vector4(
                Math.Clamp(c.X, 0.0f, 1.0f),
                Math.Clamp(c.Y, 0.0f, 1.0f),
                Math.Clamp(c.Z, 0.0f, 1.0f),
                Math.Clamp(c.W, 0.0f, 1.0f));
        }

        /// <summary>
        /// Maps the wireframe and two-sided flags to one of the four prebuilt rasterizer states;
        /// two-sided means cull none, otherwise back faces are culled.
        /// </summary>
        private ID3D11RasterizerState? SelectRS(bool wireframe, bool twoSided)
        {
            if (wireframe)
                return twoSided ? _rsWireCullNone : _rsWireCullBack;
            return twoSided ? _rsSolidCullNone : _rsSolidCullBack;
        }

        /// <summary>
        /// Copies the whole struct into the default-usage buffer. The copy is queued before the
        /// next draw on the context, so each draw sees the values set for it.
        /// </summary>
        private void UpdateConstantBuffer(CB cb)
        {
            _context!.UpdateSubresource(ref cb, _cb!);
        }

        // ---- 计算 cap 基准点 / 局部尺度 / 投影范围 ----
        private static bool EstimateCapLocalParams(
            Vector3[] cpuPos,
            int[] cpuIndices,
            Vector3 n,
            float d,
            float diag,
            Vector3 u,
            Vector3 v,
            out Vector3 origin3,
            out float localScale,
            out float uvSpan)
        {
            // Collects points where triangle edges cross the plane (n, d), plus vertices within
            // epsOn of it. From these it returns their centroid, the larger extent along u and v,
            // and the median length of crossing edges. It returns false when the plane meets no
            // triangle.
            origin3 = Vector3.Zero;
            localScale = 0.0f;
            uvSpan = 0.0f;

            if (cpuPos.Length < 3 || cpuIndices.Length < 3)
                return false;

            // The on-plane threshold grows with the model diagonal but never drops below 1e-6; a
            // diagonal of 1000 gives 1e-5.
            float epsOn = MathF.Max(1e-6f, diag * 1e-8f);
            double sx = 0.0, sy = 0.0, sz = 0.0;
            long pCount = 0;
            float minU = float.MaxValue, maxU = float.MinValue;
            float minV = float.MaxValue, maxV = float.MinValue;
            const int MaxLens = 8192;
            var lens = new List<float>(Math.Min(MaxLens, 2048));

            // Adds a point to the centroid sums (kept in doubles to limit rounding over many
            // points) and widens the u/v bounds by its projections.
            void AddPoint(Vector3 p)
            {
                sx += p.X;
                sy += p.Y;
                sz += p.Z;
                pCount++;
                float pu = Vector3.Dot(u, p);
                float pv = Vector3.Dot(v, p);
                minU = MathF.Min(minU, pu);
                maxU = MathF.Max(maxU, pu);
                minV = MathF.Min(minV, pv);
                maxV = MathF.Max(maxV, pv);
            }

            // Only strict sign changes count, so an edge touching the plane at a vertex is left to
            // the on-plane vertex checks. Lengths of crossing edges are kept up to 8192 entries.
            void Cross(Vector3 a, Vector3 b, float sa, float sb)
            {
                if (sa * sb >= 0.0f) return;
                float denom = sa - sb;
                if (MathF.Abs(denom) < 1e-20f) return;
                // Example: sa = 2 and sb = -1 give t = 2/3, two thirds of the way from a to b,
                // where the linear plane value reaches zero.
                float t = Math.Clamp(sa / denom, 0.0f, 1.0f);
                AddPoint(a + (b - a) * t);
                if (lens.Count < MaxLens)
                    lens.Add((b - a).Length());
            }

            int triCount = cpuIndices.Length / 3;
            for (int tri = 0; tri < triCount; tri++)
            {
                int ia = cpuIndices[tri * 3 + 0];
                int ib = cpuIndices[tri * 3 + 1];
                int ic = cpuIndices[tri * 3 + 2];
                if ((uint)ia >= (uint)cpuPos.Length ||
                    (uint)ib >= (uint)cpuPos.Length ||
                    (uint)ic >= (uint)cpuPos.Length)
                    continue;

                Vector3 t0 = cpuPos[ia];
                Vector3 t1 = cpuPos[ib];
                Vector3 t2 = cpuPos[ic];

                float s0 = Vector3.Dot(n, t0) + d;
                float s1 = Vector3.Dot(n, t1) + d;
                float s2 = Vector3.Dot(n, t2) + d;

                Cross(t0, t1, s0, s1);
                Cross(t1, t2, s1, s2);
                Cross(t2, t0, s2, s0);

                // A vertex on the plane is added once for each triangle that uses it, so shared
                // vertices weigh more in the centroid.
                if (MathF.Abs(s0) <= epsOn) AddPoint(t0);
                if (MathF.Abs(s1) <= epsOn) AddPoint(t1);
                if (MathF.Abs(s2) <= epsOn) AddPoint(t2);
            }

            if (pCount <= 0)
                return false;

            origin3 = new Vector3((float)(sx / pCount), (float)(sy / pCount), (float)(sz / pCount));

            // When neither extent is finite and positive, the model diagonal is used as the span
            // instead.
            float spanU = minU <= maxU ? maxU - minU : 0.0f;
            float spanV = minV <= maxV ? maxV - minV : 0.0f;
            uvSpan = MathF.Max(spanU, spanV);
            if (!float.IsFinite(uvSpan) || uvSpan <= 0.0f)
                uvSpan = diag;

            // After sorting, the middle entry is the median: lengths [1,2,9] give 2, so a few long
            // edges do not inflate the scale.
            if (lens.Count > 0)
            {
                lens.Sort();
                localScale = lens[lens.Count / 2];
            }
            else
            {
                // Without crossing edges, the scale falls back to 1 percent of the span or 0.1
                // percent of the diagonal, whichever is larger.
                localScale = MathF.Max(uvSpan * 0.01f, diag * 0.001f);
            }

            if (!float.IsFinite(localScale) || localScale <= 0.0f)
                localScale = MathF.Max(diag * 0.001f, 0.001f);

            return true;
        }

        // epsOn: "点在平面上"阈值；tol: 交点聚类阈值；q: 量化步长
        private static void ComputeCapTolerances(
            float diag,
            float localScale,
            float uvSpan,
            out float epsOn,
            out float tol,
            out float q)
        {
            // Example: diag 100, localScale 1, uvSpan 50 give scale 1, epsOn max(1e-4, min(1e-5,
            // 0.01)) = 1e-4, tol max(2.5e-4, 5e-4) = 5e-4, and q max(0.002, 0.001) = 0.002.
            // Invalid inputs fall back to 1, then 0.1 percent of diag, then localScale.
            diag = float.IsFinite(diag) && diag > 0.0f ? diag : 1.0f;
            localScale = float.IsFinite(localScale) && localScale > 0.0f ? localScale : diag * 0.001f;
            uvSpan = float.IsFinite(uvSpan) && uvSpan > 0.0f ? uvSpan : localScale;

            float scale = MathF.Max(localScale, uvSpan * 0.005f);
            float diagEps = MathF.Max(diag * 1e-7f, 1e-6f);
            float minEps = MathF.Max(scale * 1e-4f, 1e-6f);

            epsOn = MathF.Max(minEps, MathF.Min(diagEps, scale * 0.01f));
            tol = MathF.Max(epsOn * 2.5f, scale * 0.0005f);
            q = MathF.Max(scale * 0.002f, tol * 2.0f);

            // Bounds the span at 4e9 quantization steps so grid coordinates stay near int range;
            // QuantKey still clamps any value past it.
            float minQ = uvSpan / 4e9f;
            q = MathF.Max(q, minQ);
            if (!float.IsFinite(q) || q <= 0.0f)
                q = 1e-4f;
        }

        /// <summary>
        /// Combines the local estimate and the tolerances, then derives closeDist, the widest gap
        /// BridgeDanglingEndpoints may close. It fails without mesh data or when the plane meets no
        /// triangle.
        /// </summary>
        private bool TryComputeAdaptiveCapParams(
            Vector3 n,
            float d,
            Vector3 u,
            Vector3 v,
            float diag,
            out Vector3 origin3,
            out float epsOn,
            out float tol,
            out float q,
            out float closeDist)
        {
            origin3 = Vector3.Zero;
            epsOn = 0.0f;
            tol = 0.0f;
            q = 0.0f;
            closeDist = 0.0f;

            if (_cpuPos == null || _cpuIndices == null || _cpuIndices.Length < 3)
                return false;

            if (!EstimateCapLocalParams(_cpuPos, _cpuIndices, n, d, diag, u, v,
                    out origin3, out float localScale, out float uvSpan))
            {
                return false;
            }

            ComputeCapTolerances(diag, localScale, uvSpan, out epsOn, out tol, out q);

            // Continuing the example with q 0.002 and tol 5e-4: closeDist = max(0.0027, 0.00125) =
            // 0.0027, within the cap of 2 percent of the span, which is 1.
            closeDist = Math.Max(q * 1.35f, tol * 2.5f);
            closeDist = Math.Min(closeDist, uvSpan * 0.02f);
            if (!float.IsFinite(closeDist) || closeDist <= 0.0f)
                closeDist = Math.Max(q * 1.35f, 1e-4f);
            return true;
        }

        /// <summary>
        /// Joins loose ends in the section graph: nodes with exactly one neighbor are paired with
        /// their nearest other loose end within closeDist, but only when each is the other's
        /// nearest. A gap left by quantization can then close without linking one end to several
        /// partners.
        /// </summary>
        private static void BridgeDanglingEndpoints(
            Dictionary<long, List<long>> adj,
            Dictionary<long, Vector2> keyToP2,
            float closeDist,
            float q)
        {
            // Packs two signed cell indices into one long the same way PackKey does: high 32 bits
            // x and low 32 bits y.
            static long CellKey(int ix, int iy) => ((long)ix << 32) ^ (uint)iy;

            // At least four nodes and a valid distance are required; a smaller graph cannot hold
            // two loose ends that close a loop.
            if (adj.Count < 4) return;
            if (!float.IsFinite(closeDist) || closeDist <= 0.0f) return;

            // 找出所有 dangling 端点（邻居只有一个）
            var dangling = new List<long>(256);
            foreach (var kv in adj)
            {
                if (kv.Value != null && kv.Value.Count == 1 && keyToP2.ContainsKey(kv.Key))
                    dangling.Add(kv.Key);
            }
            if (dangling.Count < 2) return; // 没有构成闭合环的条件

            // The cell size is at least closeDist, so any partner within closeDist lies in the 3x3
            // block of cells around the end being searched.
            float cellSize = Math.Max(closeDist, q);
            float invCell = 1.0f / cellSize;

            // 空间哈希：key = cx,cy 格子 → List<key>
            var grid = new Dictionary<long, List<long>>(dangling.Count * 2);
            for (int k = 0; k < dangling.Count; k++)
            {
                Vector2 p = keyToP2[dangling[k]];
                int gx = (int)MathF.Floor(p.X * invCell);
                int gy = (int)MathF.Floor(p.Y * invCell);
                long gkey = CellKey(gx, gy);
                if (!grid.TryGetValue(gkey, out var bucket))
                {
                    bucket = new List<long>(4);
                    grid[gkey] = bucket;
                }
                bucket.Add(dangling[k]);
            }

            // 对每个 dangling 找最近邻居（在 3x3 格子内搜索），若距离 <= closeDist 直接连
            var pairCandidates = new Dictionary<long, (long partner, float d2)>(dangling.Count);
            float closeDist2 = closeDist * closeDist;
            for (int k = 0; k < dangling.Count; k++)
            {
                long ka = dangling[k];
                Vector2 pa = keyToP2[ka];
                int gax = (int)MathF.Floor(pa.X * invCell);
                int gay = (int)MathF.Floor(pa.Y * invCell);
                long bestNb = 0;
                float bestD2 = float.PositiveInfinity;
                for (int oy = -1; oy <= 1; oy++)
                {
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        long gkey = CellKey(gax + ox, gay + oy);
                        if (!grid.TryGetValue(gkey, out var bucket)) continue;
                        for (int j = 0; j < bucket.Count; j++)
                        {
                            long kk = bucket[j];
                            if (kk == ka) continue;
                            Vector2 pk = keyToP2[kk];
                            float d2 = Vector2.DistanceSquared(pa, pk);
                            if (d2 < bestD2) { bestD2 = d2; bestNb = kk; }
                        }
                    }
                }
                // A candidate is kept only within closeDist; 0 serves as the "no candidate" value
                // for bestNb and partner.
                if (bestD2 <= closeDist2 && bestNb != 0)
                    pairCandidates[ka] = (bestNb, bestD2);
            }

            // 互为最近邻时才补边（避免一端连到多个伙伴）
            var handled = new HashSet<long>();
            foreach (var kv in pairCandidates)
            {
                long ka = kv.Key;
                if (handled.Contains(ka)) continue;
                long kb = kv.Value.partner;
                if (kb == 0) continue;
                if (handled.Contains(kb)) continue;
                if (!pairCandidates.TryGetValue(kb, out var kbPair)) continue;
                if (kbPair.partner != ka) continue;   // 不是 mutual nearest

                // 已经相连则跳过
                if (adj.TryGetValue(ka, out var listA) && listA.Contains(kb)) continue;

                // 双向补邻接
                AddAdj(adj, ka, kb);
                AddAdj(adj, kb, ka);
                handled.Add(ka);
                handled.Add(kb);
            }
        }

        /// <summary>
        /// Returns +1, -1 or 0, treating values within epsOn of the plane as on it; with epsOn
        /// 1e-4, a value of 5e-5 gives 0.
        /// </summary>
        private static int ClassifySide(float s, float epsOn)
        {
            if (s > epsOn) return +1;
            if (s < -epsOn) return -1;
            return 0;
        }

        /// <summary>
        /// Adds to ip the point where edge a-b meets the plane, using an on-plane vertex itself
        /// when one exists. Points within tol of one already stored are dropped, so a vertex shared
        /// by two edges is recorded once. Additions stop silently once ip is full.
        /// </summary>
        private static void AddEdgeIntersection(
            Vector3 a, Vector3 b,
            float sa, float sb,
            float epsOn,
            float tol,
            Span<Vector3> ip,
            ref int ipCount)
        {
            bool aOn = MathF.Abs(sa) <= epsOn;
            bool bOn = MathF.Abs(sb) <= epsOn;

            if (aOn && bOn) return; // 在面上的边：不是"从前到后"的交边
            Vector3 p;
            if (aOn) p = a;
            else if (bOn) p = b;
            else
            {
                // 经典：同号不交
                if ((sa > 0 && sb > 0) || (sa < 0 && sb < 0)) return;
                float denom = sa - sb;
                if (MathF.Abs(denom) < 1e-20f) return;
                float t = sa / denom;
                t = Math.Clamp(t, 0.0f, 1.0f);
                p = a + (b - a) * t;
            }

            // 去重：与已加入的点距离 <= tol 则跳过
            float tol2 = tol * tol;
            for (int i = 0; i < ipCount; i++)
            {
                if (Vector3.DistanceSquared(ip[i], p) <= tol2) return;
            }

            // The span is sized by the caller; without this check a triangle producing more
            // distinct points than slots would write past it.
            if (ipCount < ip.Length)
                ip[ipCount++] = p;
        }

        /// <summary>
        /// Adds the segment as an undirected edge between the two quantized grid nodes and records
        /// the first world position seen for each node. A segment shorter than one quantization
        /// step collapses to a single node and is dropped.
        /// </summary>
        private static void AddSegmentToGraph(
            Vector3 a3, Vector3 b3,
            Vector3 origin3,
            Vector3 u, Vector3 v,
            float q,
            Dictionary<long, List<long>> adj,
            Dictionary<long, Vector3> keyToP3)
        {
            long ka = QuantKey(a3, origin3, u, v, q);
            long kb = QuantKey(b3, origin3, u, v, q);
            if (ka == kb) return; // 两点量化后落到同一格：丢弃

            // 添加边（双向）
            AddAdj(adj, ka, kb);
            AddAdj(adj, kb, ka);
            // 记录位置（用第一次出现的量化点）
            if (!keyToP3.ContainsKey(ka)) keyToP3[ka] = a3;
            if (!keyToP3.ContainsKey(kb)) keyToP3[kb] = b3;
        }

        /// <summary>
        /// Projects the point onto the plane axes relative to the centroid and rounds to steps of
        /// q. Example with q 0.01: local (0.123, -0.046) gives (12, -5). Points closer than about q
        /// share a key, which joins segment ends from adjacent triangles.
        /// </summary>
        private static long QuantKey(Vector3 p3, Vector3 origin3, Vector3 u, Vector3 v, float q)
        {
            Vector3 rel = p3 - origin3;
            double x = Vector3.Dot(u, rel);
            double y = Vector3.Dot(v, rel);
            double inv = 1.0 / Math.Max(q, 1e-30);

            double fx = x * inv;
            double fy = y * inv;

            // Values beyond int range are clamped before casting, so extreme coordinates map to
            // edge cells instead of overflowing.
            int qx = fx >= int.MaxValue ? int.MaxValue : fx <= int.MinValue ? int.MinValue : (int)Math.Round(fx);
            int qy = fy >= int.MaxValue ? int.MaxValue : fy <= int.MinValue ? int.MinValue : (int)Math.Round(fy);
            return PackKey(qx, qy);
        }

        /// <summary>
        /// A linear scan keeps each neighbor once; lists stay short because a node normally touches
        /// few segments.
        /// </summary>
        private static void AddAdj(Dictionary<long, List<long>> adj, long a, long b)
        {
            if (!adj.TryGetValue(a, out var list))
            {
                list = new List<long>(2);
                adj[a] = list;
            }
            foreach (var t in list)
                if (t == b) return;
            list.Add(b);
        }

        /// <summary>
        /// Shifting x into the high 32 bits leaves the low bits zero, so XOR with y as uint packs
        /// both exactly; (2, -1) gives 0x00000002FFFFFFFF.
        /// </summary>
        private static long PackKey(int qx, int qy)
            => ((long)qx << 32) ^ (uint)qy;

        /// <summary>
        /// Sorts each node's neighbors by angle, then traces a face from every directed edge not
        /// yet visited, turning to the neighbor just before the incoming one in angular order. Each
        /// traced loop is canonicalized and deduplicated by its signature, so a loop met again from
        /// another edge or direction is kept once.
        /// </summary>
        private static List<List<long>> ExtractLoopsByAngle(
            Dictionary<long, List<long>> adj,
            Dictionary<long, Vector2> keyToP2)
        {
            // 在每个节点的邻接表上按角度排序（CCW）
            var neigh = new Dictionary<long, List<long>>(adj.Count);
            foreach (var kv in adj)
            {
                long me = kv.Key;
                if (!keyToP2.TryGetValue(me, out Vector2 pMe)) continue;
                var ns = new List<long>(kv.Value);
                // Atan2 gives angles in (-pi, pi], so ascending order is counter-clockwise from
                // the negative x axis. Neighbors of a node without a plane position are skipped
                // entirely.
                ns.Sort((x, y) =>
                {
                    Vector2 vx = keyToP2[x] - pMe;
                    Vector2 vy = keyToP2[y] - pMe;
                    float ax = MathF.Atan2(vx.Y, vx.X);
                    float ay = MathF.Atan2(vy.Y, vy.X);
                    return ax.CompareTo(ay);
                });
                neigh[me] = ns;
            }

            // 左侧面遍历：从边 (a→b) 出发，下一步取 b 邻接表里“排在 a 前一个角度”的项点
            var visitedDir = new HashSet<(long, long)>();
            var loopSignatures = new HashSet<string>();
            var loops = new List<List<long>>();

            foreach (var kv0 in neigh)
            {
                long a = kv0.Key;
                var neighRef = kv0.Value;

                for (int i = 0; i < neighRef.Count; i++)
                {
                    long b = neighRef[i];
                    // Each directed edge belongs to exactly one traced face, so a visited edge is
                    // skipped instead of tracing the same face again.
                    if (visitedDir.Contains((a, b))) continue;

                    // 开始追踪一条左侧环
                    var loopPath = TraceLoopLeftFace(a, b, neigh, visitedDir);
                    if (loopPath == null || loopPath.Count < 3) continue;

                    var canonical = CanonicalizeLoop(loopPath);
                    string signature = LoopSignature(canonical);
                    if (loopSignatures.Add(signature))
                        loops.Add(canonical);
                }
            }

            return loops;
        }

        /// <summary>
        /// Walks directed edges from startFrom to startTo, marking each visited, until it returns
        /// to the starting edge. It returns null when a node has no neighbors or lacks the back
        /// edge, and stops after 200000 steps.
        /// </summary>
        private static List<long>? TraceLoopLeftFace(
            long startFrom,
            long startTo,
            Dictionary<long, List<long>> neigh,
            HashSet<(long, long)> visitedDir)
        {
            var seq = new List<long>(256);
            long from = startFrom;
            long to = startTo;
            int guard = 0;
            const int MaxSteps = 200000;
            while (guard++ < MaxSteps)
            {
                visitedDir.Add((from, to));
                seq.Add(from);

                if (!neigh.TryGetValue(to, out var ns) || ns.Count == 0) return null;
                // Finding from in the neighbor list of to relies on the adjacency being symmetric,
                // which AddAdj keeps by adding both directions.
                int idx = ns.IndexOf(from);
                if (idx < 0) return null;

                // take the neighbour at the previous angle
                int prevIndex = idx - 1;
                // Wraps around the sorted list: when from is the first neighbor, the last neighbor
                // is taken, closing the angular order into a circle.
                if (prevIndex < 0) prevIndex += ns.Count;
                long prev = ns[prevIndex];

                from = to;
                to = prev;

                // back at the starting edge: the loop is closed
                if (from == startFrom && to == startTo)
                    break;
            }

            if (seq.Count < 3) return null;

            return seq;
        }

        /// <summary>
        /// Rotates the loop to start at its smallest key, then picks whichever of the forward or
        /// reversed order is lexicographically smaller. Example: [5,2,9] gives forward [2,9,5] and
        /// backward [2,5,9]; at position 1, 5 &lt; 9, so [2,5,9] wins.
        /// </summary>
        private static List<long> CanonicalizeLoop(List<long> loop)
        {
            int n = loop.Count;

            // 1) 找到最小开头的项点索引（整数排序）
            int startIdx = 0;
            long min = loop[0];
            for (int i = 1; i < n; i++)
            {
                if (loop[i] < min) { min = loop[i]; startIdx = i; }
            }

            // 2) 按顺序旋转数组
            var forward = new List<long>(n);
            for (int i = 0; i < n; i++)
                forward.Add(loop[(startIdx + i) % n]);

            // 3) 构建逆序 CCW 版本（保持起点不变），顺序一致
            var backward = new List<long>(n);
            backward.Add(forward[0]);
            for (int i = 1; i < n; i++)
                backward.Add(forward[n - i]);

            for (int i = 0; i < n; i++)
            {
                if (forward[i] < backward[i]) return forward;
                if (forward[i] > backward[i]) return backward;
            }
            return forward;
        }

        /// <summary>
        /// Joins the canonical keys with commas; equal canonical loops give equal strings, so a
        /// HashSet of signatures removes duplicates.
        /// </summary>
        private static string LoopSignature(List<long> loop)
        {
            return string.Join(",", loop);
        }

        // 清理环：
        //   1) 删除相邻距离极近的重复项点
        //   2) 删除相邻边在 2D 中共线 (cross<=eps²) 的中间项点
        // p2 与 p3 同步删除。
        private static void CleanupLoop(List<Vector2> p2, List<Vector3> p3, float eps)
        {
            // eps is used as a distance for merging close vertices and, squared, as the bound on
            // the cross product of neighboring edges; any removal is applied to both lists at the
            // same index so they stay paired.
            if (p2.Count != p3.Count)
            {
                // 慎重：两组长度不一致说明数据传路管理有问题，直接截断保持一致
                int minCount = Math.Min(p2.Count, p3.Count);
                if (p2.Count != minCount) p2.RemoveRange(minCount, p2.Count - minCount);
                if (p3.Count != minCount) p3.RemoveRange(minCount, p3.Count - minCount);
            }
            if (p2.Count < 3) return;

            float closeEps2 = eps * eps;

            // 1) 删除相邻距离极近的项点（最先处理，因为它可能使后续的 cross 判定失真）
            for (int i = p2.Count - 1; i > 0; i--)
            {
                // Walking backward keeps the indices still to visit valid after RemoveAt.
                if (Vector2.DistanceSquared(p2[i], p2[i - 1]) <= closeEps2)
                {
                    p2.RemoveAt(i);
                    p3.RemoveAt(i);
                }
            }
            if (p2.Count >= 2)
            {
                // The loop is closed, so the last vertex is also compared with the first and
                // dropped if it repeats it.
                if (Vector2.DistanceSquared(p2[0], p2[p2.Count - 1]) <= closeEps2)
                {
                    p2.RemoveAt(p2.Count - 1);
                    p3.RemoveAt(p3.Count - 1);
                }
            }
            if (p2.Count < 3) return;

            // 2) 删除共线中间点（cross ≈ 0 的项点），但不删角点本身
            bool changed = true;
            int guard = 0;
            // After each removal the scan restarts from the start, because removing one vertex
            // changes its neighbors' tests; the guard caps this at 10000 passes.
            while (changed && guard++ < 10000 && p2.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < p2.Count; i++)
                {
                    Vector2 a = p2[(i - 1 + p2.Count) % p2.Count];
                    Vector2 b = p2[i];
                    Vector2 c = p2[(i + 1) % p2.Count];

                    Vector2 ab = b - a;
                    Vector2 bc = c - b;
                    // Example: a (0,0), b (1,0), c (2,0) give ab (1,0) and bc (1,0), so the cross
                    // product is 0 and b is removed as a middle point on a straight run.
                    float cross = MathF.Abs(ab.X * bc.Y - ab.Y * bc.X);
                    if (cross <= eps * eps)
                    {
                        p2.RemoveAt(i);
                        p3.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Shoelace sum, giving twice the signed area: square (0,0),(1,0),(1,1),(0,1) adds 0+1+1+0
        /// = 2, positive for counter-clockwise order.
        /// </summary>
        private static float PolygonArea2(List<Vector2> p)
        {
            float area = 0.0f;
            for (int i = 0; i < p.Count; i++)
            {
                int j = (i + 1) % p.Count;
                area += p[i].X * p[j].Y - p[j].X * p[i].Y;
            }
            return area;
        }

        // ---- Ear Clipping ----
        private static List<int>? TriangulateEarClipping(List<Vector2> p)
        {
            // Repeatedly clips the first vertex that is convex and whose triangle contains no
            // other remaining vertex, then rescans. When no ear is found, it returns the triangles
            // collected so far, or null if there are none. The result holds indices into p.
            int n = p.Count;
            if (n < 3) return null;

            // Orientation decides which sign of turn counts as convex, so both clockwise and
            // counter-clockwise loops work.
            bool ccw = PolygonArea2(p) > 0;
            var remaining = new List<int>(n);
            for (int i = 0; i < n; i++) remaining.Add(i);

            var tris = new List<int>((n - 2) * 3);
            const int MaxIterations = 200000;
            int iter = 0;

            while (remaining.Count >= 3 && iter++ < MaxIterations)
            {
                bool clipped = false;
                for (int k = 0; k < remaining.Count; k++)
                {
                    int iPrev = remaining[(k - 1 + remaining.Count) % remaining.Count];
                    int iCur = remaining[k];
                    int iNext = remaining[(k + 1) % remaining.Count];

                    if (!IsConvex(p[iPrev], p[iCur], p[iNext], ccw)) continue;
                    if (AnyPointInTri(p, remaining, iPrev, iCur, iNext)) continue;

                    tris.Add(iPrev); tris.Add(iCur); tris.Add(iNext);
                    remaining.RemoveAt(k);
                    clipped = true;
                    break;
                }
                // No ear in a full scan ends clipping; the while guard also stops after 200000
                // iterations.
                if (!clipped) break;
            }

            if (tris.Count < 3) return null;

            return tris;
        }

        /// <summary>
        /// Strict comparison: a vertex on a straight line (cross product 0) is never taken as an
        /// ear.
        /// </summary>
        private static bool IsConvex(Vector2 a, Vector2 b, Vector2 c, bool ccw)
        {
            Vector2 ab = b - a;
            Vector2 bc = c - b;
            float cross = ab.X * bc.Y - ab.Y * bc.X;
            return ccw ? (cross > 0.0f) : (cross < 0.0f);
        }

        /// <summary>
        /// Only vertices still in the polygon are tested; the triangle's own three corners are
        /// skipped.
        /// </summary>
        private static bool AnyPointInTri(List<Vector2> p, List<int> idx, int i0, int i1, int i2)
        {
            Vector2 a = p[i0], b = p[i1], c = p[i2];
            for (int k = 0; k < idx.Count; k++)
            {
                int id = idx[k];
                if (id == i0 || id == i1 || id == i2) continue;
                if (PointInTri(p[id], a, b, c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Points on an edge count as inside because zero signs set neither flag, so a vertex
        /// touching a candidate ear blocks it.
        /// </summary>
        private static bool PointInTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Sign(p, a, b);
            float d2 = Sign(p, b, c);
            float d3 = Sign(p, c, a);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0;
            bool pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        /// <summary>
        /// Twice the signed area of triangle p, a, b; its sign tells which side of line a-b the
        /// point p lies on.
        /// </summary>
        private static float Sign(Vector2 p, Vector2 a, Vector2 b)
            => (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);

        /// <summary>
        /// Drops the cap geometry and zeroes its count, which makes Render skip both cap passes.
        /// </summary>
        private void DisposeCapBuffers()
        {
            _capVb?.Dispose(); _capVb = null;
            _capIb?.Dispose(); _capIb = null;
            _capIndexCount = 0;
        }

        /// <summary>
        /// Uses the default adapter (null) with the given driver type, flags and feature levels;
        /// the chosen feature level is discarded and success is judged from the result.
        /// </summary>
        private static bool TryCreateDevice(
            DriverType driverType,
            DeviceCreationFlags flags,
            FeatureLevel[] levels,
            out ID3D11Device? device,
            out ID3D11DeviceContext? context,
            out Result result)
        {
            device = null;
            context = null;

            result = D3D11.D3D11CreateDevice(
                null,
                driverType,
                flags,
                levels,
                out device,
                out FeatureLevel _,
                out context);

            return result.Success;
        }

        /// <summary>
        /// D24S8 gives 24-bit depth and an 8-bit stencil, of which the cap passes use bit 0; the
        /// size is clamped to at least 1 like the swap chain.
        /// </summary>
        private void CreateSizeDependentResources(int width, int height)
        {
            using var backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
            _rtv = _device!.CreateRenderTargetView(backBuffer);

            var depthDesc = new Texture2DDescription
            {
                Width = (uint)Math.Max(1, width),
                Height = (uint)Math.Max(1, height),
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.D24_UNorm_S8_UInt,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.DepthStencil,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            };

            _depthTex = _device.CreateTexture2D(depthDesc);
            _dsv = _device.CreateDepthStencilView(_depthTex);
        }

        private void DisposeSizeDependentResources()
        {
            _rtv?.Dispose(); _rtv = null;
            _dsv?.Dispose(); _dsv = null;
            _depthTex?.Dispose(); _depthTex = null;
        }

        /// <summary>
        /// Compiles the four shaders, creates the input layout and constant buffer, and builds
        /// every rasterizer, depth-stencil and blend state Render selects from. A compile error
        /// throws before any object is created.
        /// </summary>
        private void CreateShadersAndStates()
        {
            using var vsBlob = CompileShader(VS_HLSL, "VSMain", "vs_5_0", "VS.hlsl");
            using var psBlob = CompileShader(PS_HLSL, "PSMain", "ps_5_0", "PS.hlsl");
            using var bgVsBlob = CompileShader(BG_VS_HLSL, "BGVSMain", "vs_5_0", "BG_VS.hlsl");
            using var bgPsBlob = CompileShader(BG_PS_HLSL, "BGPSMain", "ps_5_0", "BG_PS.hlsl");

            _vs = _device!.CreateVertexShader(vsBlob);
            _ps = _device.CreatePixelShader(psBlob);
            _bgVs = _device.CreateVertexShader(bgVsBlob);
            _bgPs = _device.CreatePixelShader(bgPsBlob);

            var layout = new[]
            {
                new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
                new InputElementDescription("NORMAL",   0, Format.R32G32B32_Float, 12, 0),
            };

            // The layout is checked against the vertex shader's input signature, so POSITION and
            // NORMAL must match VSIn.
            _layout = _device.CreateInputLayout(layout, vsBlob);

            // The buffer size is taken from the marshaled struct size (208 bytes), so the CB
            // struct and the HLSL cbuffer must change together.
            var cbDesc = new BufferDescription((uint)Marshal.SizeOf<CB>(), BindFlags.ConstantBuffer, ResourceUsage.Default);
            _cb = _device.CreateBuffer(cbDesc);

            // Every rasterizer state treats counter-clockwise triangles as front-facing; cull back
            // therefore removes clockwise triangles.
            var rsSolidCullBackDesc = new RasterizerDescription
            {
                FillMode = FillMode.Solid,
                CullMode = CullMode.Back,
                FrontCounterClockwise = true,
                DepthClipEnable = true
            };
            _rsSolidCullBack = _device.CreateRasterizerState(rsSolidCullBackDesc);

            var rsSolidCullNoneDesc = new RasterizerDescription
            {
                FillMode = FillMode.Solid,
                CullMode = CullMode.None,
                FrontCounterClockwise = true,
                DepthClipEnable = true
            };
            _rsSolidCullNone = _device.CreateRasterizerState(rsSolidCullNoneDesc);

            var rsSolidCullFrontDesc = new RasterizerDescription
            {
                FillMode = FillMode.Solid,
                CullMode = CullMode.Front,
                FrontCounterClockwise = true,
                DepthClipEnable = true
            };
            _rsSolidCullFront = _device.CreateRasterizerState(rsSolidCullFrontDesc);

            var rsWireCullBackDesc = new RasterizerDescription
            {
                FillMode = FillMode.Wireframe,
                CullMode = CullMode.Back,
                FrontCounterClockwise = true,
                DepthClipEnable = true
            };
            _rsWireCullBack = _device.CreateRasterizerState(rsWireCullBackDesc);

            var rsWireCullNoneDesc = new RasterizerDescription
            {
                FillMode = FillMode.Wireframe,
                CullMode = CullMode.None,
                FrontCounterClockwise = true,
                DepthClipEnable = true
            };
            _rsWireCullNone = _device.CreateRasterizerState(rsWireCullNoneDesc);

            // cap 专用 rasterizer：抬一层深度偏移，避免同平面 z-fight 吃掉轮廓线
            var rsCapBiasDesc = new RasterizerDescription
            {
                FillMode = FillMode.Solid,
                CullMode = CullMode.None,
                FrontCounterClockwise = true,
                DepthClipEnable = true,
                DepthBias = -10,
                SlopeScaledDepthBias = -2.0f,
                DepthBiasClamp = 0
            };
            // Negative constant and slope biases lower the cap's depth, so with LessEqual it
            // passes over mesh pixels at the same depth; DepthBiasClamp 0 means no clamp.
            _rsCapBias = _device.CreateRasterizerState(rsCapBiasDesc);

            var dsWriteDesc = new DepthStencilDescription
            {
                DepthEnable = true,
                DepthWriteMask = DepthWriteMask.All,
                DepthFunc = ComparisonFunction.LessEqual,
                StencilEnable = false
            };
            // LessEqual with writes is the default state every pass returns to.
            _dsWrite = _device.CreateDepthStencilState(dsWriteDesc);

            var dsNoWriteDesc = new DepthStencilDescription
            {
                DepthEnable = true,
                DepthWriteMask = DepthWriteMask.Zero,
                DepthFunc = ComparisonFunction.LessEqual,
                StencilEnable = false
            };
            _dsNoWrite = _device.CreateDepthStencilState(dsNoWriteDesc);

            var dsGreaterNoWriteDesc = new DepthStencilDescription
            {
                DepthEnable = true,
                DepthWriteMask = DepthWriteMask.Zero,
                DepthFunc = ComparisonFunction.GreaterEqual,
                StencilEnable = false
            };
            // GreaterEqual without writes draws only what is at or behind the stored depth, which
            // the occluded passes use.
            _dsGreaterNoWrite = _device.CreateDepthStencilState(dsGreaterNoWriteDesc);

            var dsDisabledDesc = new DepthStencilDescription
            {
                DepthEnable = false,
                DepthWriteMask = DepthWriteMask.Zero,
                DepthFunc = ComparisonFunction.Always,
                StencilEnable = false
            };
            _dsDisabled = _device.CreateDepthStencilState(dsDisabledDesc);

            var dsStencilWriteDesc = new DepthStencilDescription
            {
                DepthEnable = false,
                DepthWriteMask = DepthWriteMask.Zero,
                DepthFunc = ComparisonFunction.Always,
                StencilEnable = true,
                StencilReadMask = 0x01,   // bit 0
                StencilWriteMask = 0x01,  // bit 0
                FrontFace = new DepthStencilOperationDescription
                {
                    StencilFunc = ComparisonFunction.Always,
                    StencilPassOp = StencilOperation.Invert,
                    StencilFailOp = StencilOperation.Keep,
                    StencilDepthFailOp = StencilOperation.Keep
                },
                BackFace = new DepthStencilOperationDescription
                {
                    StencilFunc = ComparisonFunction.Always,
                    StencilPassOp = StencilOperation.Invert,
                    StencilFailOp = StencilOperation.Keep,
                    StencilDepthFailOp = StencilOperation.Keep
                },
            };
            // Depth is off and both faces invert bit 0 on pass, so every cap triangle touching a
            // pixel flips it regardless of facing or occluders.
            _dsStencilWrite = _device.CreateDepthStencilState(dsStencilWriteDesc);

            var dsStencilTestDesc = new DepthStencilDescription
            {
                DepthEnable = true,
                DepthWriteMask = DepthWriteMask.All,
                DepthFunc = ComparisonFunction.LessEqual,
                StencilEnable = true,
                StencilReadMask = 0x01,
                StencilWriteMask = 0x00,
                FrontFace = new DepthStencilOperationDescription
                {
                    StencilFunc = ComparisonFunction.Equal,
                    StencilPassOp = StencilOperation.Keep,
                    StencilFailOp = StencilOperation.Keep,
                    StencilDepthFailOp = StencilOperation.Keep
                },
                BackFace = new DepthStencilOperationDescription
                {
                    StencilFunc = ComparisonFunction.Equal,
                    StencilPassOp = StencilOperation.Keep,
                    StencilFailOp = StencilOperation.Keep,
                    StencilDepthFailOp = StencilOperation.Keep
                },
            };
            // Passes where masked stencil equals the reference 1 and never writes stencil; unlike
            // the write state, this one tests and writes depth.
            _dsStencilTest = _device.CreateDepthStencilState(dsStencilTestDesc);

            var blendDescAlpha = new BlendDescription
            {
                AlphaToCoverageEnable = false,
                IndependentBlendEnable = false,
            };
            blendDescAlpha.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = true,
                SourceBlend = Blend.SourceAlpha,
                DestinationBlend = Blend.InverseSourceAlpha,
                BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = Blend.One,
                DestinationBlendAlpha = Blend.InverseSourceAlpha,
                BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.All
            };
            // Standard over-blending: color = src*srcAlpha + dst*(1-srcAlpha), while alpha =
            // srcAlpha + dstAlpha*(1-srcAlpha).
            _blendAlpha = _device.CreateBlendState(blendDescAlpha);

            var blendDescNoColorWrite = new BlendDescription
            {
                AlphaToCoverageEnable = false,
                IndependentBlendEnable = false,
            };
            blendDescNoColorWrite.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = false,
                RenderTargetWriteMask = ColorWriteEnable.None
            };
            // Blending off with a zero write mask disables color output, so prepass and stencil
            // passes change only depth or stencil.
            _blendNoColorWrite = _device.CreateBlendState(blendDescNoColorWrite);
        }

        /// <summary>
        /// Compiles with optimization level 3 and throws an Exception carrying the compiler
        /// messages, or the result text when no messages exist; the error blob is released either
        /// way.
        /// </summary>
        private static Blob CompileShader(string src, string entry, string profile, string sourceName)
        {
            Result r = Vortice.D3DCompiler.Compiler.Compile(
                src,
                Array.Empty<ShaderMacro>(),
                null,
                entry,
                sourceName,
                profile,
                Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3,
                Vortice.D3DCompiler.EffectFlags.None,
                out Blob code,
                out Blob? errors);

            if (r.Failure || code == null)
            {
                string msg = errors != null ? errors.AsString() : r.ToString();
                errors?.Dispose();
                throw new Exception(msg);
            }

            errors?.Dispose();
            return code;
        }

        /// <summary>
        /// Pins the array so its address stays fixed while CreateBuffer copies the initial data,
        /// then unpins it. The byte length is element size times count; every caller returns early
        /// for empty data before calling this.
        /// </summary>
        private ID3D11Buffer CreateBufferFromArray<T>(T[] data, BindFlags bindFlags) where T : unmanaged
        {
            int byteLen = Marshal.SizeOf<T>() * data.Length;

            var desc = new BufferDescription((uint)byteLen, bindFlags, ResourceUsage.Default);

            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var sub = new SubresourceData(handle.AddrOfPinnedObject(), 0, 0);
                return _device!.CreateBuffer(desc, sub);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Writes two vertices and two indices per line, so segment i uses indices 2i and 2i+1,
        /// matching the per-segment color loop in Render.
        /// </summary>
        private void BuildMeasurementLineBuffers(MeasurementOverlayData overlay)
        {
            int lineCount = overlay.Lines.Count;
            if (lineCount <= 0)
                return;

            float[] packed = new float[lineCount * 2 * 6];
            int[] indices = new int[lineCount * 2];
            int vertexIndex = 0;
            for (int i = 0; i < overlay.Lines.Count; i++)
            {
                Line3D line = overlay.Lines[i];
                AddMeasurementSegment(ref packed, ref indices, ref vertexIndex, line.Start, line.End);
            }

            if (vertexIndex <= 0)
                return;

            if (vertexIndex != indices.Length)
            {
                Array.Resize(ref packed, vertexIndex * 6);
                Array.Resize(ref indices, vertexIndex);
            }

            _measureLineVb = CreateBufferFromArray(packed, BindFlags.VertexBuffer);
            _measureLineIb = CreateBufferFromArray(indices, BindFlags.IndexBuffer);
            _measureLineIndexCount = indices.Length;
        }

        /// <summary>
        /// Each point becomes three axis-aligned segments of length twice the half size, centered
        /// on the point: six vertices and six indices per marker.
        /// </summary>
        private void BuildMeasurementPointBuffers(MeasurementOverlayData overlay)
        {
            int pointCount = overlay.Points.Count;
            if (pointCount <= 0)
                return;

            int segmentCount = pointCount * 3;
            float[] packed = new float[segmentCount * 2 * 6];
            int[] indices = new int[segmentCount * 2];
            int vertexIndex = 0;
            float markerHalf = GetMeasurementMarkerHalfSize(overlay);
            for (int i = 0; i < overlay.Points.Count; i++)
            {
                Vector3 p = overlay.Points[i].Position;
                AddMeasurementSegment(ref packed, ref indices, ref vertexIndex, p + new Vector3(-markerHalf, 0, 0), p + new Vector3(markerHalf, 0, 0));
                AddMeasurementSegment(ref packed, ref indices, ref vertexIndex, p + new Vector3(0, -markerHalf, 0), p + new Vector3(0, markerHalf, 0));
                AddMeasurementSegment(ref packed, ref indices, ref vertexIndex, p + new Vector3(0, 0, -markerHalf), p + new Vector3(0, 0, markerHalf));
            }

            if (vertexIndex <= 0)
                return;

            if (vertexIndex != indices.Length)
            {
                Array.Resize(ref packed, vertexIndex * 6);
                Array.Resize(ref indices, vertexIndex);
            }

            _measurePointVb = CreateBufferFromArray(packed, BindFlags.VertexBuffer);
            _measurePointIb = CreateBufferFromArray(indices, BindFlags.IndexBuffer);
            _measurePointIndexCount = indices.Length;
        }

        /// <summary>
        /// Appends the start and end vertices of one segment; ref parameters let both writes
        /// advance the shared vertex counter.
        /// </summary>
        private static void AddMeasurementSegment(
            ref float[] packed,
            ref int[] indices,
            ref int vertexIndex,
            Vector3 start,
            Vector3 end)
        {
            WriteMeasurementVertex(ref packed, ref indices, ref vertexIndex, start);
            WriteMeasurementVertex(ref packed, ref indices, ref vertexIndex, end);
        }

        /// <summary>
        /// Writes position and a +Z normal (lighting is off for the overlay), and an index equal to
        /// the vertex number, so the index buffer is 0, 1, 2 and so on.
        /// </summary>
        private static void WriteMeasurementVertex(
            ref float[] packed,
            ref int[] indices,
            ref int vertexIndex,
            Vector3 position)
        {
            int j = vertexIndex * 6;
            packed[j + 0] = position.X;
            packed[j + 1] = position.Y;
            packed[j + 2] = position.Z;
            packed[j + 3] = 0.0f;
            packed[j + 4] = 0.0f;
            packed[j + 5] = 1.0f;
            indices[vertexIndex] = vertexIndex;
            vertexIndex++;
        }

        /// <summary>
        /// Divides each 0..255 channel by 255; for example 128 becomes about 0.502.
        /// </summary>
        private static Vector4 ToVector4(System.Drawing.Color color)
            => new Vector4(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f, color.A / 255.0f);

        /// <summary>
        /// Example: the longest line is 10 and the model box diagonal is 200, giving max(0.8, 0.8)
        /// = 0.8, under the cap of 6 and above the floor of 0.25. Without mesh positions, only line
        /// length and the floor apply.
        /// </summary>
        private float GetMeasurementMarkerHalfSize(MeasurementOverlayData overlay)
        {
            float modelSpan = 0.0f;
            if (_cpuPos != null && _cpuPos.Length > 0)
            {
                Vector3 min = _cpuPos[0];
                Vector3 max = _cpuPos[0];
                for (int i = 1; i < _cpuPos.Length; i++)
                {
                    Vector3 p = _cpuPos[i];
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                modelSpan = (max - min).Length();
            }

            float maxLength = 0.0f;
            for (int i = 0; i < overlay.Lines.Count; i++)
            {
                float l = Vector3.Distance(overlay.Lines[i].Start, overlay.Lines[i].End);
                if (l > maxLength)
                    maxLength = l;
            }

            float basis = Math.Max(maxLength * 0.08f, modelSpan * 0.004f);
            if (modelSpan > 1e-6f)
                basis = Math.Min(basis, modelSpan * 0.03f);
            if (basis < 0.25f)
                basis = 0.25f;
            return basis;
        }

        /// <summary>
        /// Releases every GPU buffer derived from the mesh, including edges, overlay, highlight,
        /// selection and cap, and resets the highlight face to -1.
        /// </summary>
        private void DisposeMeshBuffers()
        {
            _vb?.Dispose(); _vb = null;
            _ib?.Dispose(); _ib = null;
            _indexCount = 0;

            _edgeIb?.Dispose();
            _edgeIb = null;
            _edgeIndexCount = 0;

            ClearMeasurementOverlay();

            _hlIb?.Dispose();
            _hlIb = null;
            _hlIndexCount = 0;
            _highlightFaceId = -1;

            _selIb?.Dispose();
            _selIb = null;
            _selIndexCount = 0;

            DisposeCapBuffers();
        }

        /// <summary>
        /// Drops all CPU copies, ids and maps, and marks the cap dirty so it is rebuilt or dropped
        /// on the next Render.
        /// </summary>
        private void ClearPickData()
        {
            _cpuPackedPosNrm = null;
            _cpuIndices = null;
            _cpuPos = null;
            _triFaceIds = null;
            _triPartIds = null;
            _faceToTris = null;
            _drawUnits = null;
            _highlightFaceId = -1;
            _selIb?.Dispose();
            _selIb = null;
            _selIndexCount = 0;
            _capDirty = true;
        }

        /// <summary>
        /// Clones both arrays so later changes by the caller do not affect picking, and extracts
        /// every sixth float triple as a position; a trailing partial vertex is ignored by the
        /// integer division.
        /// </summary>
        private void CachePickData(float[] packedPosNrm, int[] indices)
        {
            _cpuPackedPosNrm = (float[])packedPosNrm.Clone();
            _cpuIndices = (int[])indices.Clone();

            int vcount = _cpuPackedPosNrm.Length / 6;
            _cpuPos = new Vector3[vcount];
            for (int i = 0; i < vcount; i++)
            {
                int j = i * 6;
                _cpuPos[i] = new Vector3(_cpuPackedPosNrm[j + 0], _cpuPackedPosNrm[j + 1], _cpuPackedPosNrm[j + 2]);
            }

            BuildFaceToTriMap();
        }

        /// <summary>
        /// Groups triangle numbers by face id in ascending order. The map stays null without face
        /// ids, without indices, or when there are fewer ids than triangles.
        /// </summary>
        private void BuildFaceToTriMap()
        {
            if (_triFaceIds == null || _cpuIndices == null)
            {
                _faceToTris = null;
                return;
            }

            int triCount = _cpuIndices.Length / 3;
            if (_triFaceIds.Length < triCount)
            {
                _faceToTris = null;
                return;
            }

            var dict = new Dictionary<int, List<int>>(1024);
            for (int tri = 0; tri < triCount; tri++)
            {
                int f = _triFaceIds[tri];
                if (!dict.TryGetValue(f, out var list))
                {
                    list = new List<int>(16);
                    dict[f] = list;
                }
                list.Add(tri);
            }

            _faceToTris = new Dictionary<int, int[]>(dict.Count);
            foreach (var kv in dict)
                _faceToTris[kv.Key] = kv.Value.ToArray();
        }

        /// <summary>
        /// Rebuilds only while a face is highlighted, so uploads made without a highlight do not
        /// create a buffer.
        /// </summary>
        private void RebuildHighlightIndexBufferIfNeeded()
        {
            if (_highlightFaceId >= 0)
                RebuildHighlightIndexBuffer();
        }

        /// <summary>
        /// Copies the index triples of the highlighted face's triangles into a new buffer;
        /// triangles past the index array are skipped and the array is shrunk to what was written.
        /// </summary>
        private void RebuildHighlightIndexBuffer()
        {
            _hlIb?.Dispose();
            _hlIb = null;
            _hlIndexCount = 0;

            if (!IsInitialized) return;
            if (_highlightFaceId < 0) return;
            if (_cpuIndices == null) return;
            if (_faceToTris == null) return;

            if (!_faceToTris.TryGetValue(_highlightFaceId, out var tris) || tris.Length == 0)
                return;

            var hlIdx = new int[tris.Length * 3];
            int w = 0;

            for (int i = 0; i < tris.Length; i++)
            {
                int tri = tris[i];
                int baseIdx = tri * 3;
                if (baseIdx + 2 >= _cpuIndices.Length) continue;

                hlIdx[w++] = _cpuIndices[baseIdx + 0];
                hlIdx[w++] = _cpuIndices[baseIdx + 1];
                hlIdx[w++] = _cpuIndices[baseIdx + 2];
            }

            if (w <= 0)
                return;

            if (w != hlIdx.Length)
                Array.Resize(ref hlIdx, w);

            _hlIb = CreateBufferFromArray(hlIdx, BindFlags.IndexBuffer);
            _hlIndexCount = hlIdx.Length;
        }

        /// <summary>
        /// Unprojects the pixel at depths 0 and 1 through the inverted view-projection and divides
        /// by w, giving the ray origin at the near plane. Example: (400,300) in 800x600 maps to NDC
        /// (0,0). A singular matrix returns origin zero with direction +Z.
        /// </summary>
        private static (Vector3 origin, Vector3 dir) MakePickRay(
            float mouseX,
            float mouseY,
            int viewportW,
            int viewportH,
            Matrix4x4 view,
            Matrix4x4 proj)
        {
            viewportW = Math.Max(1, viewportW);
            viewportH = Math.Max(1, viewportH);

            float u = mouseX / viewportW;
            float v = mouseY / viewportH;

            float ndcX = (u * 2.0f) - 1.0f;
            float ndcY = 1.0f - (v * 2.0f);

            var clipNear = new Vector4(ndcX, ndcY, 0.0f, 1.0f);
            var clipFar = new Vector4(ndcX, ndcY, 1.0f, 1.0f);

            if (!Matrix4x4.Invert(view * proj, out Matrix4x4 invVP))
                return (default, Vector3.UnitZ);

            var worldNear = Vector4.Transform(clipNear, invVP);
            var worldFar = Vector4.Transform(clipFar, invVP);

            worldNear /= worldNear.W;
            worldFar /= worldFar.W;

            var ro = new Vector3(worldNear.X, worldNear.Y, worldNear.Z);
            var rd = Vector3.Normalize(new Vector3(
                worldFar.X - worldNear.X,
                worldFar.Y - worldNear.Y,
                worldFar.Z - worldNear.Z));

            return (ro, rd);
        }

        /// <summary>
        /// Moller-Trumbore test: it solves for barycentric u and v and the distance t. A near-zero
        /// determinant means the ray is parallel to the triangle, and only t greater than 0 counts,
        /// so hits behind the origin are rejected.
        /// </summary>
        private static bool RayTri(Vector3 ro, Vector3 rd, Vector3 v0, Vector3 v1, Vector3 v2, out float t)
        {
            t = 0.0f;

            var e1 = v1 - v0;
            var e2 = v2 - v0;

            var p = Vector3.Cross(rd, e2);
            float det = Vector3.Dot(e1, p);
            if (MathF.Abs(det) < 1e-8f) return false;

            float invDet = 1.0f / det;
            var tvec = ro - v0;

            float u = Vector3.Dot(tvec, p) * invDet;
            if (u < 0.0f || u > 1.0f) return false;

            var q = Vector3.Cross(tvec, e1);
            float v = Vector3.Dot(rd, q) * invDet;
            if (v < 0.0f || u + v > 1.0f) return false;

            float tt = Vector3.Dot(e2, q) * invDet;
            if (tt <= 0.0f) return false;

            t = tt;
            return true;
        }

        /// <summary>
        /// Releases mesh data first, then states, shaders and views, and the swap chain, context
        /// and device last, so nothing made from the device outlives it. It can be called
        /// repeatedly, since each field is nulled after disposal.
        /// </summary>
        public void DeleteResources()
        {
            DisposeMeshBuffers();
            ClearPickData();
            CurrentBackend = DeviceBackend.Hardware;

            _blendAlpha?.Dispose(); _blendAlpha = null;
            _blendNoColorWrite?.Dispose(); _blendNoColorWrite = null;

            _cb?.Dispose(); _cb = null;
            _layout?.Dispose(); _layout = null;

            _vs?.Dispose(); _vs = null;
            _ps?.Dispose(); _ps = null;
            _bgVs?.Dispose(); _bgVs = null;
            _bgPs?.Dispose(); _bgPs = null;

            _rsSolidCullBack?.Dispose(); _rsSolidCullBack = null;
            _rsSolidCullNone?.Dispose(); _rsSolidCullNone = null;
            _rsSolidCullFront?.Dispose(); _rsSolidCullFront = null;
            _rsWireCullBack?.Dispose(); _rsWireCullBack = null;
            _rsWireCullNone?.Dispose(); _rsWireCullNone = null;
            _rsCapBias?.Dispose(); _rsCapBias = null;

            _dsWrite?.Dispose(); _dsWrite = null;
            _dsNoWrite?.Dispose(); _dsNoWrite = null;
            _dsGreaterNoWrite?.Dispose(); _dsGreaterNoWrite = null;
            _dsDisabled?.Dispose(); _dsDisabled = null;
            _dsStencilWrite?.Dispose(); _dsStencilWrite = null;
            _dsStencilTest?.Dispose(); _dsStencilTest = null;

            DisposeSizeDependentResources();

            _swapChain?.Dispose(); _swapChain = null;
            _context?.Dispose(); _context = null;
            _device?.Dispose(); _device = null;
        }

        /// <summary>
        /// Disposal is the same as DeleteResources, so the renderer can be reinitialized only
        /// through Initialize afterwards.
        /// </summary>
        public void Dispose()
        {
            DeleteResources();
        }
    }
}
