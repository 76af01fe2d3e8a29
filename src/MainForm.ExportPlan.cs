/*
 * Builds and runs the part-export plan behind the 3D export button, shows a small About dialog,
 * and wires the main form's control events. BuildExportPlan turns the current tree selection into
 * a list of jobs, each holding a target path, a name, a compound flag and a sorted list of part
 * ids. RunExportPlanAsync then writes those jobs on a worker thread. STL jobs are written from
 * _meshParts, and STEP and IGES jobs go through the native shape under _nativeLock. Progress goes
 * back to the UI through PostUi. WireEvents subscribes handlers with +=, so it must run only once
 * per form, or every handler would fire twice.
 */
using System;
using System.IO; // Path, Directory
using System.Diagnostics; // Process
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        private void ShowAboutDialog()
        {
            string product = Application.ProductName;
            // Fallback version text, used when ProductVersion is blank or reading it throws.
            string? ver = "2.00";
    
            try
            {
                // Prefer ProductVersion; it often contains the full version string.
                string pv = Application.ProductVersion; // e.g. "2.0.0.0"
                if (Version.TryParse(pv, out var v))
                {
                    // Major.Minor with two-digit minor
                    ver = $"{v.Major}.{v.Minor:00}";
                }
                else if (!string.IsNullOrWhiteSpace(pv))
                {
                    ver = pv;
                }
            }
            catch { }
    
            // Fixed display texts for the dialog; the last one doubles as the target of the link
            // label below.
            string company = "LWJ株式会社";
            string copyright = "Copyright (c) TELBELIO Co., Ltd.";
            string website = "http://www.telbelio.example/";
    
            using Form dlg = new Form()
            {
                Text = "About",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(380, 190)
            };
    
            // Root layout
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(12),
                Margin = new Padding(0),
            };
            // The body row takes all spare height, and the button row only as much as the button
            // needs.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    
            // Body
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Margin = new Padding(0),
            };
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    
            var lblProduct = new Label
            {
                AutoSize = true,
                Text = product,
                Margin = new Padding(0, 0, 0, 4)
            };
    
            var lblVersion = new Label
            {
                AutoSize = true,
                Text = "Version " + ver,
                Margin = new Padding(0, 0, 0, 4)
            };
    
            var lblCompany = new Label
            {
                AutoSize = true,
                Text = company,
                Margin = new Padding(0, 0, 0, 4)
            };
    
            var lblCopyright = new Label
            {
                AutoSize = true,
                Text = copyright,
                Margin = new Padding(0, 0, 0, 6)
            };
    
            var lnkWeb = new LinkLabel
            {
                AutoSize = true,
                Text = website,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(0)
            };
            // UseShellExecute lets the OS open the address with its default handler; a failure
            // shows a warning owned by the main form and does not close the dialog.
            lnkWeb.LinkClicked += (_, __) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = website,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "URLを開けませんでした。\n" + ex.Message, "About",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
    
            body.Controls.Add(lblProduct, 0, 0);
            body.Controls.Add(lblVersion, 0, 1);
            body.Controls.Add(lblCompany, 0, 2);
            body.Controls.Add(lblCopyright, 0, 3);
            body.Controls.Add(lnkWeb, 0, 4);
    
            // Buttons
            var btnPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0),
            };
    
            // DialogResult.OK on the button closes the modal dialog with no click handler.
            var btnOk = new Button
            {
                Text = "OK",
                AutoSize = true,
                DialogResult = DialogResult.OK,
                Padding = new Padding(12, 4, 12, 4),
                Margin = new Padding(0),
            };
    
            btnPanel.Controls.Add(btnOk);
    
            root.Controls.Add(body, 0, 0);
            root.Controls.Add(btnPanel, 0, 1);
    
            dlg.Controls.Add(root);
            dlg.AcceptButton = btnOk;
            // The same button serves as cancel, so Esc closes the dialog the same way Enter does.
            dlg.CancelButton = btnOk;
    
            // Runs modally over the main form; the using declaration disposes the dialog and its
            // child controls when the method returns.
            dlg.ShowDialog(this);
        }

        // ------------------------------------------------------------
        // Part info helpers (Face->Part map / Part->FaceIds)
        // ------------------------------------------------------------
        private static Dictionary<int, int>? BuildFaceToPartMap(StepBridgeNative.MeshParts mp)
        {
            // Build map: faceId -> partId using triFaceIds/triPartIds (None face(-1) is excluded).
            try
            {
                // Indices holds three vertex indices per triangle, so fewer than three means there
                // is not one whole triangle to map.
                int[]? indices = mp.Indices;
                if (indices is null || indices.Length < 3) return null;

                // Integer division drops any trailing partial triangle; for example, 10 indices
                // give 3 triangles.
                int triCount = indices.Length / 3;
                int[]? tf = mp.TriFaceIds;
                int[]? tp = mp.TriPartIds;

                if (tf is null || tp is null) return null;
                // Both per-triangle arrays must line up with the triangle count exactly, or the
                // pairing by index i would be meaningless, so any mismatch returns null.
                if (tf.Length != triCount) return null;
                if (tp.Length != triCount) return null;

                // Estimate capacity: triCount may be large; but unique faces are typically fewer.
                Dictionary<int, int> map = new Dictionary<int, int>(Math.Min(triCount, 4096));

                // Example: tf {5,5,-1} and tp {2,3,1} give {5:2}. The second triangle of face 5 is
                // ignored because the face is already mapped, and the third triangle has no face.
                for (int i = 0; i < triCount; i++)
                {
                    int fi = tf[i];
                    int pi = tp[i];
                    if (fi < 0 || pi < 0) continue;

                    // If a faceId already exists with a different partId, ignore (first one wins).
                    if (!map.ContainsKey(fi))
                        map.Add(fi, pi);
                }

                // Callers get null rather than an empty map both on bad input and when every
                // triangle lacked a face or part.
                return map.Count > 0 ? map : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Inverts a face-to-part map; for example, {5:2, 7:2, 6:1} becomes {2:[5,7], 1:[6]}. Since
        /// the input keys are unique, each face id appears under exactly one part.
        /// </summary>
        private static Dictionary<int, int[]>? BuildPartToFaceIdsMap(Dictionary<int, int> faceToPart)
        {
            // Build map: partId -> faceIds (sorted).
            try
            {
                if (faceToPart is null || faceToPart.Count == 0) return null;

                var faceIdListsByPart = new Dictionary<int, List<int>>();
                foreach (var kv in faceToPart)
                {
                    int fi = kv.Key;
                    int pi = kv.Value;
                    if (fi < 0 || pi < 0) continue;

                    if (!faceIdListsByPart.TryGetValue(pi, out var lst))
                    {
                        lst = new List<int>();
                        faceIdListsByPart[pi] = lst;
                    }
                    lst.Add(fi);
                }

                // Null is returned when every entry had a negative id, which matches
                // BuildFaceToPartMap's null-for-empty convention.
                if (faceIdListsByPart.Count <= 0) return null;

                Dictionary<int, int[]> outMap = new Dictionary<int, int[]>(faceIdListsByPart.Count);
                foreach (var kv in faceIdListsByPart)
                {
                    var lst = kv.Value;
                    // Sorting before copying to an array gives each part its face ids in ascending
                    // order, whatever the dictionary's enumeration order was.
                    lst.Sort();
                    outMap[kv.Key] = lst.ToArray();
                }
                return outMap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the mesh bounds along the axis chosen in the clip combo box. X and Y map to
        /// their own bounds, and any other value, including the default used when nothing usable is
        /// selected, falls through to Z.
        /// </summary>
        private (float min, float max) GetAxisMinMax()
        {
            var axis = (_cmbClipAxis.SelectedItem is MeshViewDirectX.ClipAxis v) ? v : default(MeshViewDirectX.ClipAxis);
            return axis switch
            {
                MeshViewDirectX.ClipAxis.X => (_meshMin.X, _meshMax.X),
                MeshViewDirectX.ClipAxis.Y => (_meshMin.Y, _meshMax.Y),
                _ => (_meshMin.Z, _meshMax.Z),
            };
        }

        /// <summary>
        /// Every job carries exportRootDir as its outputPath; the per-job file name is carried
        /// separately in label. RunExportPlanAsync takes tuples without a label, so the caller has
        /// to reshape this list before running it.
        /// </summary>
        private List<(string outputPath, string label, bool useASM, int[] ids, string planLine)> BuildExportPlan(
    TreeNode? selectedNode,
    bool isRootSelection,
    ExportSelectedMode mode,
    ExportPartsFormat fmt,
    int[] selectedPartIds,
    string exportRootDir,
    string exportRootName,
    string baseName,
    string[] selectedNodeSegs)
        {
            // Build a per-job export plan. Each job can output either:
            //  - a single STL file, or
            //  - a compound/assembly STEP file (with native part-id separation)
            // Output file naming is normalized with SanitizeFileName()
            var jobs = new List<(string outputPath, string label, bool useASM, int[] ids, string planLine)>(256);

            // Null arrays are turned into empty ones, so the loops and Length checks below never
            // need a null test.
            selectedPartIds ??= Array.Empty<int>();
            selectedNodeSegs ??= Array.Empty<string>();

            // A blank root directory falls back to the process's current directory, and a blank
            // root name falls back to "export".
            exportRootDir = string.IsNullOrWhiteSpace(exportRootDir) ? Environment.CurrentDirectory : exportRootDir;
            exportRootName = string.IsNullOrWhiteSpace(exportRootName) ? "export" : exportRootName;

            // NOTE:
            // Always normalize the output base name and keep it under the selected directory.
            //
            // If the user accidentally selects an existing *file* (e.g. STEP/STL) in the Save dialog,
            // the root path may point to that file; GetDirectoryName() would return its folder.
            // We defensively normalize that case back to a directory.
            try
            {
                // Example: "C:\out\model.step" becomes "C:\out", while "C:\out\parts" stays as its
                // full path. If GetFullPath throws, the catch keeps the value as it was passed in.
                string full = Path.GetFullPath(exportRootDir);
                string ext = Path.GetExtension(full).ToLowerInvariant();
                if (!string.IsNullOrEmpty(ext) &&
                    (ext == ".step" || ext == ".stp" || ext == ".igs" || ext == ".iges" || ext == ".stl"))
                {
                    string? dir = Path.GetDirectoryName(full);
                    exportRootDir = string.IsNullOrWhiteSpace(dir) ? full : dir;
                }
                else
                {
                    exportRootDir = full;
                }
            }
            catch { }

            // Mode: Whole assembly as single file
            // In Assembly Mode, always export ONLY the selected items.
            // - If the ROOT is selected (or nothing explicit was selected), export the whole assembly.
            // - Otherwise export ONLY the selected part IDs.
            if (mode == ExportSelectedMode.Assembly)
            {
                // Assembly mode produces exactly one job, named after the sanitized root name.
                // That name falls back to "assembly" when blank and is cut to 80 characters.
                string stem = SanitizeFileName(exportRootName);
                if (string.IsNullOrWhiteSpace(stem)) stem = "assembly";
                if (stem.Length > 80) stem = stem.Substring(0, 80);

                // Selecting the root, or having no part ids at all, exports everything.
                bool useAll = isRootSelection || selectedPartIds.Length == 0;
                if (useAll)
                {
                    // The "all" job uses the single id -1 with useASM false, so RunExportPlanAsync
                    // sends it down the single-part path with id -1.
                    jobs.Add((exportRootDir, stem, false, new[] { -1 }, "ASM(all)"));
                }
                else
                {
                    // The selection is cloned before sorting so the caller's array keeps its own
                    // order.
                    int[] idsArr = (int[])selectedPartIds.Clone();
                    Array.Sort(idsArr);
                    jobs.Add((exportRootDir, stem, true, idsArr, $"ASM({idsArr.Length})"));
                }

                return jobs;
            }

            // Mode: Each child part/subassembly as its own file
            // - When ROOT is selected: one job per top-level child of the parts root
            // - Otherwise: one job per selected part
            if (isRootSelection && _partsRootNode != null && _partsRootNode.Nodes.Count > 0)
            {
                // Case-insensitive set of names already used in this plan. A later child whose
                // name differs only by case, such as "BOLT" after "Bolt", is dropped, because both
                // would map to the same file on a case-insensitive file system.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (TreeNode child in _partsRootNode.Nodes)
                {
                    // Children tagged with a non-negative int are single parts. Anything else,
                    // including a negative int tag, is treated as a subassembly and expanded to
                    // the part ids beneath it.
                    if (child.Tag is int cpid && cpid >= 0)
                    {
                        string leaf = GetLeafNameForExport(cpid, baseName, Array.Empty<string>());
                        leaf = SanitizeFileName(leaf);
                        // Example of the fallback name: pid 7 gives "part_0007".
                        if (string.IsNullOrWhiteSpace(leaf)) leaf = $"part_{cpid:D4}";
                        if (leaf.Length > 80) leaf = leaf.Substring(0, 80);
                        if (!used.Add(leaf)) continue;

                        jobs.Add((exportRootDir, leaf, false, new[] { cpid },
                                  $"PART {leaf} (pid={cpid})"));
                    }
                    else
                    {
                        // A subassembly with no part ids beneath it produces no job.
                        int[]? cids = GetPartIdsUnderNode(child);
                        if (cids is null || cids.Length == 0) continue;
                        Array.Sort(cids);

                        string leaf = SanitizeFileName(child.Text);
                        // The fallback number is the count of jobs already planned, so it reflects
                        // this child's position among the exported jobs, not among the tree's
                        // children.
                        if (string.IsNullOrWhiteSpace(leaf)) leaf = $"subasm_{jobs.Count:D2}";
                        if (leaf.Length > 80) leaf = leaf.Substring(0, 80);
                        // The same rule as for parts, so no job overwrites another's file.
                        if (!used.Add(leaf)) continue;

                        jobs.Add((exportRootDir, leaf, true, cids,
                                  $"SUBASM {leaf} ({cids.Length})"));
                    }
                }

                return jobs;
            }

            // Otherwise: one job per selected part.
            {
                // Reached when the root is not selected, or when it is but the parts root is
                // missing or empty. In the second case, an empty selection yields an empty plan.
                var parts = new List<(int pid, string leaf)>(selectedPartIds.Length);
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < selectedPartIds.Length; i++)
                {
                    int pid = selectedPartIds[i];

                    // The selected node's path segments feed the leaf name here. The root-child
                    // loop above passes an empty array instead.
                    string leaf = GetLeafNameForExport(pid, baseName, selectedNodeSegs);
                    leaf = SanitizeFileName(leaf);
                    if (string.IsNullOrWhiteSpace(leaf)) leaf = $"part_{pid:D4}";
                    if (leaf.Length > 80) leaf = leaf.Substring(0, 80);

                    // A repeated pid, or two pids that resolve to the same name, keeps only the
                    // first; the later one is silently left out of the plan.
                    if (!used.Add(leaf)) continue;
                    parts.Add((pid, leaf));
                }

                for (int i = 0; i < parts.Count; i++)
                {
                    jobs.Add((exportRootDir, parts[i].leaf, false, new[] { parts[i].pid },
                              $"PART {parts[i].leaf} (pid={parts[i].pid})"));
                }

                return jobs;
            }
        }

        /// <summary>
        /// Returns counts of succeeded and failed jobs plus one log line per failed or skipped job.
        /// Cancellation is not counted. The token check between jobs, or Task.Run seeing an already
        /// cancelled token, makes the awaited call throw instead of returning.
        /// </summary>
        private async Task<(int ok, int ng, List<string> logs)> RunExportPlanAsync(
            IReadOnlyList<(string outputPath, bool useASM, int[] ids, string planLine)> jobs,
            ExportPartsFormat fmt,
            CancellationToken token,
            string statusPrefix)
        {
            // NOTE:
            // 多段色分け読込(ハイブリッド)やアセンブリ分解状態では、ネイティブ Shape が part-id を直接持たない場合があります。
            // その場合でも BRep+Tri の MeshParts(part-id) が存在すれば、部品単位の STL を「ライブ表示と同じ分解」相当で出力できます。
            // よって STL は MeshParts 優先、STEP/IGES は Shape が必要です。
            if (jobs == null || jobs.Count == 0) return (0, 0, new List<string>());

            // Preconditions are checked on the calling thread before any work starts, so a missing
            // analysis result throws straight to the caller without writing any file.
            if (fmt == ExportPartsFormat.Stl)
            {
                if (_meshParts == null)
                    throw new InvalidOperationException("meshParts is null (Analyze required).");
            }
            else
            {
                if (_shape == null || _shape.Handle == IntPtr.Zero)
                    throw new InvalidOperationException("shape is null (Analyze required for STEP/IGES).");
            }

            // ok and ng are captured by the worker and by the status lambdas. Each PostUi callback
            // reads their values when it runs on the UI thread, not when it was posted.
            int ok = 0;
            int ng = 0;
            List<string> logs = new List<string>(Math.Max(32, jobs.Count));

            await Task.Run(() =>
            {
                // Jobs run one after another on a single pool thread. Each file is written
                // completely before the next job starts.
                int total = jobs.Count;
                for (int i = 0; i < total; i++)
                {
                    // Honor cancellation between jobs.
                    token.ThrowIfCancellationRequested();

                    // The cancellation check above sits outside the try block, so it ends the
                    // whole run. If a writer throws on cancellation inside the try, that exception
                    // is counted as NG, and the next loop pass then stops the run.
                    var (outputPath, useASM, ids, planLine) = jobs[i];
                    string label = string.IsNullOrWhiteSpace(planLine) ? $"job{i}" : planLine;

                    // Jobs with no ids or no path are counted as NG and logged as skipped, with no
                    // file touched.
                    if (ids == null || ids.Length == 0 || string.IsNullOrWhiteSpace(outputPath))
                    {
                        ng++;
                        logs.Add($"[SKIP] empty job label='{label}' out='{outputPath}'");
                        continue;
                    }

                    try
                    {
                        // Ensure directory
                        string? dir = Path.GetDirectoryName(outputPath);
                        // A relative path with no directory part gives an empty dir, so no
                        // directory is created and the write goes to the current directory.
                        if (!string.IsNullOrWhiteSpace(dir))
                            Directory.CreateDirectory(dir);

                        // Overwrite: delete existing file first
                        TryDeleteFile(outputPath);

                        // For STL, a single id without the compound flag writes one part. Every
                        // other case, including a compound job with one id, is merged into one STL
                        // file.
                        if (fmt == ExportPartsFormat.Stl)
                        {
                            // STL export from MeshParts.
                            // NOTE:
                            //  - Single part: one part id
                            //  - Multiple parts / subassembly: merged into one STL
                            if (!useASM && ids.Length == 1)
                                WriteBinaryStlFromMeshParts(outputPath, _meshParts!, ids[0], token);
                            else
                            {
                                // The job number is copied, as done is below, since the loop
                                // moves i on before the UI runs the callback.
                                int jobNo = i + 1;
                                // The progress callback may be called many times per job. Each
                                // call posts a separate status update showing triangles done out
                                // of the total for the current job.
                                WriteBinaryStlFromMeshPartsMulti(outputPath, _meshParts!, ids, token,
                                    (doneTri, totalTri) =>
                                    {
                                        PostUi(() => SetStatus($"{statusPrefix} '{label}' STL  {jobNo}/{total}  tri {doneTri}/{totalTri}  OK={ok}  NG={ng}"));
                                    });
                            }
                            // ok is counted only after the writer returns without throwing.
                            ok++;
                        }
                        else
                        {
                            // STEP / IGES export from loaded OCC shape
                            // NOTE: プレビュー表示側と IGES 出力フォールバック側の Shape を共有するため、export も lock で直列化する
                            lock (_nativeLock)
                            {
                                // The native calls report failure through a non-zero rc rather
                                // than by throwing. Turning that into an exception sends it to the
                                // shared catch, which counts it as NG and logs rc and msg.
                                if (!useASM && ids.Length == 1)
                                {
                                    var (rc, msg) = StepBridgeNative.SavePart(_shape!, ids[0], outputPath);
                                    if (rc != 0) throw new Exception($"SavePart failed rc={rc} msg={msg}");
                                }
                                else
                                {
                                    // IMPORTANT: use compound/assembly save so multiple parts keep native part-id separation (no fusion).
                                    var (rc, msg) = StepBridgeNative.SavePartsAsCompound(_shape!, ids, outputPath, asSTEP: (fmt == ExportPartsFormat.Step));
                                    if (rc != 0) throw new Exception($"SavePartsAsCompound failed rc={rc} msg={msg}");
                                }
                            }
                            ok++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure of one job is logged and counted, and the loop moves on to
                        // the next job.
                        ng++;
                        logs.Add($"[JOB] label='{label}' err={ex.Message} out='{outputPath}'");
                    }

                    // progress (use captured variables)
                    if (i % 3 == 0 || i == total - 1)
                    {
                        int done = i + 1;
                        PostUi(() => SetStatus($"{statusPrefix}  {done}/{total}  OK={ok}  NG={ng}"));
                    }
                }
            }, token);

            return (ok, ng, logs);
        }

        // ------------------ Events ------------------

        private static void StripSingleIntermediateRootNode(TreeNode? root)
        {
            // Reduce ROOT -> (single wrapper) -> children to ROOT -> children.
            //
            // This method is intentionally conservative:
            //  - Only triggers when root has exactly one child.
            //  - Only triggers when that child is not a part (Tag is not int) AND has children.
            //  - Leaf parts always have Tag=int and will not be collapsed.
            if (root == null) return;
            // Example: ROOT→Asm→{A,B} becomes ROOT→{A,B}. Only one wrapper level is removed per
            // call, so ROOT→W1→W2→{A} becomes ROOT→W2→{A}.
            if (root.Nodes.Count != 1) return;

            TreeNode child = root.Nodes[0];
            if (child == null) return;
            if (child.Nodes.Count == 0) return;

            // If the single child is a leaf part (Tag=int), do NOT collapse.
            if (child.Tag is int) return;

            // Collapse: move grandchildren directly under root.
            var moved = new List<TreeNode>(child.Nodes.Count);
            // Each grandchild is removed from the wrapper before it is added to root. A WinForms
            // TreeNode cannot sit in two node collections at once, and adding it while it is still
            // attached would throw.
            while (child.Nodes.Count > 0)
            {
                var gc = child.Nodes[0];
                child.Nodes.RemoveAt(0);
                moved.Add(gc);
            }

            // Replace root's only child with the moved list
            root.Nodes.Clear();
            foreach (var gc in moved)
                root.Nodes.Add(gc);
        }

        private void WireEvents()
        {
            _btnBrowse.Click += (_, __) => Browse();
            _btnAnalyze.Click += async (_, __) => await AnalyzeAsync();
            // Cancel raises a pending flag and also signals the current CancellationTokenSource,
            // if there is one. Exceptions from Cancel, such as those from an already disposed
            // source, are ignored.
            _btnCancel.Click += (_, __) =>
            {
                Log("[Cancel] requested");
                _cancelPending = true;
                SetStatus("Cancel requested.");
                var cts = GetCts();
                if (cts != null)
                {
                    try { cts.Cancel(); } catch { }
                }
            };
            // Each quick-view button updates both the camera and the stored preset, and then
            // refreshes the rail buttons so the highlighted button matches the view.
            _btnOrtho.Click += (_, __) => ViewAction(() => { _meshView.ToggleProjection(); UpdateOrthoButtonText(); });
            _btnFront.Click += (_, __) => ViewAction(() => { _meshView.ViewFront(); _activeQuickViewPreset = QuickViewPreset.Front; RefreshViewRailButtonStates(); });
            _btnRight.Click += (_, __) => ViewAction(() => { _meshView.ViewRight(); _activeQuickViewPreset = QuickViewPreset.Right; RefreshViewRailButtonStates(); });
            _btnTop.Click += (_, __) => ViewAction(() => { _meshView.ViewTop(); _activeQuickViewPreset = QuickViewPreset.Top; RefreshViewRailButtonStates(); });
            _btnIso.Click += (_, __) => ViewAction(() => { _meshView.ViewIsometric(); _activeQuickViewPreset = QuickViewPreset.Iso; RefreshViewRailButtonStates(); });

            _btnMode.Click += (_, __) =>
            {
                // Render mode can only be toggled once a mesh has been applied to the view; before
                // that, the click does nothing.
                if (!_viewMeshApplied) return;
                _meshView.ToggleRenderMode();
                UpdateModeButtonText();
                _meshView.FocusView();
            };

            if (_treeParts != null)
            {
                _treeParts.DrawNode += (_, e) => DrawPartsTreeNode(e);
                _treeParts.BeforeSelect += (_, e) => HandlePartsTreeBeforeSelect(e);
                // The finally block runs even on the early return taken while _syncPartsTree is
                // set, so programmatic selection changes still refresh the indicator, mass button
                // and color UI state.
                _treeParts.AfterSelect += (_, __) =>
                {
                    try
                    {
                        if (_syncPartsTree) return;
                        try { OnPartsTreeSelectionChanged(); } catch { }
                    }
                    finally
                    {
                        // live enable/disable + highlight regardless of highlight apply success
                        UpdateHideOthersIndicator();
                        UpdateMassButtonEnabled();
                        UpdateStepColorUiState();
                    }
                };
                _treeParts.NodeMouseClick += (_, e) => HandlePartsTreeNodeMouseClick(e);
                _treeParts.NodeMouseDoubleClick += (_, e) => HandlePartsTreeNodeMouseDoubleClick(e);
                _treeParts.MouseMove += (_, e) => HandlePartsTreeMouseMove(e);
                _treeParts.MouseLeave += (_, __) => HandlePartsTreeMouseLeave();
            }

            // Hide legacy "Parts STEP" button (functionality merged into Export Selected)
            if (_btnExportParts != null)
            {
                // The button is hidden and disabled rather than removed, so code that still
                // references it keeps working.
                _btnExportParts.Visible = false;
                _btnExportParts.Enabled = false;
            }
            if (_btnExportSelected != null)
            {
                _btnExportSelected.Text = UiText("3D出力", "3D Export");
                _btnExportSelected.Click += async (_, __) => await ExportSelectedAsync();
            }

            // --- Unified measurement buttons (point-line-face / ring) ---
            if (_btnMeasure != null) _btnMeasure.Click += (_, __) => ToggleMeasureMode();
            if (_btnLoop != null) _btnLoop.Click += (_, __) => ToggleLoopMeasureMode();
            if (_btnMeasureResults != null) _btnMeasureResults.Click += (_, __) => OpenMeasurementResultsForm();
            if (_btnMeasureHtmlExport != null) _btnMeasureHtmlExport.Click += (_, __) => ExportMeasurementHtmlFromUi();

            if (_btnMass != null) _btnMass.Click += (_, __) => MeasureMass();

            // _switchingRenderer suppresses this handler while the selection is being changed from
            // code. Only user changes switch the renderer and save the choice.
            _cmbRenderer.SelectedIndexChanged += (_, __) =>
            {
                if (_switchingRenderer) return;
                if (_cmbRenderer.SelectedItem is RendererKind want)
                    SwitchRenderer(want, save: true);
            };

            _chkTwoSided.CheckedChanged += (_, __) => ApplyTwoSidedToView();
            _chkEdges.CheckedChanged += (_, __) => ApplyViewVisualOptions();

            _trkOpacity.Scroll += (_, __) => ApplyOpacityFromTrack();
            _numOpacity.ValueChanged += (_, __) => ApplyOpacityFromNumeric();

            _trkAngle.Scroll += (_, __) => ApplyAngleFromTrack();
            _numAngle.ValueChanged += (_, __) => ApplyAngleFromNumeric();

            // On turning clipping on with a DirectX view that has bounds, the range is rebuilt and
            // the plane snapped before it is applied. In every other case, only the current
            // settings are applied and the controls are enabled or disabled to match.
            _chkClip.CheckedChanged += (_, __) =>
            {
                if (_chkClip.Checked && _viewMeshApplied && _hasBounds && _rendererKind == RendererKind.DirectX)
                {
                    UpdateClipRangeFromBounds();
                    SnapClipToShowAll(); // Clip にチェックを入れたら「全部表示」になる位置から開始
                }
                ApplyClipToView();
                UpdateClipControlsEnabled();
            };
            _chkClipKeepPos.CheckedChanged += (_, __) =>
            {
                // The clip range is rebuilt from the bounds first, because the snap and the apply
                // below both use the new range; the snap happens only while clipping is on and a
                // mesh is shown.
                UpdateClipRangeFromBounds();
                if (_chkClip.Checked && _viewMeshApplied) SnapClipToShowAll();
                ApplyClipToView();
            };
            _cmbClipAxis.SelectedIndexChanged += (_, __) =>
            {
                UpdateClipRangeFromBounds();
                if (_chkClip.Checked && _viewMeshApplied) SnapClipToShowAll();
                ApplyClipToView();
            };
            _trkClip.Scroll += (_, __) => ApplyClipFromTrack();
            _numClip.ValueChanged += (_, __) => ApplyClipFromNumeric();

            _chkExplode.CheckedChanged += (_, __) =>
            {
                ApplyExplodeToView();
                UpdateExplodeControlsEnabled();
            };
            _trkExplode.Scroll += (_, __) => ApplyExplodeFromTrack();
            _numExplode.ValueChanged += (_, __) => ApplyExplodeFromNumeric();

            // ---- About button (HELP) ----
            try
            {
                // The About button is looked up by these names through all nested controls, in
                // this order; the first Button found wins. If none matches, no handler is attached
                // and nothing fails.
                string[] aboutCand = new[] { "btnAbout", "_btnAbout", "btnHelpAbout", "_btnHelpAbout" };
                Button? aboutBtn = null;
                foreach (var nm in aboutCand)
                {
                    var found = this.Controls.Find(nm, true);
                    if (found != null && found.Length > 0 && found[0] is Button b) { aboutBtn = b; break; }
                }

                if (aboutBtn != null)
                    aboutBtn.Click += (_, __) => ShowAboutDialog();
            }
            catch { }

            WireBusyOverlayLayoutHooks();
        }

        private void WireBusyOverlayLayoutHooks()
        {
            // The flag makes the hooks attach once, however many times this is called.
            if (_busyOverlayHooksWired) return;
            _busyOverlayHooksWired = true;

            this.SizeChanged += (_, __) => RepositionBusyOverlay();
            this.Layout += (_, __) => RepositionBusyOverlay();
            try { WireSplittersForBusyOverlay(this, () => RepositionBusyOverlay()); } catch { }

            // SplitContainers added after construction are wired here, so the overlay also follows
            // their splitters and panel sizes.
            this.ControlAdded += (_, __) =>
            {
                // ControlAdded can bring new SplitContainers after construction.
                // Wire them so the overlay updates when splitters move.
                try { WireSplittersForBusyOverlay(this, () => RepositionBusyOverlay()); } catch { }
                RepositionBusyOverlay();
            };

            // Queues one repositioning after the current message has been handled. If the form's
            // handle does not exist yet, BeginInvoke throws, and the catch ignores it.
            try { this.BeginInvoke((Action)(() => RepositionBusyOverlay())); } catch { }
        }

        private static void WireSplittersForBusyOverlay(Control root, Action relayout)
        {
            if (root == null) return;

            // Recursion visits every descendant control, including the panels inside each
            // SplitContainer, so nested splitters are wired as well.
            foreach (Control c in root.Controls)
            {
                if (c is SplitContainer sc)
                {
                    sc.SplitterMoved += (_, __) => relayout();
                    sc.SizeChanged += (_, __) => relayout();
                    try
                    {
                        sc.Panel1.SizeChanged += (_, __) => relayout();
                        sc.Panel2.SizeChanged += (_, __) => relayout();
                    }
                    catch { }
                }

                WireSplittersForBusyOverlay(c, relayout);
            }
        }
    }
}
