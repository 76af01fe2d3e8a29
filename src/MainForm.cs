/*
 * Hosts the main window of a geometry checker that holds a native shape handle, its tessellated
 * mesh parts, part colors and per-model measurement sessions. Its state lives in fields shared
 * across this partial class. The constructor builds and wires the controls, selects the DirectX
 * renderer and pushes the default angle, two-sided, clip and explode settings into the mesh view.
 * A 200 ms timer animates a spinner status while `_uiBusy` is set. Closing is refused while any
 * busy flag is raised; the first refused attempt requests cancellation. After the form closes, the
 * timer is stopped and the operation canceled before the native shape is released and the view
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Threading;
using System.Windows.Forms;
using Font = System.Drawing.Font;
using Control = System.Windows.Forms.Control;

namespace StepGeomChecker;

[System.ComponentModel.DesignerCategory("Code")]
public sealed partial class MainForm : Form
{
    private TextBox _txtPath;
    private Button _btnBrowse;
    private Button _btnAnalyze;
    private Button _btnCancel;
    private NumericUpDown _numDeflection;
    private Label _lblPathCaption;
    private Label _lblDeflection;
    private Label _lblStatus;
    private Label _lblMeasureLegendCaption;
    private Label _lblMeasureLegendStraight;
    private Label _lblMeasureLegendNormal;
    private Label _lblMeasureLegendItemsCaption;
    private Label _lblMeasureLegendItems;
    private TextBox _txtLog;
    private SplitContainer _split;
    private Panel _viewHost;
    private MeasurementOverlayCanvas _measurementOverlayCanvas;
    private Panel _busyOverlay;
    private Label _busyOverlayLabel;
    private Control _rightTabs;
    private TreeView _treeParts;
    private TreeNode _partsRootNode;
    private TreeNode[] _partNodesById;
    private bool _syncPartsTree;
    private IMeshView _meshView;
    private RendererKind _rendererKind;
    private Button _btnOrtho;
    private Button _btnFront;
    private Button _btnRight;
    private Button _btnTop;
    private Button _btnIso;
    private Button _btnMode;
    private Button _btnExportParts;
    private Button _btnExportSelected;
    private Button _btnMeasure;
    private Button _btnLoop;
    private Button _btnMeasureResults;
    private Button _btnMeasureHtmlExport;
    private Button _btnMass;
    private CheckBox _chkTwoSided;
    private ComboBox _cmbRenderer;
    private ToolStripMenuItem _menuLangJa;
    private ToolStripMenuItem _menuLangEn;
    private UiLanguage _uiLanguage;

    private TrackBar _trkAngle;
    private NumericUpDown _numAngle;
    private Label _lblAngle;
    private bool _syncAngle;

    /// <summary>
    /// Patch-grow angle range in degrees; the constructor applies `AngleDefault` (35) to
    /// `_meshView.PatchGrowAngleDeg` and to the angle label before any file is loaded.
    /// </summary>
    private const int AngleMin = 1;
    private const int AngleMax = 89;
    private const int AngleDefault = 35;

    private CheckBox _chkEdges;

    private TrackBar _trkOpacity;
    private NumericUpDown _numOpacity;
    private bool _syncOpacity;

    /// <summary>
    /// Opacity range in percent; `_measureOpacityBeforeMode` also starts at `OpacityDefault`, so it
    /// holds 100 until something records another value.
    /// </summary>
    private const int OpacityMin = 10;
    private const int OpacityMax = 100;
    private const int OpacityDefault = 100;

    private CheckBox _chkClip;
    private ComboBox _cmbClipAxis;
    private CheckBox _chkClipKeepPos;
    private TrackBar _trkClip;
    private NumericUpDown _numClip;
    private bool _syncClip;

    private const int ClipTrackMin = 0;
    private const int ClipTrackMax = 1000;
    private const float ClipMarginRatio = 0.02f;
    private const float ClipMinMargin = 0.001f;

    private CheckBox _chkExplode;
    private TrackBar _trkExplode;
    private NumericUpDown _numExplode;
    private bool _syncExplode;
    private bool _explodeActive;

    private const int ExplodeMin = 0;
    private const int ExplodeMax = 100;
    private const int ExplodeDefault = 0;

    private bool _measureMode = false;
    private bool _loopMeasureMode = false;
    private bool _measureHasFirstFace = false;
    private int _measureRequestSeq = 0;
    private bool _measureHasPendingCircle = false;
    private bool _measureHasPendingEdge = false;
    private bool _measureRestoreOpacity = false;

    private Vector3 _meshMin;
    private Vector3 _meshMax;
    private bool _hasBounds = false;
    private Vector3 _baseMeshMin;
    private Vector3 _baseMeshMax;
    private bool _hasBaseBounds = false;

    private bool _hasMesh = false;
    private bool _viewMeshApplied = false;
    private bool _fitDoneForCurrentMesh = false;

    private StepBridgeNative.ShapeHandle _shape;

    private ISharedMesh? _sharedMesh;
    private StepBridgeNative.MeshParts? _meshParts;
    private StepBridgeNative.PartColorInfo[]? _partColors;
    private StepBridgeNative.PartColorInfo[]? _faceColors;
    private string[]? _partNamesCatalog;
    private string? _lastMeasurementHtmlPath;

    private const double FastFirstDrawDeflection = 1.0;
    private const double FastFirstDrawAngleDeg = 20.0;
    private const double NormalPartsAngleDeg = 10.0;

    private bool _isFastFirstDraw = false;
    private bool _partsListReady = false;
    private bool _partsReady = false;

    private const float PartFocusOthersOpacityScale = 0.12f;
    private bool _switchingRenderer = false;

    private Dictionary<int, int>? _faceToPart;
    private Dictionary<int, int[]>? _partToFaceIds;

    /// <summary>
    /// Busy and cancel flags are volatile so that a write from a worker thread is seen by the UI
    /// thread, for example in `OnFormClosing`, without taking a lock.
    /// </summary>
    private volatile bool _nativeBusy = false;
    private readonly object _nativeLock = new();

    private volatile bool _exporting = false;

    private volatile bool _uiBusy = false;
    private volatile bool _closeRequested = false;
    private const int DesiredLogWidth = 260;
    private const int SplitPanel1Min = 240;
    private const int SplitPanel2Min = 220;
    private const int MaxLogChars = 50000;
    private const int ViewRailWidth = 156;
    private const int ViewRailButtonHeight = 42;
    private bool _viewBusyNative = false;
    private bool _viewBusyLocal = false;
    private MeshViewDirectX? _dxBusyView = null;

    /// <summary>
    /// The 200 ms interval sets the spinner pace: four characters per cycle give one full turn
    /// every 800 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _opTimer = new System.Windows.Forms.Timer { Interval = 200 };
    private readonly Stopwatch _opSw = new Stopwatch();
    private string _opStage = "";
    private int _opSpin = 0;
    private int _opLastLogSec = -1;

    private CancellationTokenSource? _cts;
    private volatile bool _cancelPending = false;
    private readonly object _ctsLock = new();

    private int _partFocusSeq = 0;
    private int _partFocusRunningSeq = 0;
    private int[] _focusedPartIds = Array.Empty<int>();
    private int _focusedPartId = -1;
    private int _measureFirstFaceId = -1;
    private int _measureSecondFaceId = -1;
    private Vector3 _measureFirstPickPoint;
    private Vector3 _measureSecondPickPoint;
    private int[] _measureFirstFaceGroupIds = Array.Empty<int>();
    private int[] _measureSecondFaceGroupIds = Array.Empty<int>();
    private long _measureLastNullPickMs = long.MinValue;
    private int _measurePendingCircleSeedFaceId = -1;
    private int[] _measurePendingCircleFaceIds = Array.Empty<int>();
    private Vector3 _measurePendingCircleAxisPoint;
    private Vector3 _measurePendingCircleAxisDir = Vector3.UnitZ;
    private Vector3 _measurePendingCirclePickPoint;
    private int _measurePendingEdgeFaceId = -1;
    private int[] _measurePendingEdgeFaceIds = Array.Empty<int>();
    private Vector3[] _measurePendingEdgePolyline = Array.Empty<Vector3>();
    private Vector3 _measurePendingEdgeStart;
    private Vector3 _measurePendingEdgeEnd;
    private int _measurePreviewEdgeFaceId = -1;
    private Vector3[] _measurePreviewEdgePolyline = Array.Empty<Vector3>();
    private int _measureOpacityBeforeMode = OpacityDefault;
    private QuickViewPreset _activeQuickViewPreset = QuickViewPreset.Iso;
    private long _loopMeasureLastNullPickMs = long.MinValue;

    private const double StlDraftDeflectionMm = 0.08;
    private const double StlDraftAngleDeg = 15.0;
    private const double StlStandardDeflectionMm = 0.03;
    private const double StlStandardAngleDeg = 10.0;
    private const double StlFineDeflectionMm = 0.01;
    private const double StlFineAngleDeg = 5.0;

    private string _loadedPath = "";
    /// <summary>
    /// Keys compare ordinally and ignore case, so two model identities that differ only in letter
    /// case share one measurement session.
    /// </summary>
    private readonly Dictionary<string, MeasurementSession> _measurementSessionsByIdentity =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, double> _partVolumeCacheMm3 = new();
    private MeasurementSession? _measurementSession;
    private MeasurementOverlayData? _activeMeasurementOverlay;
    private MeasurementResultsForm? _measurementResultsForm;
    private string _measurementSessionModelIdentity = "";
    private Label _lblHideOthersState;
    private Button _btnHideOthersShowAll;
    private ContextMenuStrip _partsTreeContextMenu;
    private ToolStripMenuItem _miPartsHideOthers;
    private ToolStripMenuItem _miPartsShowAll;
    private ToolStripMenuItem _miPartsExportSelected;
    private bool _isHideOthersActive;
    private TreeNode? _hideOthersSourceNode;
    private TreeNode? _hideOthersHoverNode;
    private readonly List<MeasurementOverlayLabel> _measurementOverlayLabels = new();
    private int[] _hideOthersTargetPartIds = Array.Empty<int>();
    private readonly List<PartDetailForm> _partDetailForms = new();
    private PartWeightProfile? _partWeightProfile;
    private string _partWeightProfileModelIdentity = string.Empty;
    private ToolStripMenuItem? _menuStepColors;
    private ToolStripMenuItem? _miUseStepColors;
    private ToolStripMenuItem? _miDisableSelectedPartStepColor;
    private ToolStripMenuItem? _miRestoreSelectedPartStepColor;
    private ToolStripMenuItem? _miClearAllStepColorOverrides;
    private ToolStripSeparator? _miPartsStepColorSeparator;
    private ToolStripMenuItem? _miPartsDisableSelectedPartStepColor;
    private ToolStripMenuItem? _miPartsRestoreSelectedPartStepColor;
    private ToolStripMenuItem? _miPartsClearAllStepColorOverrides;
    private readonly HashSet<int> _disabledColorPartIds = new();
    private bool _useStepColors;
    private bool _syncStepColorUi = false;
    private string _statusBaseText = string.Empty;
    private string _statusPersistentSuffix = string.Empty;

    private int _dxSelectionPartId = -2;

    private bool _busyOverlayHooksWired = false;
    /// <summary>
    /// `BuildUi` must run before `WireEvents` and before any later step that touches controls such
    /// as `_cmbRenderer` or the status label.
    /// </summary>
    public MainForm() {
        Text = "StepGeomChecker";
        Font = new Font("Segoe UI", 9f);
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Font;
        DoubleBuffered = true;
        // Any exception while reading the saved language falls back to Japanese rather than
        // failing construction.
        try { _uiLanguage = AppSettings.Default.UiLanguage; } catch { _uiLanguage = UiLanguage.Japanese; }
        ApplyInitialWindowSize1024x768();
        BuildUi();
        WireEvents();
        
        try {
            // The icon is cloned because `ico` is disposed at the end of this `using` scope; any
            // failure is swallowed and the form keeps its default icon.
            using var ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (ico != null) Icon = (Icon)ico.Clone();
            ShowIcon = true;
        } catch { }
        _opTimer.Tick += (_, __) =>
        {
            // Ticks that arrive while no operation is running change nothing, so a running timer
            // leaves the status text alone when idle.
            if (!_uiBusy) return;
            var spins = new[] { '|', '/', '-', '\\' };
            // `_opSpin` is post-incremented modulo 4, so successive ticks show '|', '/', '-', '\\'
            // and then repeat.
            char sp = spins[(_opSpin++) % spins.Length];
            double sec = _opSw.IsRunning ? _opSw.Elapsed.TotalSeconds : 0.0;
            SetStatus($"{_opStage} {sp}  {sec:0.0}s  (Cancel)");
            int isec = (int)sec;
            // Logs once per 5-second mark. For example, at 10.2 s `isec` is 10, which differs from
            // the last value and divides by 5, so a line is logged. At 10.4 s `isec` is still 10
            // and equals `_opLastLogSec`, so nothing is logged. Zero never logs because of the
            // `isec > 0` test.
            if (isec != _opLastLogSec && isec > 0 && (isec % 5) == 0)
            {
                _opLastLogSec = isec;
                Log($"[Progress] {_opStage} ... {isec}s");
            }
            // The overlay text repeats the stage and elapsed time without the "(Cancel)" hint
            // shown in the status line.
            UpdateBusyOverlayText($"{_opStage} {sp}  {sec:0.0}s");
            UpdateBusyOverlayVisibility();
        };
        SetStatus("Ready.");
        Log("BaseDir: " + AppContext.BaseDirectory);
        // These flags are reset and the parts tree is cleared before a renderer exists, so the
        // view starts with no mesh, bounds, explode or focused part.
        _hasMesh = false;
        _viewMeshApplied = false;
        _fitDoneForCurrentMesh = false;
        _explodeActive = false;
        _hasBaseBounds = false;
        _focusedPartId = -1;
        RefreshPartsTree(null, -1);
        SetHasMesh(false);
        _rendererKind = RendererKind.DirectX;
        // The flag brackets this programmatic selection so that handlers checking it can tell it
        // apart from a user choice; `finally` clears it even if the assignment throws.
        _switchingRenderer = true;
        try { _cmbRenderer.SelectedItem = RendererKind.DirectX; }
        finally { _switchingRenderer = false; }
        // `_meshView` is dereferenced on the next line, so this renderer switch has to come first.
        SwitchRenderer(RendererKind.DirectX, false);
        _meshView.PatchGrowAngleDeg = AngleDefault;
        UpdateAngleLabel(AngleDefault);
        ApplyTwoSidedToView();
        ApplyViewVisualOptions();
        ApplyClipToView();
        UpdateExplodeControlsEnabled();
        UpdateOrthoButtonText();
        UpdateModeButtonText();
        UpdateMeasureButtonVisual();
        // `BeginInvoke` posts the work to the message queue, so it runs after the `Shown` handler
        // returns and after messages already queued ahead of it. This lets the split and control
        // states be set against the displayed layout.
        Shown += (_, __) =>
        {
            BeginInvoke(new Action(() =>
            {
                ConfigureSplitAfterLayout();
                UpdateClipControlsEnabled();
                UpdateExplodeControlsEnabled();
                UpdateCancelEnabled();
                UpdateBusyCursor();
                UpdateBusyOverlayVisibility();
            }));
        };
    }
    /// <summary>
    /// While any of the four busy flags is set, every close attempt is canceled. Only the first
    /// attempt logs, marks the cancel as pending and signals the token; later attempts return
    /// quietly.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        if (_uiBusy || _nativeBusy || _viewBusyNative || _viewBusyLocal) {
            e.Cancel = true;
            if (!_closeRequested) {
                _closeRequested = true;
                Log("[Close] requested while busy -> cancel and defer close");
                _cancelPending = true;
                // `GetCts()` may return null, in which case nothing is canceled. Exceptions from
                // `Cancel`, such as one from an already disposed source, are ignored.
                try { GetCts()?.Cancel(); } catch { }
                SetStatus("Closing... waiting for operation to stop (Cancel requested).");
                UpdateBusyOverlayText("Closing... waiting for operation to stop");
                UpdateBusyOverlayVisibility();
            }
            return;
        }
        // Once idle, the measurement-session confirmation can still veto the close. Detail forms
        // are closed only after that confirmation passes.
        if (!ConfirmMeasurementSessionClose()) {
            e.Cancel = true;
            SetStatus(UiText("終了をキャンセルしました。", "Close canceled."));
            return;
        }
        CloseAllPartDetailForms();
        base.OnFormClosing(e);
    }
    /// <summary>
    /// The timer is stopped first so that no `Tick` runs during teardown. Cancellation, shape
    /// release and detaching the view busy handler all happen before the mesh view itself is
    /// disposed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) {
        try { _opTimer.Stop(); } catch { }
        SafeCancel();
        SafeReleaseShape(false);
        DetachViewBusyHandler();
        try { _meshView?.Dispose(); } catch { }
        base.OnFormClosed(e);
    }
    /// <summary>
    /// Starts at 1024×768, centered, and clamps each dimension to the primary screen's working
    /// area. For example, a 1366×720 working area gives 1024×720. If there is no primary screen, a
    /// 1024×768 rectangle is assumed, so no clamping occurs.
    /// </summary>
    private void ApplyInitialWindowSize1024x768() {
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1024, 768);
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
        if (Width > work.Width || Height > work.Height) {
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
        }
        MinimumSize = new Size(900, 650);
    }
}
