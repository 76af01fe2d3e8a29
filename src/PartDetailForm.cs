using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StepGeomChecker;

/// <summary>
/// A modeless window that shows one part or subassembly alone in its own DirectX view (the main
/// window's renderer), with an export button that the main window wires to its export. A click on
/// the view identifies the face under it, picked on the CAD shape but only among the window's own
/// parts. The window does not own the shape: the main window closes it before releasing the shape.
/// </summary>
internal sealed class PartDetailForm : Form
{
    private readonly bool _useJapanese;
    private readonly StepBridgeNative.ShapeHandle _shape;
    private readonly object _nativeLock;
    private readonly Dictionary<int, int>? _faceToPart;
    private readonly HashSet<int> _partIds;
    private readonly Action<string> _log;
    private readonly SharedMesh _mesh;
    private readonly IMeshView _view;
    private readonly Button _btnExport;
    private readonly Label _lblStatus;

    /// <summary>
    /// Runs the export when the export button is clicked; the argument is this window, as the
    /// owner of the export dialogs.
    /// </summary>
    public Func<IWin32Window, Task>? ExportRequestedAsync { get; set; }

    public PartDetailForm(
        string sourceFileName,
        string partName,
        int exportPartId,
        SharedMesh detailMesh,
        StepBridgeNative.ShapeHandle shape,
        object nativeLock,
        Dictionary<int, int>? faceToPart,
        int[] partIds,
        bool useJapanese,
        Action<string> log)
    {
        _useJapanese = useJapanese;
        _shape = shape;
        _nativeLock = nativeLock;
        _faceToPart = faceToPart;
        _partIds = new HashSet<int>(partIds ?? Array.Empty<int>());
        _log = log ?? (_ => { });
        _mesh = detailMesh ?? SharedMesh.From(Array.Empty<float>(), Array.Empty<int>());

        string title = exportPartId >= 0 ? $"{partName}  [{exportPartId:D4}]" : partName;
        Text = $"{title} - {sourceFileName}";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 650);
        MinimumSize = new Size(480, 360);
        BackColor = UiTheme.AppBackground;
        Font = UiTheme.UiFont;

        var lblTitle = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 8, 0, 0),
            Text = $"{title}   " + TextOf(
                $"{_partIds.Count} 部品 / {_mesh.Indices.Length / 3} 三角形",
                $"{_partIds.Count} part(s) / {_mesh.Indices.Length / 3} triangles"),
        };
        UiTheme.ApplyLabel(lblTitle);

        _btnExport = new UiButton
        {
            Dock = DockStyle.Right,
            Width = 110,
            Text = TextOf("3D出力", "3D Export"),
            Enabled = false,
        };
        UiTheme.ApplyButtonVisual(_btnExport, UiButtonKind.Primary);
        _btnExport.Click += async (_, __) => await RunExportAsync();

        var top = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 4, 8, 4), BackColor = UiTheme.PanelBackground };
        top.Controls.Add(lblTitle);
        top.Controls.Add(_btnExport);

        _lblStatus = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 8, 0) };
        UiTheme.ApplyLabel(_lblStatus, secondary: true);

        _view = MeshViewFactory.Create(RendererKind.DirectX);
        _view.ViewControl.Dock = DockStyle.Fill;
        _view.ViewControl.BackColor = UiTheme.ViewChromeBackground;
        _view.TwoSided = true;
        _view.BackfaceCullEps = 0f;
        _view.ShowEdges = true;
        _view.ShowWireOverlayInShaded = true;
        _view.BRepPick = TryPickOwnFace;
        _view.Picked += OnPicked;

        Controls.Add(_view.ViewControl);
        Controls.Add(top);
        Controls.Add(_lblStatus);

        FormClosed += (_, __) =>
        {
            try { _view.Dispose(); } catch { }
        };
    }

    /// <summary>
    /// The mesh goes to the view once the window (and so the view's handle) exists; the view fits
    /// its camera to it.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _view.SetMesh(_mesh.Verts, _mesh.Indices, _mesh.TriFaceIds);
        if (_view.ViewControl is MeshViewDirectX dx)
            dx.SetTrianglePartIds(_mesh.TriPartIds);
    }

    public void SetExportEnabled(bool enabled)
    {
        _btnExport.Enabled = enabled;
    }

    private async Task RunExportAsync()
    {
        var export = ExportRequestedAsync;
        if (export == null)
            return;

        // The button stays off while the export runs, so a second click cannot start another.
        SetExportEnabled(false);
        try
        {
            await export(this);
        }
        catch (Exception ex)
        {
            _log($"[PartDetail] export failed: {ex.Message}");
            MessageBox.Show(this, ex.ToString(), "Export error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            if (!IsDisposed)
                SetExportEnabled(true);
        }
    }

    /// <summary>
    /// Picks on the CAD shape and keeps only a face of this window's parts; any other hit (or a
    /// busy native bridge, which is not waited for) leaves the pick to the view's own mesh.
    /// </summary>
    private bool TryPickOwnFace(Vector3 originW, Vector3 dirW, out int faceId, out Vector3 hitW, out float dist)
    {
        faceId = -1;
        hitW = default;
        dist = 0f;
        if (_shape == null || _faceToPart == null)
            return false;
        if (!Monitor.TryEnter(_nativeLock))
            return false;
        try
        {
            var res = StepBridgeNative.PickRay(_shape, originW, dirW);
            if (res.Ret != 0 || res.Info.FaceId < 0)
                return false;
            if (!_faceToPart.TryGetValue(res.Info.FaceId, out int partId) || !_partIds.Contains(partId))
                return false;
            faceId = res.Info.FaceId;
            hitW = res.Info.HitWorld;
            dist = res.Info.Distance;
            return true;
        }
        finally
        {
            Monitor.Exit(_nativeLock);
        }
    }

    private void OnPicked(MeshPickInfo? info)
    {
        if (info == null)
        {
            _lblStatus.Text = string.Empty;
            return;
        }

        MeshPickInfo pick = info.Value;
        _lblStatus.Text = pick.FaceId >= 0
            ? TextOf($"面 {pick.FaceId}", $"Face {pick.FaceId}")
            : TextOf($"三角形 {pick.Tri}", $"Triangle {pick.Tri}");
        _log($"[PartDetail] pick faceId={pick.FaceId} tri={pick.Tri} hit=({pick.HitWorld.X:0.###},{pick.HitWorld.Y:0.###},{pick.HitWorld.Z:0.###})");
    }

    private string TextOf(string ja, string en) => _useJapanese ? ja : en;
}
