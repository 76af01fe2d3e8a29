/*
 * Exports parts of the analyzed model to STEP, IGES, STL or CSV, and holds helpers that reset,
 * remember and persist measurement interaction state. ExportSelectedAsync checks the busy flags
 * and the tree selection, then sends a single id to ExportOnePartAsync and several ids to
 * ExportPartSelectionAsync. That method asks for mode, format, STEP schema and STL settings, then
 * hands off to the folder exporter (one file per part) or the one-file exporter. The exporters
 * share _exporting, _nativeBusy and the cancellation source registered through SetCts. They write
 * on Task.Run, hold _nativeLock around native calls, and clear the flags and re-enable the UI in
 * finally. The measurement helpers clear or store pending circle and edge candidates, and save or
 * delete a session snapshot keyed by a path, size and write-time identity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Exports one part to one file. It asks for the format, the STEP schema for STEP, and the
        /// STL settings only when the caller passed none, then picks a save path and writes on a
        /// worker thread. Cancelling any dialog returns before anything is written.
        /// </summary>
        private async Task ExportOnePartAsync(int partId, StlExportSettings? stlSettings = null)
        {
            if (GetKnownPartCount() <= 0)
            {
                MessageBox.Show(this, "No parts found. Run Analyze first.", "Export",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var fmt = AskExportPartsFormat(null);
            if (fmt == null) return;

            // Settings passed by the caller are used as given and skip the STL question. Otherwise
            // this default only matters if the format turns out to be STL and the user answers the
            // dialog.
            var resolvedStlSettings = stlSettings ?? new StlExportSettings(true, 0.0, 0.0, "current");
            if (fmt.Value == ExportPartsFormat.Stl && stlSettings == null)
            {
                var stlAsked = AskStlExportSettings(null);
                if (stlAsked == null) return;
                resolvedStlSettings = stlAsked.Value;
            }

            if (fmt is ExportPartsFormat.Step)
            {
                var schema = AskStepApSchema(null);
                if (schema == null) return;
                StepBridgeNative.PreferredStepApSchema = schema.Value;
            }

            if (fmt is ExportPartsFormat.Step or ExportPartsFormat.Iges)
            {
                // Only the native STEP/IGES writers need the loaded shape handle. STL uses
                // prepared mesh parts and CSV a parts list, so both pass without a shape.
                if (_shape == null || _shape.Handle == IntPtr.Zero)
                {
                    MessageBox.Show(this, "Shape is required for STEP/IGES export. Run Analyze first.",
                        "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // Any format that is not STEP, IGES or CSV falls through to ".stl". The filter below
            // is chosen the same way.
            var ext = fmt is ExportPartsFormat.Step ? ".step" :
                      fmt is ExportPartsFormat.Iges ? ".igs" :
                      fmt is ExportPartsFormat.Csv ? ".csv" : ".stl";

            var filter =
                fmt is ExportPartsFormat.Step ? "STEP (*.step;*.stp)|*.step;*.stp|All files (*.*)|*.*" :
                fmt is ExportPartsFormat.Iges ? "IGES (*.igs;*.iges)|*.igs;*.iges|All files (*.*)|*.*" :
                fmt is ExportPartsFormat.Csv ? "CSV (*.csv)|*.csv|All files (*.*)|*.*" :
                "STL (*.stl)|*.stl|All files (*.*)|*.*";

            var leafName = GetExportDisplayLeafName(partId);
            // D4 pads the id to at least four digits. For example, leaf "Bracket" with id 7 gives
            // "Bracket_0007", while id 12345 stays "Bracket_12345".
            var baseName = $"{leafName}_{partId:D4}";

            using var sfd = new SaveFileDialog();
            sfd.Title = "Export part";
            sfd.Filter = filter;
            sfd.FileName = baseName + ext;
            sfd.AddExtension = true;
            sfd.DefaultExt = ext.TrimStart('.');

            // We do our own overwrite policy: auto-rename instead of prompting.
            sfd.OverwritePrompt = false;

            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            var outPath = sfd.FileName;

            // Auto-rename to avoid overwriting existing files.
            try
            {
                // GetDirectoryName returns null for a root path, so the current directory is the
                // fallback. If the user typed no extension, the one for the chosen format is used.
                var dir = Path.GetDirectoryName(outPath) ?? Environment.CurrentDirectory;
                var outExt = Path.GetExtension(outPath);
                if (string.IsNullOrWhiteSpace(outExt)) outExt = ext;
                var name = Path.GetFileNameWithoutExtension(outPath);

                // The set is new for this single path, so it carries no names from any other
                // export. If anything in this block throws, outPath stays exactly as the dialog
                // returned it.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                outPath = EnsureUniquePath(dir, name, outExt, used);
            }
            catch { }


            // CSV is written by ExportPartsListCsvAsync and returns before the busy flags are set
            // or the UI is disabled.
            if (fmt == ExportPartsFormat.Csv)
            {
                await ExportPartsListCsvAsync(new[] { partId }, outPath, leafName, GetSelectedNodeSegmentsForExport(),
                    $"Part {partId:D4}");
                return;
            }

            // These flags are set before the worker starts so that ExportSelectedAsync, which
            // checks both, ignores or defers a second export while this one writes.
            _exporting = true;
            _nativeBusy = true;
            DisableUi(true);

            try
            {
                // The lambda fills this through an out argument, and it is read only after the
                // await. Logging therefore happens back on the UI thread.
                string stlPrepSummary = "";
                await Task.Run(() =>
                {
                    if (fmt == ExportPartsFormat.Stl)
                    {
                        // CancellationToken.None makes the single-part export uncancellable,
                        // unlike the multi-part exporters, which pass their own token.
                        var stlMesh = PrepareStlMeshPartsForExport(resolvedStlSettings, CancellationToken.None, out stlPrepSummary);
                        WriteBinaryStlFromMeshParts(outPath, stlMesh, partId, CancellationToken.None, null);
                    }
                    else
                    {
                        // The lock keeps this native save from running at the same time as other
                        // native work on _shape that takes _nativeLock.
                        lock (_nativeLock)
                        {
                            var (rc, msg) = StepBridgeNative.SavePart(_shape!, partId, outPath);
                            // A nonzero return code becomes an exception. The catch below shows it
                            // in full, including rc and the native message.
                            if (rc != 0) throw new Exception($"SavePart failed rc={rc} msg={msg}");
                        }
                    }
                });
                if (!string.IsNullOrWhiteSpace(stlPrepSummary)) Log(stlPrepSummary);
                MessageBox.Show(this, UiText("出力が完了しました。", "Export completed.") + "\n" + outPath, UiText("出力", "Export"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString(), "Export error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success and on error alike, so the flags never stay set and the UI is
                // re-enabled either way.
                _nativeBusy = false;
                _exporting = false;
                DisableUi(false);
                UpdateExplodeControlsEnabled();
            }
        }

        /// <summary>
        /// Entry point for exporting the tree's current selection. A busy UI or view is ignored
        /// with a log line, and a running export is ignored silently. When native work is busy, the
        /// method first tries to stop background part loading and gives up if that fails.
        /// </summary>
        private async Task ExportSelectedAsync()
        {
            if (_uiBusy || _viewBusyNative || _viewBusyLocal)
            {
                Log("[Export] ignored (busy)");
                return;
            }
            if (_exporting) return;
            if (_nativeBusy)
            {
                if (!await EnsureBackgroundPartsLoadStoppedAsync("export"))
                {
                    Log("[Export] ignored (native busy)");
                    return;
                }
            }
            if (GetKnownPartCount() <= 0)
            {
                MessageBox.Show(this, "No parts found. Run Analyze first.", "Export Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var ids = GetSelectedPartIdsFromTree();
            if (ids.Length == 0)
            {
                MessageBox.Show(this, "No target parts selected in tree.", "Export Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // When the parts root node itself is selected, the ids read from the tree are replaced
            // by BuildRootSelectionPartIds. allSelected is then passed on so the mode question
            // knows the whole model was chosen.
            bool allSelected = ReferenceEquals(_treeParts?.SelectedNode, _partsRootNode);
            if (allSelected)
            {
                ids = BuildRootSelectionPartIds();
                if (ids.Length == 0)
                {
                    MessageBox.Show(this, "No export targets found.", "Export Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // One id goes through the single-part path, so no export-mode question is asked.
            if (ids.Length == 1)
            {
                await ExportOnePartAsync(ids[0]);
                return;
            }

            // The node's text labels the selection in the dialogs and the CSV. "Selection" is used
            // when no node is selected.
            string selectionLabel = _treeParts?.SelectedNode?.Text ?? "Selection";
            await ExportPartSelectionAsync(ids, selectionLabel, allSelected, GetSelectedNodeSegmentsForExport(), null);
        }

        /// <summary>
        /// The questions and the export of a selection of several parts: from the 3D Export button
        /// for the tree's selection, and from a sub-assembly's detail window (owner) for its parts.
        /// </summary>
        private async Task ExportPartSelectionAsync(int[] ids, string selectionLabel, bool allSelected, string[] selectedNodeSegs, IWin32Window? owner)
        {
            // The caller's array is sorted in place. For example, {12, 3, 7} becomes {3, 7, 12},
            // which is the order used for per-part files and the order passed to the native
            // exporter.
            Array.Sort(ids);
            // Each question returns null on cancel, and the method then stops with nothing
            // written.
            var mode = AskExportSelectedMode(selectionLabel, ids.Length, allSelected, owner);
            if (mode == null) return;

            var fmt = AskExportPartsFormat(owner);
            if (fmt == null) return;

            if (fmt is ExportPartsFormat.Step)
            {
                var schema = AskStepApSchema(owner);
                if (schema == null) return;
                StepBridgeNative.PreferredStepApSchema = schema.Value;
            }

            if (fmt is ExportPartsFormat.Step or ExportPartsFormat.Iges)
            {
                if (_shape == null || _shape.Handle == IntPtr.Zero)
                {
                    MessageBox.Show(owner ?? this, "Shape is required for STEP/IGES export. Run Analyze first.",
                        "Export Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            // This default is handed to the exporters for every format, but they only read it when
            // exporting STL.
            var stlSettings = new StlExportSettings(true, 0.0, 0.0, "current");
            if (fmt is ExportPartsFormat.Stl)
            {
                var asked = AskStlExportSettings(owner);
                if (asked == null) return;
                stlSettings = asked.Value;
            }

            var ext = fmt is ExportPartsFormat.Step ? ".step" :
                      fmt is ExportPartsFormat.Iges ? ".igs" :
                      fmt is ExportPartsFormat.Csv ? ".csv" : ".stl";

            // Names the export after the loaded model file. It falls back to "assembly" when no
            // file is loaded or when Path throws.
            string rootName = "assembly";
            try { if (!string.IsNullOrWhiteSpace(_loadedPath)) rootName = Path.GetFileNameWithoutExtension(_loadedPath); }
            catch { }

            string exportRootName = MakeExportRootFolderName(rootName, selectedNodeSegs);

            // CSV ignores the chosen mode and writes a single parts list. Its file name defaults
            // to the sanitized export root name plus "_parts.csv".
            if (fmt is ExportPartsFormat.Csv)
            {
                using var sfdCsv = new SaveFileDialog();
                sfdCsv.Title = "Export parts list (CSV)";
                sfdCsv.Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*";
                sfdCsv.FileName = SanitizeFileName(exportRootName) + "_parts.csv";
                sfdCsv.AddExtension = true;
                sfdCsv.DefaultExt = "csv";
                sfdCsv.OverwritePrompt = false;
                if (sfdCsv.ShowDialog(owner ?? this) != DialogResult.OK) return;
                await ExportPartsListCsvAsync(ids, sfdCsv.FileName, rootName, selectedNodeSegs, selectionLabel);
                return;
            }

            // PerPart asks for a folder; a subfolder named exportRootName is created inside it.
            // The other mode asks for one output file that holds every selected part.
            if (mode == ExportSelectedMode.PerPart)
            {
                using var fbd = new FolderBrowserDialog();
                fbd.Description = "Choose output folder. Selected parts are exported with tree hierarchy.";
                fbd.UseDescriptionForTitle = true;
                if (fbd.ShowDialog(owner ?? this) != DialogResult.OK) return;

                await ExportSelectedPartsToFolderAsync(ids, fmt.Value, ext, fbd.SelectedPath, rootName, selectedNodeSegs, exportRootName, stlSettings);
            }
            else
            {
                var filter =
                    fmt is ExportPartsFormat.Step ? "STEP (*.step;*.stp)|*.step;*.stp|All files (*.*)|*.*" :
                    fmt is ExportPartsFormat.Iges ? "IGES (*.igs;*.iges)|*.igs;*.iges|All files (*.*)|*.*" :
                    fmt is ExportPartsFormat.Csv ? "CSV (*.csv)|*.csv|All files (*.*)|*.*" :
                    "STL (*.stl)|*.stl|All files (*.*)|*.*";

                using var sfd = new SaveFileDialog();
                sfd.Title = "Export assembly (selected)";
                sfd.Filter = filter;
                sfd.FileName = SanitizeFileName(exportRootName) + ext;
                sfd.AddExtension = true;
                sfd.DefaultExt = ext.TrimStart('.');
                sfd.OverwritePrompt = false;

                if (sfd.ShowDialog(owner ?? this) != DialogResult.OK) return;

                await ExportSelectedAsAssemblyOneFileAsync(ids, fmt.Value, ext, sfd.FileName, exportRootName, selectionLabel, stlSettings);
            }
        }

        /// <summary>
        /// Writes each part to its own file inside dir/exportRootName, in subfolders that mirror
        /// the part's tree path below the selected node. A failure on one part is counted in ng and
        /// logged without stopping the rest. Cancellation or any other exception ends the whole
        /// run.
        /// </summary>
        private async Task ExportSelectedPartsToFolderAsync(
            int[] partIds,
            ExportPartsFormat fmt,
            string ext,
            string dir,
            string baseName,
            string[] selectedNodeSegs,
            string exportRootName,
            StlExportSettings stlSettings)
        {
            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // already exists.
            Directory.CreateDirectory(dir);

            var exportRoot = Path.Combine(dir, exportRootName);
            Directory.CreateDirectory(exportRoot);

            if (fmt == ExportPartsFormat.Csv)
            {
                var csvPath = Path.Combine(exportRoot, SanitizeFileName(exportRootName) + "_parts.csv");
                await ExportPartsListCsvAsync(partIds, csvPath, baseName, selectedNodeSegs, "Selected Parts");
                return;
            }

            // Any earlier operation is cancelled before this run's source is registered. If
            // _cancelPending is set, the new token starts out cancelled, so the worker throws at
            // its first check and the cancelled branch runs.
            SafeCancel();
            var cts = new CancellationTokenSource();
            SetCts(cts);
            var token = cts.Token;
            if (_cancelPending) { try { cts.Cancel(); } catch { } }

            _exporting = true;
            _nativeBusy = true;
            DisableUi(true);
            BeginOperation($"Exporting selected parts (tree folders) ({partIds.Length} parts)");
            // Yielding lets the message loop process the disabled UI and the operation status
            // before the worker is queued.
            await Task.Yield();
            Log($"[ExportSelectedParts] root={exportRoot} fmt={ext} parts={partIds.Length}");

            int ok = 0, ng = 0;
            // The capacity is clamped between 16 and 200. For example, 5 parts reserve 16 slots
            // and 1000 parts reserve 200. It is only a hint, and the list grows past it.
            var logs = new List<string>(Math.Min(200, Math.Max(16, partIds.Length)));

            try
            {
                await Task.Run(() =>
                {
                    // logs is written only by this worker and read after the await, so the two
                    // never touch it at the same time.
                    token.ThrowIfCancellationRequested();

                    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    int total = partIds.Length;
                    // Non-STL formats never read workingParts. For STL it is replaced by the
                    // prepared mesh, and the preparation summary becomes the first log entry.
                    var workingParts = _meshParts;

                    if (fmt == ExportPartsFormat.Stl)
                    {
                        PostUi(() => SetStatus("Preparing STL mesh..."));
                        workingParts = PrepareStlMeshPartsForExport(stlSettings, token, out var prepLog);
                        logs.Add(prepLog);
                    }

                    for (int i = 0; i < total; i++)
                    {
                        token.ThrowIfCancellationRequested();

                        int pid = partIds[i];
                        // An empty relative directory puts the file directly in the export root.
                        var relDir = GetRelativeDirUnderSelectedNode(pid, baseName, selectedNodeSegs);
                        var outDir = string.IsNullOrWhiteSpace(relDir) ? exportRoot : Path.Combine(exportRoot, relDir);
                        Directory.CreateDirectory(outDir);

                        var leaf = GetLeafNameForExport(pid, baseName, selectedNodeSegs);
                        leaf = SanitizeFileName(leaf);
                        // Used when sanitizing leaves no usable name. For example, pid 42 gives
                        // "part_0042".
                        if (string.IsNullOrWhiteSpace(leaf)) leaf = $"part_{pid:D4}";

                        // Avoid long paths.
                        if (leaf.Length > 80) leaf = leaf.Substring(0, 80);
                        // The id comes first, so files sort by part id within a folder. For
                        // example, pid 42 with leaf "Bolt" gives "0042_Bolt".
                        string fileBase = $"{pid:D4}_{leaf}";
                        if (fileBase.Length > 120) fileBase = fileBase.Substring(0, 120);

                        // One case-insensitive set is shared by the whole loop. Two parts whose
                        // names resolve to the same path in this run therefore get distinct names.
                        string outPath = EnsureUniquePath(outDir, fileBase, ext, used);

                        if (fmt == ExportPartsFormat.Stl)
                        {
                            try
                            {
                                WriteBinaryStlFromMeshParts(outPath, workingParts, pid, token, null);
                                ok++;
                            }
                            catch (Exception ex)
                            {
                                ng++;
                                logs.Add($"[STL] pid={pid} err={ex.Message} path={outPath}");
                            }
                        }
                        else
                        {
                            // The lock is taken once per part, so other native work can slip in
                            // between parts. SavePart failures are reported through rc rather than
                            // thrown.
                            lock (_nativeLock)
                            {
                                var (rc, msg) = StepBridgeNative.SavePart(_shape!, pid, outPath);
                                if (rc == 0) ok++;
                                else
                                {
                                    ng++;
                                    logs.Add($"[SavePart] pid={pid} rc={rc} msg={msg} path={outPath}");
                                }
                            }
                        }

                        // Status is posted at i = 0, 5, 10 and so on, and at the last part. done
                        // is copied per iteration so that each posted message shows its own count.
                        if (i % 5 == 0 || i == total - 1)
                        {
                            int done = i + 1;
                            PostUi(() => SetStatus($"Exporting parts... {done}/{total}  OK={ok}  NG={ng}"));
                        }
                    }
                }, token);

                // Collected messages are flushed on the UI thread only on this success path. The
                // cancel and error branches do not write them.
                foreach (var s in logs) Log(s);
                Log($"[ExportSelectedParts] done: ok={ok} ng={ng}");
                EndOperation($"Export done: ok={ok} ng={ng}");

                // Any failed part switches the message to a warning with both counts and a pointer
                // to the log.
                MessageBox.Show(this,
                    (ng > 0
                        ? $"{UiText("出力は完了しましたがエラーがあります。", "Export completed with errors.")}\nOK={ok} / NG={ng}\n{UiText("ログを確認してください。", "Please check logs.")}\n\n{exportRoot}"
                        : $"{UiText("出力が完了しました。", "Export completed.")}\nOK={ok}\n\n{exportRoot}"),
                    UiText("選択出力", "Export Selected"),
                    MessageBoxButtons.OK,
                    ng > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                // The end status shows how many parts were written or failed before cancellation
                // stopped the loop.
                Log("[ExportSelectedParts] canceled");
                EndOperation($"Export canceled: OK={ok} NG={ng}");
            }
            catch (Exception ex)
            {
                Log("[ERROR] " + ex);
                EndOperation("Export error");
                MessageBox.Show(this, ex.ToString(), "Export Selected error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _nativeBusy = false;
                _exporting = false;
                DisableUi(false);
                SafeCancel();
                _cancelPending = false;
                UpdateExplodeControlsEnabled();
                TryCloseIfRequested();
            }
        }

        /// <summary>
        /// Writes all selected parts into one file. STL merges their triangles from the prepared
        /// mesh, while STEP/IGES pass the whole id array to a single native export call.
        /// </summary>
        private async Task ExportSelectedAsAssemblyOneFileAsync(
            int[] partIds,
            ExportPartsFormat fmt,
            string ext,
            string outPath,
            string exportRootName,
            string selectionLabel,
            StlExportSettings stlSettings)
        {
            if (fmt == ExportPartsFormat.Csv)
            {
                string rootName = "assembly";
                try { if (!string.IsNullOrWhiteSpace(_loadedPath)) rootName = Path.GetFileNameWithoutExtension(_loadedPath); }
                catch { }
                await ExportPartsListCsvAsync(partIds, outPath, rootName, GetSelectedNodeSegmentsForExport(), selectionLabel);
                return;
            }

            // As in the folder exporter, a pending cancel request makes this token start out
            // cancelled.
            SafeCancel();
            var cts = new CancellationTokenSource();
            SetCts(cts);
            var token = cts.Token;
            if (_cancelPending) { try { cts.Cancel(); } catch { } }

            try
            {
                string dir = Path.GetDirectoryName(outPath) ?? Environment.CurrentDirectory;
                string outExt = Path.GetExtension(outPath);
                if (string.IsNullOrWhiteSpace(outExt)) outExt = ext;
                string name = Path.GetFileNameWithoutExtension(outPath);
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Same auto-rename as the single-part path. An exception keeps the path exactly as
                // chosen.
                outPath = EnsureUniquePath(dir, name, outExt, used);
            }
            catch { }

            _exporting = true;
            _nativeBusy = true;
            DisableUi(true);
            BeginOperation($"Exporting assembly (1 file) ({partIds.Length} parts)");
            await Task.Yield();
            Log($"[ExportAssembly] out={outPath} fmt={Path.GetExtension(outPath)} parts={partIds.Length} selection='{selectionLabel}'");

            try
            {
                string stlPrepSummary = "";
                await Task.Run(() =>
                {
                    if (fmt == ExportPartsFormat.Stl)
                    {
                        var sw = Stopwatch.StartNew();
                        // Passing the token makes STL preparation cancellable. The summary is
                        // logged after the await.
                        var stlMesh = PrepareStlMeshPartsForExport(stlSettings, token, out stlPrepSummary);
                        Log($"[STL] merged multi-part select: {partIds.Length} ids -> 1 file ({sw.Elapsed.TotalSeconds:F2}s): {outPath}");
                        // The selected parts' triangles go into one STL file.
                        WriteBinaryStlFromMeshPartsMulti(outPath, stlMesh, partIds, token, null);
                        // This return leaves only the lambda, skipping the native export below.
                        return;
                    }

                    lock (_nativeLock)
                    {
                        // The native call receives the raw shape handle and all ids at once. A
                        // nonzero rc becomes an exception that carries the format, the part count
                        // and the output path.
                        int rc = StepBridgeNative.ExportPartsRcDirect(_shape!.Handle, partIds, outPath);
                        if (rc != 0)
                            throw new Exception($"ExportPartsRc failed rc={rc} fmt={Path.GetExtension(outPath)} parts={partIds.Length} out={outPath}");
                    }
                }, token);

                if (!string.IsNullOrWhiteSpace(stlPrepSummary)) Log(stlPrepSummary);
                EndOperation("Export done.");
                MessageBox.Show(this, UiText("出力が完了しました。", "Export completed.") + "\n" + outPath, UiText("選択出力", "Export Selected"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                Log("[ExportAssembly] canceled");
                EndOperation("Export canceled.");
            }
            catch (Exception ex)
            {
                Log("[ERROR] " + ex);
                EndOperation("Export error");
                MessageBox.Show(this, ex.ToString(), "Export Selected error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _nativeBusy = false;
                _exporting = false;
                DisableUi(false);
                SafeCancel();
                _cancelPending = false;
                UpdateExplodeControlsEnabled();
                TryCloseIfRequested();
            }
        }

        /// <summary>
        /// True while either measurement mode is on. AppendMeasurementCancelHint uses it to decide
        /// whether to add the cancel hint.
        /// </summary>
        private bool IsMeasurementInteractionModeActive()
        {
            return _measureMode || _loopMeasureMode;
        }

        private void ResetLoopMeasureInteractionState()
        {
            // long.MinValue is stored as the marker for no recorded null pick.
            _loopMeasureLastNullPickMs = long.MinValue;
        }

        /// <summary>
        /// Drops the current session and its identity, and with clearCachedSessions also empties
        /// the per-identity cache. It then clears both pending candidates and the overlay and
        /// refreshes the results form. It does not save anything, so unsaved records are lost
        /// unless persisted first.
        /// </summary>
        private void ResetMeasurementSession(bool clearCachedSessions = false)
        {
            _measurementSession = null;
            _measurementSessionModelIdentity = "";
            if (clearCachedSessions)
                _measurementSessionsByIdentity.Clear();
            ClearPendingCircularMeasurementCandidate();
            ClearPendingEdgeMeasurementCandidate();
            ResetLoopMeasureInteractionState();
            ClearMeasurementOverlay();
            SyncMeasurementResultsForm();
        }

        /// <summary>
        /// The cleared state uses -1 for no face and empty arrays. The axis direction resets to
        /// UnitZ rather than a zero vector.
        /// </summary>
        private void ClearPendingCircularMeasurementCandidate()
        {
            _measureHasPendingCircle = false;
            _measurePendingCircleSeedFaceId = -1;
            _measurePendingCircleFaceIds = Array.Empty<int>();
            _measurePendingCircleAxisPoint = Vector3.Zero;
            _measurePendingCircleAxisDir = Vector3.UnitZ;
            _measurePendingCirclePickPoint = Vector3.Zero;
        }

        private void RememberPendingCircularMeasurementCandidate(int seedFaceId, int[] faceIds, Vector3 axisPoint, Vector3 axisDir, Vector3 pickPoint)
        {
            _measureHasPendingCircle = true;
            _measurePendingCircleSeedFaceId = seedFaceId;
            // A null or empty face list is replaced by a one-element array holding the seed face,
            // so a stored candidate has at least one face.
            _measurePendingCircleFaceIds = (faceIds == null || faceIds.Length == 0) ? new[] { seedFaceId } : faceIds;
            _measurePendingCircleAxisPoint = axisPoint;
            _measurePendingCircleAxisDir = axisDir;
            _measurePendingCirclePickPoint = pickPoint;
        }

        private void ClearPendingEdgeMeasurementCandidate()
        {
            _measureHasPendingEdge = false;
            _measurePendingEdgeFaceId = -1;
            _measurePendingEdgeFaceIds = Array.Empty<int>();
            _measurePendingEdgePolyline = Array.Empty<Vector3>();
            _measurePendingEdgeStart = Vector3.Zero;
            _measurePendingEdgeEnd = Vector3.Zero;
        }

        private void RememberPendingEdgeMeasurementCandidate(int faceId, int[] faceIds, Vector3[] edgePolyline)
        {
            _measureHasPendingEdge = true;
            _measurePendingEdgeFaceId = faceId;
            _measurePendingEdgeFaceIds = (faceIds == null || faceIds.Length == 0) ? new[] { faceId } : faceIds;
            // A polyline with fewer than two points is stored as empty, and the start and end
            // points then become Vector3.Zero. For example, points p0, p1, p2 give start p0 and
            // end p2. _measureHasPendingEdge is set to true even when the polyline is empty.
            _measurePendingEdgePolyline = edgePolyline == null || edgePolyline.Length < 2 ? Array.Empty<Vector3>() : edgePolyline;
            _measurePendingEdgeStart = _measurePendingEdgePolyline.Length >= 2 ? _measurePendingEdgePolyline[0] : Vector3.Zero;
            _measurePendingEdgeEnd = _measurePendingEdgePolyline.Length >= 2 ? _measurePendingEdgePolyline[_measurePendingEdgePolyline.Length - 1] : Vector3.Zero;
        }

        private bool HasPendingMeasurementCandidate()
        {
            return _measureHasPendingCircle || _measureHasPendingEdge;
        }

        private void ResetCurrentMeasurementInteraction(string statusText, bool logReset)
        {
            // This is evaluated before anything is cleared, so the reset line is logged only when
            // a selection, a candidate or an overlay actually existed.
            bool hadState = HasMeasureSelection() || HasPendingMeasurementCandidate() || _activeMeasurementOverlay != null;
            ResetMeasureSelectionState();
            ClearPendingCircularMeasurementCandidate();
            ClearPendingEdgeMeasurementCandidate();
            ClearMeasurementOverlay();
            ApplyMeasureSelectionVisual(false);
            if (logReset && hadState)
                Log("[Measure] selection reset");
            SetStatus(statusText);
        }

        private string BuildMeasurementCancelHintText()
        {
            return UiText("ESC / モデル外ダブルクリックでキャンセル", "ESC / double-click outside model to cancel");
        }

        /// <summary>
        /// Outside measurement modes the text comes back unchanged. Otherwise an empty text becomes
        /// the hint alone, and "Pick a face" becomes "Pick a face  [hint]".
        /// </summary>
        private string AppendMeasurementCancelHint(string statusText)
        {
            if (!IsMeasurementInteractionModeActive())
                return statusText;

            string hint = BuildMeasurementCancelHintText();
            if (string.IsNullOrWhiteSpace(statusText))
                return hint;

            return statusText + "  [" + hint + "]";
        }

        private bool HasUnsavedMeasurementSession()
        {
            // A session counts as unsaved only if it has at least one record and its unsaved flag
            // is set.
            return _measurementSession != null && _measurementSession.Records.Count > 0 && _measurementSession.HasUnsavedChanges;
        }

        /// <summary>
        /// Defaults to the current session and does nothing when the session has no model identity.
        /// A session with zero records deletes its stored JSON instead of saving an empty file.
        /// Failures are only logged, never thrown.
        /// </summary>
        private void PersistMeasurementSessionSnapshot(MeasurementSession session = null)
        {
            if (session == null)
                session = _measurementSession;

            if (session == null || string.IsNullOrWhiteSpace(session.ModelIdentity))
                return;

            if (session.Records.Count <= 0)
            {
                if (!MeasurementSessionJsonStore.TryDelete(session.ModelIdentity, out string deleteDetail))
                {
                    Log("[MeasureSessionStore] delete failed model='" + session.ModelName + "' detail=" + deleteDetail);
                }
                return;
            }

            if (!MeasurementSessionJsonStore.TrySave(session, out string path, out string detail))
            {
                Log("[MeasureSessionStore] save failed model='" + session.ModelName + "' detail=" + detail);
            }
            else
            {
                Log("[MeasureSessionStore] saved json='" + path + "' detail=" + detail);
            }
        }

        /// <summary>
        /// For an existing file the identity is "fullpath|length|LastWriteTimeUtc ticks", so any
        /// resize or rewrite of the model yields a new identity that no earlier session matches. A
        /// missing file yields the full path alone, and if GetFullPath throws, the trimmed input is
        /// used.
        /// </summary>
        private string GetMeasurementModelIdentity(string modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath))
                return "";

            string full;
            try { full = Path.GetFullPath(modelPath.Trim()); }
            catch { full = modelPath.Trim(); }

            try
            {
                var fi = new FileInfo(full);
                if (fi.Exists)
                    return full + "|" + fi.Length.ToString() + "|" + fi.LastWriteTimeUtc.Ticks.ToString();
            }
            catch { }

            return full;
        }
    }
}
