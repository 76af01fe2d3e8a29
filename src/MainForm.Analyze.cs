/*
 * Loads a STEP, IGES or STL file into the window in stages and shows each stage as soon as it is
 * ready. AnalyzeAsync checks the path, takes over the cancellation source and then fills the
 * shared model state in order: _shape, _loadedPath, the measurement session, the part catalogue,
 * the colours and finally the part mesh. Heavy steps run through Task.Run with the operation's
 * token, and native tessellation holds _nativeLock. Whether the fast first draw appeared decides
 * what a cancel keeps. The finally block clears the busy flags and the token on every path that
 * reached the try.
 */
using System.Diagnostics;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Opens the file in the path box (Analyze). STEP/IGES: the shape from the transfer cache
        /// or the native load, a coarse fast first draw, the name-only tree, then the part mesh
        /// from the mesh cache or tessellation in the background, colours, the final tree, the
        /// weight profile and the stored measurement session. STL: a one-part mesh, no shape. A
        /// bad path only gives a message; the loaded model stays. Cancel before the first draw
        /// drops the model; after it, the shape and the fast mesh stay without the part mesh.
        /// </summary>
        private async Task AnalyzeAsync()
        {
            // Surrounding spaces are trimmed first and quotes second, so a pasted path such as
            // "C:\a b.step" still resolves; a null text becomes empty.
            string path = (_txtPath.Text ?? "").Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(path))
            {
                Log("[Analyze] no file: the path is empty");
                SetStatus(UiText("ファイルを指定してください。", "Choose a file first."));
                return;
            }
            // These checks return before anything is cancelled or released, so a bad path leaves
            // the running operation and the loaded model as they are.
            if (!File.Exists(path))
            {
                Log($"[Analyze] file not found: '{path}'");
                SetStatus(UiText("ファイルが見つかりません: ", "File not found: ") + path);
                return;
            }
            string ext = Path.GetExtension(path);
            bool isStl = IsStlPath(path);
            bool isIges = string.Equals(ext, ".igs", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".iges", StringComparison.OrdinalIgnoreCase);
            if (!isStl && !isIges && !IsStepPath(path))
            {
                Log($"[Analyze] unsupported file type '{ext}': '{path}'");
                SetStatus(UiText("STEP / IGES / STL ファイルを指定してください。", "Choose a STEP, IGES or STL file."));
                return;
            }

            // Any earlier operation is cancelled before the new source is installed.
            // _cancelPending is cleared so that a cancel aimed at that earlier operation does not
            // turn this load's exceptions into cancels in the catch filter.
            SafeCancel();
            var cts = new CancellationTokenSource();
            SetCts(cts);
            CancellationToken token = cts.Token;
            _cancelPending = false;
            _nativeBusy = true;
            DisableUi(true);
            BeginOperation(isStl ? "Loading STL ..." : "Loading STEP/IGES ...");
            // The continuation is posted back, so pending messages such as the repaint of the
            // disabled controls run before the load starts.
            await Task.Yield();

            var sw = Stopwatch.StartNew();
            // firstDrawShown selects the cancel branch below, and loaded decides whether the
            // weights are refreshed after the finally block.
            bool firstDrawShown = false;
            bool loaded = false;
            try
            {
                // The previous model goes first, and its mesh leaves the view.
                SafeReleaseShape();
                ResetStepColorDisplayState(false);
                ClearViewMesh();

                var load = new LoadContext
                {
                    path = path,
                    token = token,
                    owner = this,
                    effectiveLoadPath = path,
                    deflection = (double)_numDeflection.Value,
                };
                Log($"[Analyze] start file='{path}' defl={load.deflection:0.###}");

                if (isStl)
                {
                    LogTimingTag("LoadSource", "STL");
                    // An rc other than 0 or a null mesh becomes an InvalidDataException, which the
                    // general catch logs as its message only. STL has no shape, so the cache, name
                    // and colour steps are skipped.
                    var (rc, msg, mesh) = await Task.Run(load.LoadStlMesh, token);
                    if (rc != 0 || mesh == null)
                        throw new InvalidDataException($"STL load failed rc={rc} msg={msg}");
                    _loadedPath = path;
                    LogAnalyzeMilestone("Load", sw);
                    await ApplyMeshPartsAndShowAsync(mesh, "StlMesh", token, true, BuildAnalyzeDoneStatus(mesh.PartCount, sw));
                }
                else
                {
                    // ---- shape: transfer cache, else the native load ----
                    load.transferCache = TransferShapeDiskCache.TryCreateDescriptor(path);
                    bool fromTransferCache = false;
                    // The descriptor can be null. A descriptor whose cache file is absent counts
                    // as a miss and goes straight to the native load.
                    if (load.transferCache != null && File.Exists(load.transferCache.CacheFilePath))
                    {
                        var cached = await Task.Run(load.LoadTransferCache, token);
                        // _shape is assigned before the token check so that a cancel arriving here
                        // still leaves the shape where SafeReleaseShape in the catch releases it.
                        _shape = cached.shape;
                        token.ThrowIfCancellationRequested();
                        // A cache file that fails to load is not fatal; fromTransferCache stays
                        // false and the native load runs.
                        fromTransferCache = cached.rc == 0 && cached.shape != null;
                        if (fromTransferCache)
                        {
                            Log($"[TransferCache] hit key={ShortCacheKey(load.transferCache)}");
                            LogOperationTimings("TransferCache", cached.timings);
                        }
                        else
                        {
                            Log($"[TransferCache] load failed key={ShortCacheKey(load.transferCache)} rc={cached.rc} reason={cached.msg}");
                        }
                    }
                    else if (load.transferCache != null)
                    {
                        Log($"[TransferCache] miss key={ShortCacheKey(load.transferCache)}");
                    }

                    if (!fromTransferCache)
                    {
                        var native = await load.LoadNativeAsync();
                        _shape = native.shape;
                        token.ThrowIfCancellationRequested();
                        LogOperationTimings("Load", native.timings);
                        if (native.rc != 0 || native.shape == null)
                            throw new InvalidDataException($"load failed rc={native.rc} msg={native.msg}");
                        // The cache is written only after a native load, never after a cache hit,
                        // and the save is queued rather than awaited.
                        if (load.transferCache != null)
                            QueueTransferShapeCacheSave(load.transferCache, _shape);
                    }
                    LogTimingTag("LoadSource", fromTransferCache ? "TransferCache" : "Native");
                    _loadedPath = path;
                    LogAnalyzeMilestone("Load", sw);
                    // This needs _loadedPath to be set first, because the session is looked up by
                    // the model's path.
                    EnsureMeasurementSessionForCurrentModel();

                    // ---- part mesh from the disk cache, else a fast first draw ----
                    load.meshCache = MeshPartsDiskCache.TryCreateDescriptor(path, load.deflection, NormalPartsAngleDeg);
                    // The key includes the deflection and NormalPartsAngleDeg, so changing the
                    // deflection box gives a miss and a fresh tessellation.
                    var meshCacheResult = await Task.Run(load.TryLoadMeshCache, token);
                    StepBridgeNative.MeshParts parts = null;
                    if (meshCacheResult.hit && meshCacheResult.mesh != null)
                    {
                        parts = meshCacheResult.mesh;
                        Log($"[MeshCache] hit key={ShortCacheKey(load.meshCache)}");
                        LogTimingSkipped("FastFirstDraw");
                    }
                    else
                    {
                        if (load.meshCache != null)
                            Log($"[MeshCache] miss key={ShortCacheKey(load.meshCache)} reason={meshCacheResult.msg}");
                        SetStage("Meshing (first draw) ...");
                        var fast = await Task.Run(() =>
                        {
                            lock (_nativeLock)
                            {
                                // _nativeLock keeps this coarse tessellation from running
                                // alongside other native calls on the same shape.
                                return StepBridgeNative.TessellateTimed(_shape, FastFirstDrawDeflection, FastFirstDrawAngleDeg);
                            }
                        }, token);
                        token.ThrowIfCancellationRequested();
                        LogOperationTimings("FastMesh", fast.timings);
                        // A failed fast mesh only skips the first draw. firstDrawShown stays
                        // false, so the window remains disabled until the part mesh is shown.
                        if (fast.rc == 0 && fast.mesh != null)
                        {
                            await ApplyFastMeshAndShowAsync(fast.mesh, "FastMesh", token, true);
                            firstDrawShown = true;
                            LogAnalyzeMilestone("FastFirstDraw", sw);
                        }
                        else
                        {
                            Log($"[FastMesh] skipped rc={fast.rc} msg={fast.msg}");
                        }
                    }

                    // ---- names and the name-only tree ----
                    var meshCtx = new LoadMeshContext { load = load, shapeForColors = _shape };
                    var namesCtx = new LoadNamesContext { mesh = meshCtx, shapeForNames = _shape };
                    meshCtx.knownPartNames = await Task.Run(namesCtx.ReadPartNames, token);
                    token.ThrowIfCancellationRequested();
                    Log("[Names] catalog=" + (meshCtx.knownPartNames == null ? "null" : meshCtx.knownPartNames.Length.ToString()));
                    SetPartsListCatalog(meshCtx.knownPartNames);
                    // The name-only tree is refreshed only when a mesh is already on screen.
                    if (firstDrawShown)
                        RefreshPartsTree();

                    Task<PartsTreePreMeshBuildResult>? treeTask = null;
                    if (meshCtx.knownPartNames != null)
                    {
                        var treeCtx = new TreeBuildContext
                        {
                            names = namesCtx,
                            treeNames = meshCtx.knownPartNames,
                            baseName = Path.GetFileNameWithoutExtension(path),
                        };
                        // The tree model is built without the token; its task is handed to
                        // ApplyMeshPartsAndShowAsync, which finishes the tree with the part mesh.
                        treeTask = Task.Run(treeCtx.BuildPreMeshModel);
                    }

                    // After the first draw the rest runs in the background: the window is usable
                    // and Cancel stays offered while the native side is busy.
                    if (firstDrawShown)
                    {
                        // _nativeBusy stays set while the window is enabled, so an export started
                        // now first asks to stop this background load.
                        DisableUi(false);
                        SetStage("Loading parts ...");
                    }

                    var colors = await Task.Run(meshCtx.ReadColors, token);
                    token.ThrowIfCancellationRequested();
                    // A colour read that fails gives null colours instead of an error, so the
                    // model simply shows without them.
                    _partColors = colors.parts.rc == 0 ? colors.parts.data : null;
                    _faceColors = colors.faces.rc == 0 ? colors.faces.data : null;
                    Log($"[StepColors] parts={_partColors?.Count(c => c.HasColor) ?? 0} faces={_faceColors?.Count(c => c.HasColor) ?? 0}");

                    // parts is still null only on a mesh cache miss; then the full tessellation
                    // runs with the deflection from the box.
                    if (parts == null)
                    {
                        SetStage("Meshing parts ...");
                        var tess = await Task.Run(meshCtx.Tessellate, token);
                        token.ThrowIfCancellationRequested();
                        LogOperationTimings("PartsMesh", tess.timings);
                        if (tess.rc != 0 || tess.mesh == null)
                            throw new InvalidDataException($"part meshing failed rc={tess.rc} msg={tess.msg}");
                        parts = tess.mesh;
                        if (load.meshCache != null)
                            QueueMeshPartsCacheSave(load.meshCache, parts);
                    }
                    LogTimingCount("PartCount", parts.PartCount);
                    LogAnalyzeMilestone("PartsMesh", sw);

                    // The show-first flag is true only when no fast draw appeared, matching the
                    // earlier calls that put the first mesh on screen.
                    await ApplyMeshPartsAndShowAsync(parts, "PartsMesh", token, !firstDrawShown, BuildAnalyzeDoneStatus(parts.PartCount, sw), treeTask);
                }
                LogAnalyzeMilestone("Analyze", sw);
                loaded = true;
            }
            catch (Exception ex) when (ex is OperationCanceledException || _cancelPending)
            {
                // The filter also treats any exception as a cancel while _cancelPending is set,
                // since a cancel on the native side may surface as a different exception.
                if (firstDrawShown && _shape != null)
                {
                    // The shape, the fast mesh and the name-only tree stay usable (e.g. for
                    // export); only the part mesh is missing.
                    Log("[Analyze] canceled: parts mesh not loaded");
                    EndOperation(UiText("キャンセルしました (部品メッシュ未読込)。", "Canceled (parts mesh not loaded)."));
                }
                else
                {
                    Log("[Analyze] canceled");
                    SafeReleaseShape();
                    ClearViewMesh();
                    EndOperation(UiText("キャンセルしました。", "Canceled."));
                }
            }
            catch (Exception ex)
            {
                // InvalidDataException carries the load's own rc text and is logged briefly; any
                // other exception is logged with its stack trace.
                Log(ex is InvalidDataException ? "[Analyze] " + ex.Message : "[ERROR] " + ex);
                // Unlike a cancel after the first draw, a failure always drops the shape and the
                // view mesh.
                SafeReleaseShape();
                ClearViewMesh();
                EndOperation(UiText("読み込みに失敗しました: ", "Load failed: ") + ex.Message);
            }
            finally
            {
                _nativeBusy = false;
                DisableUi(false);
                // This clears the token source for good, so a later Cancel has nothing left to act
                // on. A close requested during the load is carried out by TryCloseIfRequested.
                SafeCancel();
                _cancelPending = false;
                UpdateExplodeControlsEnabled();
                TryCloseIfRequested();
            }

            // Part volumes are refused while _nativeBusy is set, so the weight totals are worked
            // out again now that the load has finished.
            if (loaded)
                await RefreshPartWeightStatusSuffixAfterLoadAsync();

            // Empty arrays rather than null give the view a valid empty mesh. _viewMeshApplied and
            // SetHasMesh(false) mark that no model mesh is shown.
            void ClearViewMesh()
            {
                _sharedMesh = null;
                _meshView.SetMesh(Array.Empty<float>(), Array.Empty<int>());
                _meshView.InvalidateView();
                _viewMeshApplied = false;
                SetHasMesh(false);
            }
        }

        /// <summary>
        /// For example, 12 parts after 3.46 s reads "Loaded: 12 parts (3.5 s)" in English.
        /// </summary>
        private string BuildAnalyzeDoneStatus(int partCount, Stopwatch sw)
        {
            return UiText(
                $"読み込み完了: {partCount} 部品 ({sw.Elapsed.TotalSeconds:0.0} 秒)",
                $"Loaded: {partCount} parts ({sw.Elapsed.TotalSeconds:0.0} s)");
        }
    }
}
