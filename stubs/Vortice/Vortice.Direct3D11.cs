// Stand-in, not the real Vortice.Direct3D11 (Vortice 3.x does not target net48, and there is no
// Direct3D device here). Written from the callers (MeshViewDXRenderer): only what they use.
// Creating a device and its objects always succeeds; context calls change nothing and draw nothing.
using System;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D11
{
    /// <summary>
    /// Imitates the Direct3D 11 types the renderer uses, with no device behind them. Each Create*
    /// call on the device returns a new empty object; the real Vortice methods throw when the
    /// native call fails. Each call on the immediate context returns without recording or drawing
    /// anything, so buffers, shaders, states and viewports set there have no effect. Several enum
    /// values differ from Direct3D's, such as Blend.One being 0 rather than 2 and CullMode.None
    /// being 0 rather than 1; no native code reads them here.
    /// </summary>
    [Flags]
    public enum BindFlags
    {
        VertexBuffer = 0x1,
        IndexBuffer = 0x2,
        ConstantBuffer = 0x4,
        DepthStencil = 0x40
    }

    public enum Blend
    {
        One,
        SourceAlpha,
        InverseSourceAlpha
    }

    public enum BlendOperation
    {
        Add
    }

    [Flags]
    public enum ColorWriteEnable
    {
        None = 0,
        All = 0xF
    }

    public enum ComparisonFunction
    {
        Equal,
        LessEqual,
        GreaterEqual,
        Always
    }

    public enum CpuAccessFlags
    {
        None
    }

    public enum CullMode
    {
        None,
        Front,
        Back
    }

    [Flags]
    public enum DepthStencilClearFlags
    {
        Depth = 0x1,
        Stencil = 0x2
    }

    public enum DepthWriteMask
    {
        Zero,
        All
    }

    public enum DeviceCreationFlags
    {
        None
    }

    public enum FillMode
    {
        Wireframe,
        Solid
    }

    public enum ResourceOptionFlags
    {
        None
    }

    public enum ResourceUsage
    {
        Default
    }

    public enum StencilOperation
    {
        Keep,
        Invert
    }

    public struct RenderTargetBlendDescription
    {
        public bool BlendEnable;
        public Blend SourceBlend;
        public Blend DestinationBlend;
        public BlendOperation BlendOperation;
        public Blend SourceBlendAlpha;
        public Blend DestinationBlendAlpha;
        public BlendOperation BlendOperationAlpha;
        public ColorWriteEnable RenderTargetWriteMask;
    }

    public struct BlendDescription
    {
        /// <summary>One entry for each of the eight render targets Direct3D 11 can bind.</summary>
        public BlendDescription()
        {
            RenderTarget = new RenderTargetBlendDescription[8];
        }

        public bool AlphaToCoverageEnable;
        public bool IndependentBlendEnable;
        public RenderTargetBlendDescription[] RenderTarget;
    }

    public readonly struct BufferDescription
    {
        public BufferDescription(uint byteWidth, BindFlags bindFlags, ResourceUsage usage)
        {
            ByteWidth = byteWidth; BindFlags = bindFlags; Usage = usage;
        }

        public uint ByteWidth { get; }
        public BindFlags BindFlags { get; }
        public ResourceUsage Usage { get; }
    }

    public struct DepthStencilOperationDescription
    {
        public StencilOperation StencilFailOp;
        public StencilOperation StencilDepthFailOp;
        public StencilOperation StencilPassOp;
        public ComparisonFunction StencilFunc;
    }

    public struct DepthStencilDescription
    {
        public bool DepthEnable;
        public DepthWriteMask DepthWriteMask;
        public ComparisonFunction DepthFunc;
        public bool StencilEnable;
        public byte StencilReadMask;
        public byte StencilWriteMask;
        public DepthStencilOperationDescription FrontFace;
        public DepthStencilOperationDescription BackFace;
    }

    public struct RasterizerDescription
    {
        public FillMode FillMode;
        public CullMode CullMode;
        public bool FrontCounterClockwise;
        public int DepthBias;
        public float DepthBiasClamp;
        public float SlopeScaledDepthBias;
        public bool DepthClipEnable;
    }

    public readonly struct InputElementDescription
    {
        public InputElementDescription(string semanticName, uint semanticIndex, Format format, uint offset, uint slot)
        {
            SemanticName = semanticName; SemanticIndex = semanticIndex; Format = format; Offset = offset; Slot = slot;
        }

        public string SemanticName { get; }
        public uint SemanticIndex { get; }
        public Format Format { get; }
        public uint Offset { get; }
        public uint Slot { get; }
    }

    /// <summary>Initial data of a buffer; the stand-in copies nothing from it.</summary>
    public readonly struct SubresourceData
    {
        public SubresourceData(IntPtr dataPointer, uint rowPitch, uint slicePitch)
        {
            DataPointer = dataPointer; RowPitch = rowPitch; SlicePitch = slicePitch;
        }

        public IntPtr DataPointer { get; }
        public uint RowPitch { get; }
        public uint SlicePitch { get; }
    }

    public struct Texture2DDescription
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
        public ResourceOptionFlags MiscFlags;
    }

    public class ID3D11Resource : CppObject
    {
    }

    public sealed class ID3D11Buffer : ID3D11Resource
    {
    }

    public sealed class ID3D11Texture2D : ID3D11Resource
    {
    }

    public sealed class ID3D11RenderTargetView : CppObject
    {
    }

    public sealed class ID3D11DepthStencilView : CppObject
    {
    }

    public sealed class ID3D11VertexShader : CppObject
    {
    }

    public sealed class ID3D11PixelShader : CppObject
    {
    }

    public sealed class ID3D11InputLayout : CppObject
    {
    }

    public sealed class ID3D11BlendState : CppObject
    {
    }

    public sealed class ID3D11RasterizerState : CppObject
    {
    }

    public sealed class ID3D11DepthStencilState : CppObject
    {
    }

    public sealed class ID3D11Device : CppObject
    {
        public ID3D11Buffer CreateBuffer(BufferDescription description, SubresourceData? initialData = null) => new ID3D11Buffer();
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => new ID3D11Texture2D();
        public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => new ID3D11RenderTargetView();
        public ID3D11DepthStencilView CreateDepthStencilView(ID3D11Resource resource) => new ID3D11DepthStencilView();
        public ID3D11VertexShader CreateVertexShader(Blob shaderBytecode) => new ID3D11VertexShader();
        public ID3D11PixelShader CreatePixelShader(Blob shaderBytecode) => new ID3D11PixelShader();
        public ID3D11InputLayout CreateInputLayout(InputElementDescription[] inputElements, Blob shaderBytecode) => new ID3D11InputLayout();
        public ID3D11BlendState CreateBlendState(BlendDescription description) => new ID3D11BlendState();
        public ID3D11RasterizerState CreateRasterizerState(RasterizerDescription description) => new ID3D11RasterizerState();
        public ID3D11DepthStencilState CreateDepthStencilState(DepthStencilDescription description) => new ID3D11DepthStencilState();
    }

    public sealed class ID3D11DeviceContext : CppObject
    {
        public void ClearRenderTargetView(ID3D11RenderTargetView renderTargetView, Color4 color) { }
        public void ClearDepthStencilView(ID3D11DepthStencilView depthStencilView, DepthStencilClearFlags clearFlags, float depth, byte stencil) { }
        public void OMSetRenderTargets(ID3D11RenderTargetView renderTargetView, ID3D11DepthStencilView depthStencilView) { }
        public void OMSetBlendState(ID3D11BlendState? blendState, Color4 blendFactor) { }
        public void OMSetDepthStencilState(ID3D11DepthStencilState? depthStencilState, uint stencilRef) { }
        public void RSSetState(ID3D11RasterizerState? rasterizerState) { }
        public void RSSetViewport(Viewport viewport) { }
        public void IASetInputLayout(ID3D11InputLayout? inputLayout) { }
        public void IASetVertexBuffers(uint startSlot, ID3D11Buffer[] vertexBuffers, uint[] strides, uint[] offsets) { }
        public void IASetIndexBuffer(ID3D11Buffer indexBuffer, Format format, uint offset) { }
        public void IASetPrimitiveTopology(PrimitiveTopology topology) { }
        public void VSSetShader(ID3D11VertexShader? vertexShader) { }
        public void PSSetShader(ID3D11PixelShader? pixelShader) { }
        public void VSSetConstantBuffer(uint slot, ID3D11Buffer? constantBuffer) { }
        public void PSSetConstantBuffer(uint slot, ID3D11Buffer? constantBuffer) { }
        public void UpdateSubresource<T>(ref T value, ID3D11Resource resource) where T : unmanaged { }
        public void Draw(uint vertexCount, uint startVertexLocation) { }
        public void DrawIndexed(uint indexCount, uint startIndexLocation, int baseVertexLocation) { }
    }

    public static class D3D11
    {
        /// <summary>Always succeeds, on any driver type, at the first feature level asked for.</summary>
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device device, out FeatureLevel featureLevel, out ID3D11DeviceContext immediateContext)
        {
            device = new ID3D11Device();
            immediateContext = new ID3D11DeviceContext();
            // Direct3D returns a failure HRESULT when the driver type cannot give any listed
            // level, and otherwise reports the first listed level the device supports. This stub
            // succeeds for any driver type and always reports featureLevels[0].
            featureLevel = featureLevels[0];
            return new Result(0);
        }
    }
}

// The renderer imports this namespace and uses nothing from it.
namespace Vortice.Direct3D11.Debug
{
}
