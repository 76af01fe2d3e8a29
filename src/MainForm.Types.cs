/*
 * Declares the nested types that the other parts of MainForm share: enums for export and view
 * choices, immutable value carriers for STL settings, boundary geometry, build timings and part
 * weights, and mutable state structs for geometry passes. The context classes hold state captured
 * for background work and UI event handlers. Loading runs through a chain: LoadContext holds the
 * owner and paths, and LoadMeshContext, LoadNamesContext and TreeBuildContext each reach the form
 * through the link before them. Every native call made here runs inside owner._nativeLock.
 * ExportAssemblyWork.Run picks between writing an STL mesh and saving a native compound.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Example: fids {4, 7, 4} makes three AddUniqueFaceId calls in the order 4, 7, 4; whether
        /// the second 4 is kept is decided by AddUniqueFaceId against state.seen.
        /// </summary>
        private static void AddUniqueFaceIds(int[] fids, ref UniqueFaceIdState state)
        {
            // A null or empty face list adds nothing. Faces are visited in array order, and the
            // shared state is passed by ref so seen and list keep building across calls.
            if (fids == null || fids.Length == 0) return;
            for (int i = 0; i < fids.Length; i++)
                AddUniqueFaceId(fids[i], ref state);
        }

        /// <summary>
        /// Only Stl takes the mesh branch in ExportAssemblyWork.Run. Every other value goes to
        /// SavePartsAsCompound, whose STEP flag is true only for Step.
        /// </summary>
        private enum ExportPartsFormat
        {
            Step = 0,
            Iges = 1,
            Stl = 2,
            Csv = 3
        }

        /// <summary>
        /// The explicit values 0 and 1 fix the numbers, so code that stores or compares them as
        /// ints stays valid if members are reordered.
        /// </summary>
        private enum ExportSelectedMode
        {
            Assembly = 0,
            PerPart = 1
        }

        /// <summary>
        /// Immutable once built. A null label becomes an empty string, so Label is never null;
        /// deflection and angle are stored as given, with no range check.
        /// </summary>
        private readonly struct StlExportSettings
        {
            public StlExportSettings(bool useCurrentMesh, double deflectionMm, double angleDeg, string label)
            {
                UseCurrentMesh = useCurrentMesh;
                DeflectionMm = deflectionMm;
                AngleDeg = angleDeg;
                Label = label ?? "";
            }

            public bool UseCurrentMesh { get; }
            public double DeflectionMm { get; }
            public double AngleDeg { get; }
            public string Label { get; }
        }

        /// <summary>
        /// A mutable holder whose Parts list starts empty rather than null. PartCount is set
        /// separately, and nothing here keeps it equal to Parts.Count.
        /// </summary>
        private sealed class ExportAssemblyManifest
        {
            public string SourceCadPath { get; set; }
            public string SelectedNodePath { get; set; }
            public string Format { get; set; }
            public int PartCount { get; set; }
            public List<ExportAssemblyPart> Parts { get; set; } = new List<ExportAssemblyPart>();
        }

        private sealed class ExportAssemblyPart
        {
            public int PartId { get; set; }
            public string PartName { get; set; }
            public string RelativeFile { get; set; }
        }

        /// <summary>
        /// Pairs two vertex indices with their positions. The constructor does not check that the
        /// points match the indices.
        /// </summary>
        private readonly struct StraightBoundarySegment
        {
            public StraightBoundarySegment(int vertexA, int vertexB, Vector3 pointA, Vector3 pointB)
            {
                VertexA = vertexA;
                VertexB = vertexB;
                PointA = pointA;
                PointB = pointB;
            }

            public int VertexA { get; }
            public int VertexB { get; }
            public Vector3 PointA { get; }
            public Vector3 PointB { get; }
        }

        /// <summary>
        /// Points is kept as the caller's array reference, so later changes to that array show
        /// through this value.
        /// </summary>
        private readonly struct BoundaryEdgeCandidate
        {
            public BoundaryEdgeCandidate(Vector3[] points, bool isStraight)
            {
                Points = points;
                IsStraight = isStraight;
            }

            public Vector3[] Points { get; }
            public bool IsStraight { get; }
        }

        /// <summary>
        /// Perimeter and ProjectedAreaAbs are stored as the caller computed them; nothing here
        /// derives them from Points.
        /// </summary>
        private readonly struct BoundaryLoopCandidate
        {
            public BoundaryLoopCandidate(Vector3[] points, float perimeter, float projectedAreaAbs)
            {
                Points = points;
                Perimeter = perimeter;
                ProjectedAreaAbs = projectedAreaAbs;
            }

            public Vector3[] Points { get; }
            public float Perimeter { get; }
            public float ProjectedAreaAbs { get; }
        }

        /// <summary>
        /// Three lists start empty and are public fields, so callers add to them directly; nothing
        /// here ties their lengths together.
        /// </summary>
        private sealed class Cluster
        {
            public bool Locked;
            public List<int> Pids = new List<int>();
            public List<Vector3> Centers = new List<Vector3>();
            public List<string> RelKeys = new List<string>();
        }

        private readonly struct PartsTreeBuildTimings
        {
            public PartsTreeBuildTimings(long preMeshMs, long postMeshMs)
            {
                PreMeshMs = preMeshMs;
                PostMeshMs = postMeshMs;
            }

            public long PreMeshMs { get; }
            public long PostMeshMs { get; }

            /// <summary>
            /// -1 for both fields marks a timing that was not measured, which keeps it apart from a
            /// real 0 ms result.
            /// </summary>
            public static PartsTreeBuildTimings None => new PartsTreeBuildTimings(-1, -1);
        }

        private sealed class TreeBucketPreMesh
        {
            /// <summary>
            /// The lists are get-only: callers can add to them but cannot replace them, and they
            /// are never null.
            /// </summary>
            public List<int> Pids { get; } = new List<int>();
            public List<string> RelKeys { get; } = new List<string>();
        }

        private sealed class PartsTreePreMeshModel
        {
            /// <summary>
            /// All four init properties are required, so the compiler rejects any object
            /// initializer that leaves one of them unset.
            /// </summary>
            public required string BaseName { get; init; }
            public required string[][] SegsByPid { get; init; }
            public required Dictionary<string, TreeBucketPreMesh> Buckets { get; init; }
            public required Dictionary<string, string> BucketBaseName { get; init; }
        }

        private sealed class PartsTreePreMeshBuildResult
        {
            /// <summary>
            /// Returned by BuildPartsTreePreMeshModel through TreeBuildContext.BuildPreMeshModel,
            /// paired with the time the build took.
            /// </summary>
            public required PartsTreePreMeshModel Model { get; init; }
            public required long ElapsedMs { get; init; }
        }

        private sealed class PartsTreeFinalModel
        {
            public required string BaseName { get; init; }
            public required string[][] FinalSegsByPid { get; init; }
            public required string[] TooltipsByPid { get; init; }
        }

        private enum PartsTreeNodeKind
        {
            /// <summary>
            /// Root is the first member and so the default(PartsTreeNodeKind) value.
            /// </summary>
            Root,
            Group,
            Leaf
        }

        private readonly struct PartWeightTarget
        {
            /// <summary>
            /// Null part ids become an empty array, and null names or keys become empty strings, so
            /// readers can loop and compare without null checks. Node is stored as given and may be
            /// null.
            /// </summary>
            public PartWeightTarget(
                PartWeightTargetKind kind,
                int partId,
                int[] partIds,
                TreeNode node,
                string displayName,
                string key)
            {
                Kind = kind;
                PartId = partId;
                PartIds = partIds ?? Array.Empty<int>();
                Node = node;
                DisplayName = displayName ?? string.Empty;
                Key = key ?? string.Empty;
            }

            public PartWeightTargetKind Kind { get; }
            public int PartId { get; }
            public int[] PartIds { get; }
            public TreeNode Node { get; }
            public string DisplayName { get; }
            public string Key { get; }
            /// <summary>
            /// Derived from Kind on each read, so it always agrees with Kind.
            /// </summary>
            public bool IsGroup => Kind == PartWeightTargetKind.Group;
        }

        private readonly struct PartWeightSummary
        {
            /// <summary>
            /// A read-only bundle of a weight total with its computed and unresolved counts; it
            /// does no arithmetic itself.
            /// </summary>
            public PartWeightSummary(double totalKg, int computedCount, int unresolvedCount, bool hasConfigured)
            {
                TotalKg = totalKg;
                ComputedCount = computedCount;
                UnresolvedCount = unresolvedCount;
                HasConfigured = hasConfigured;
            }

            public double TotalKg { get; }
            public int ComputedCount { get; }
            public int UnresolvedCount { get; }
            public bool HasConfigured { get; }
        }

        private sealed class StlOptionsDialogState
        {
            /// <summary>
            /// All four fields must be assigned before any handler is attached, because
            /// UpdateCustomInputsEnabled reads them with no null checks.
            /// </summary>
            public NumericUpDown numCustom;
            public RadioButton rbCustom;
            public bool canRetessellate;
            public NumericUpDown numAngle;

            /// <summary>
            /// Both custom inputs are enabled only when the custom radio is checked and
            /// re-tessellation is possible. Example: rbCustom checked but canRetessellate false
            /// leaves both disabled.
            /// </summary>
            internal void UpdateCustomInputsEnabled()
            {
                numCustom.Enabled = rbCustom.Checked && canRetessellate;
                numAngle.Enabled = rbCustom.Checked && canRetessellate;
            }

            /// <summary>
            /// The five OnOptionChanged handlers all do the same thing, so any of them can be
            /// attached to any option control's event.
            /// </summary>
            internal void OnOptionChanged1(object sender, EventArgs _)
            {
                UpdateCustomInputsEnabled();
            }

            internal void OnOptionChanged2(object sender, EventArgs _)
            {
                UpdateCustomInputsEnabled();
            }

            internal void OnOptionChanged3(object sender, EventArgs _)
            {
                UpdateCustomInputsEnabled();
            }

            internal void OnOptionChanged4(object sender, EventArgs _)
            {
                UpdateCustomInputsEnabled();
            }

            internal void OnOptionChanged5(object sender, EventArgs _)
            {
                UpdateCustomInputsEnabled();
            }
        }

        private sealed class ExportAssemblyContext
        {
            public CancellationToken token;
            public ExportPartsFormat fmt;
            public MainForm owner;
            public StlExportSettings stlSettings;
            public string outPath;
            public int[] partIds;

            /// <summary>
            /// Calls SetStatus directly, and Run posts it with PostUi instead of calling it on the
            /// worker thread.
            /// </summary>
            internal void ReportPreparingMesh()
            {
                owner.SetStatus("Preparing STL mesh...");
            }

            /// <summary>
            /// Posts through PostUi itself, so the background STL writer can call it as its
            /// progress callback. Each call captures its own done and total values.
            /// </summary>
            internal void ReportExportProgress(int done, int total)
            {
                owner.PostUi(() => owner.SetStatus($"Exporting assembly STL... {done}/{total}"));
            }
        }

        private sealed class ExportAssemblyWork
        {
            public string stlPrepSummary;
            public ExportAssemblyContext context;

            /// <summary>
            /// Cancellation is checked once here; after that, the STL writer receives the same
            /// token.
            /// </summary>
            internal void Run()
            {
                context.token.ThrowIfCancellationRequested();
                if (context.fmt == ExportPartsFormat.Stl)
                {
                    context.owner.PostUi(context.ReportPreparingMesh);
                    // The preparation summary comes back through the out parameter into
                    // stlPrepSummary, where it can be read after Run returns.
                    var mp = context.owner.PrepareStlMeshPartsForExport(context.stlSettings, context.token, out stlPrepSummary);
                    WriteBinaryStlFromMeshPartsMulti(
                        context.outPath,
                        mp,
                        context.partIds,
                        context.token,
                        context.ReportExportProgress);
                }
                else
                {
                    // Holding _nativeLock keeps this save from running at the same time as any
                    // other native call made under the same lock, such as loading or tessellation.
                    lock (context.owner._nativeLock)
                    {
                        var (rc, msg) = StepBridgeNative.SavePartsAsCompound(context.owner._shape, context.partIds, context.outPath, context.fmt == ExportPartsFormat.Step);
                        // A nonzero return code is turned into an exception that carries both the
                        // code and the native message, so the save failure reaches the caller.
                        if (rc != 0) throw new Exception($"SavePartsAsCompound failed rc={rc} msg={msg}");
                    }
                }
            }
        }

        private sealed class ExportProgressState
        {
            public int done;
            public int total;
            public ExportAssemblyContext context;

            /// <summary>
            /// Writes the same text as ReportExportProgress but calls SetStatus directly, without
            /// PostUi.
            /// </summary>
            internal void ApplyStatus()
            {
                context.owner.SetStatus($"Exporting assembly STL... {done}/{total}");
            }
        }

        private sealed class LoadContext
        {
            public string path;
            public CancellationToken token;
            public bool nativeLoadPrepared;
            public MainForm owner;
            public string effectiveLoadPath;
            public string stagedLoadPath;
            public bool classicStepCompatibility;
            public TransferShapeCacheDescriptor transferCache;
            public MeshPartsCacheDescriptor meshCache;
            public double deflection;

            /// <summary>
            /// Reads the original path, not effectiveLoadPath, and takes no native lock.
            /// </summary>
            internal (int, string, StepBridgeNative.MeshParts) LoadStlMesh()
            {
                return StlMeshLoader.LoadAsMeshParts(path, token);
            }

            internal async Task<(int rc, string msg, StepBridgeNative.ShapeHandle shape, StepBridgeNative.OperationTimings timings)> LoadNativeAsync()
            {
                // Staging and the compatibility decision run only on the first call. A later call
                // reuses effectiveLoadPath and classicStepCompatibility without staging again.
                // When staging is skipped, effectiveLoadPath keeps whatever the caller set, so it
                // must already hold the path to load.
                if (!nativeLoadPrepared)
                {
                    nativeLoadPrepared = true;
                    if (MainForm.ShouldStageNativeLoadSource(path))
                    {
                        owner.SetStage("Staging source file ...");
                        var prepared = await owner.PrepareNativeLoadSourcePathAsync(path, token);
                        effectiveLoadPath = prepared.nativeSourcePath;
                        stagedLoadPath = prepared.stagedPath;
                        owner.SetStage("Loading STEP/IGES ...");
                    }
                    classicStepCompatibility = MainForm.ShouldUseClassicStepLoadCompatibility(path);
                    if (classicStepCompatibility)
                        owner.Log("[LoadCompat] classic STEP load enabled (Win10/Xeon UNC compatibility)");
                }

                // The earlier value is saved only in compatibility mode, so the finally block can
                // put back exactly what was there. Restoring null removes the variable.
                var previousDisableXde = classicStepCompatibility
                    ? Environment.GetEnvironmentVariable("STEPGEOMCHECKER_DISABLE_XDE")
                    : null;
                try
                {
                    // The environment variable applies to the whole process and stays set until
                    // the awaited native load finishes.
                    if (classicStepCompatibility)
                        Environment.SetEnvironmentVariable("STEPGEOMCHECKER_DISABLE_XDE", "1");
                    // The token only stops the task from starting if cancellation is already
                    // requested; it does not interrupt LoadTimed once it runs.
                    return await Task.Run(() =>
                    {
                        // The lock is taken inside the worker, so the native load waits for any
                        // other native call under _nativeLock to finish.
                        lock (owner._nativeLock)
                        {
                            return StepBridgeNative.LoadTimed(effectiveLoadPath);
                        }
                    }, token);
                }
                finally
                {
                    if (classicStepCompatibility)
                        Environment.SetEnvironmentVariable("STEPGEOMCHECKER_DISABLE_XDE", previousDisableXde);
                }
            }

            internal (int rc, string msg, StepBridgeNative.ShapeHandle shape, StepBridgeNative.OperationTimings timings) LoadTransferCache()
            {
                // A synchronous load under the native lock; transferCache must be assigned, or
                // reading CacheFilePath throws.
                lock (owner._nativeLock)
                {
                    return StepBridgeNative.LoadTransferCacheTimed(transferCache.CacheFilePath);
                }
            }

            internal (bool hit, StepBridgeNative.MeshParts mesh, string msg) TryLoadMeshCache()
            {
                // Turns the out parameters of TryLoad into a tuple. No native lock is taken here.
                var ok = MeshPartsDiskCache.TryLoad(meshCache, out var cached, out var cacheMsg);
                return (ok, cached, cacheMsg);
            }
        }

        private sealed class LoadMeshContext
        {
            public StepBridgeNative.ShapeHandle shapeForColors;
            public string[] knownPartNames;
            public LoadContext load;

            internal ((int rc, string msg, StepBridgeNative.PartColorInfo[] data) parts, (int rc, string msg, StepBridgeNative.PartColorInfo[] data) faces) ReadColors()
            {
                // Both color reads run inside one lock, so no other native call can run between
                // them against the same shape.
                lock (load.owner._nativeLock)
                {
                    var partColorsInfo = StepBridgeNative.TryGetPartColors(shapeForColors);
                    var faceColorsInfo = StepBridgeNative.TryGetFaceColors(shapeForColors);
                    return (partColorsInfo, faceColorsInfo);
                }
            }

            internal (int rc, string msg, StepBridgeNative.MeshParts mesh, StepBridgeNative.OperationTimings timings) Tessellate()
            {
                lock (load.owner._nativeLock)
                {
                    // Tessellates owner._shape rather than shapeForColors, using load.deflection as the
                    // deflection. knownPartNames is passed through unchanged.
                    return StepBridgeNative.TessellatePartsTimed(
                        load.owner._shape,
                        load.deflection,
                        NormalPartsAngleDeg,
                        null,
                        knownPartNames);
                }
            }
        }

        private sealed class LoadNamesContext
        {
            public StepBridgeNative.ShapeHandle shapeForNames;
            public LoadMeshContext mesh;

            /// <summary>
            /// Returns null when the count query fails or reports zero or fewer parts, so callers
            /// must treat null as meaning no names were read.
            /// </summary>
            internal string[] ReadPartNames()
            {
                lock (mesh.load.owner._nativeLock)
                {
                    var partCountInfo = StepBridgeNative.TryGetPartCount(shapeForNames);
                    if (partCountInfo.rc != 0 || partCountInfo.count <= 0) return null;
                    return StepBridgeNative.TryGetPartNames(shapeForNames, partCountInfo.count);
                }
            }
        }

        private sealed class TreeBuildContext
        {
            public string[] treeNames;
            public string baseName;
            public LoadNamesContext names;

            internal PartsTreePreMeshBuildResult BuildPreMeshModel()
            {
                // Reaches the form through names.mesh.load.owner, so all three links must be set.
                // treeNames must not be null because its Length is read.
                return names.mesh.load.owner.BuildPartsTreePreMeshModel(treeNames, treeNames.Length, baseName);
            }
        }

        private sealed class LayoutContext
        {
            public MainForm owner;
            public UiCardPanel partsPage;
            public UiCardPanel logPage;
            public Button btnPartsTab;
            public Button btnLogTab;

            internal void OnAboutClick(object sender, EventArgs _)
            {
                owner.ShowAboutDialog();
            }

            internal void OnManualClick(object sender, EventArgs _)
            {
                owner.OpenUserManual();
            }

            internal void OnJapaneseClick(object sender, EventArgs _)
            {
                owner.SetUiLanguage(UiLanguage.Japanese, true);
            }

            internal void OnEnglishClick(object sender, EventArgs _)
            {
                owner.SetUiLanguage(UiLanguage.English, true);
            }

            /// <summary>
            /// Switches visibility and z-order together and marks the active tab's button. Example:
            /// showParts true shows partsPage, hides logPage and highlights btnPartsTab.
            /// </summary>
            internal void ShowPage(bool showParts)
            {
                partsPage.Visible = showParts;
                logPage.Visible = !showParts;
                if (showParts) partsPage.BringToFront();
                else logPage.BringToFront();

                UiTheme.ApplyButtonVisual(btnPartsTab, UiButtonKind.Secondary, showParts);
                UiTheme.ApplyButtonVisual(btnLogTab, UiButtonKind.Secondary, !showParts);
            }

            internal void OnPartsTabClick(object sender, EventArgs _)
            {
                ShowPage(true);
            }

            internal void OnLogTabClick(object sender, EventArgs _)
            {
                ShowPage(false);
            }

            internal void OnHideOthersClick(object sender, EventArgs _)
            {
                // Acts as a toggle: when hide-others is already on, the click turns it off and
                // stops there.
                if (owner._isHideOthersActive)
                {
                    owner.DeactivateHideOthers(true);
                    return;
                }

                // With no tree or no selected node, the click does nothing.
                var node = owner._treeParts?.SelectedNode;
                if (node == null) return;
                owner.ActivateHideOthersForNode(node);
            }
        }

        private sealed class ToggleCheckBoxContext
        {
            public CheckBox box;

            /// <summary>
            /// Both handlers call this, so the toggle is redrawn whenever its checked state or its
            /// enabled state changes.
            /// </summary>
            internal void RefreshVisual()
            {
                UiTheme.RefreshToggleCheckBox(box);
            }

            internal void OnCheckedChanged(object sender, EventArgs _)
            {
                RefreshVisual();
            }

            internal void OnEnabledChanged(object sender, EventArgs _)
            {
                RefreshVisual();
            }
        }

        private enum QuickViewPreset
        {
            /// <summary>
            /// None comes first, so it is the default(QuickViewPreset) value.
            /// </summary>
            None,
            Front,
            Right,
            Top,
            Iso
        }

        /// <summary>
        /// Auto layout leaves the field order to the runtime, so these state structs cannot be
        /// marshalled to native code.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct PlanarOffsetState
        {
            public Vector3 centroidA;
            public Vector3 planeNormal;
            public MainForm owner;
            public int faceIdA;
            public float faceContainPlaneTolerance;
            public float faceContainEdgeTolerance;
            public float planeOffset;
            public int faceIdB;
            public Vector3 centroidB;
        }
        [StructLayout(LayoutKind.Auto)]
        private struct PointListState
        {
            /// <summary>
            /// In a default struct this list is null until a caller assigns it.
            /// </summary>
            public List<Vector3> points;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct FaceCollectState
        {
            /// <summary>
            /// Both collections are null in a default struct and must be created before use.
            /// </summary>
            public HashSet<int> seen;
            public List<int> faces;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct RayPickState
        {
            public float[] rayStartOffsets;
            public Vector3 startPoint;
            public MainForm owner;
            public int sourceFaceId;
            public int targetFaceId;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct AxialRadialRange
        {
            /// <summary>
            /// In default(AxialRadialRange), inited is false and all four bounds are 0.
            /// </summary>
            public bool inited;
            public float minT;
            public float maxT;
            public float minR;
            public float maxR;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct EdgeCountState
        {
            /// <summary>
            /// Every reference-type field here is null in a default struct, so callers create the
            /// dictionaries, list and array before use.
            /// </summary>
            public Dictionary<ulong, (int stepIndex, int a, int b)> counts;
            public Dictionary<int, int> vertexToCanonical;
            public float[] verts;
            public Dictionary<(int, int, int), int> quantizedToCanonical;
            public List<Vector3> canonicalPoints;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct AxialOverlapState
        {
            public float axialTol;
        }

        /// <summary>
        /// Same rule as AxialRadialRange: the Min and Max fields are valid only once Inited is true.
        /// </summary>
        private struct FaceAxisAccum
        {
            public bool Inited;
            public float MinT;
            public float MaxT;
            public float MinR;
            public float MaxR;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ExportPathState
        {
            public string outDir;
            public string ext;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct PartNodeSearchState
        {
            public MainForm owner;
            public int[] target;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct UniqueFaceIdState
        {
            public HashSet<int> seen;
            public List<int> list;
        }

    }
}
