/*
 * Holds the main form's export helpers: checks for whether an export may start now, stopping of
 * background part loading, and the dialogs that pick the STL quality, export mode, file format and
 * STEP schema. It also builds the mesh used for STL output, writes the CSV parts list, and turns
 * part names into file names and free output paths. Each dialog returns a nullable choice, where
 * null means the user cancelled or no valid option existed, so callers must stop on null. The CSV
 * export raises the form's `_exporting` and `_nativeBusy` flags, runs the file write on a worker
 * thread, and clears the flags in `finally` on both success and failure.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;



namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Searches the descendants of `root` depth-first and returns the first control named like
        /// one of four busy-overlay names or tagged "BusyOverlay" (case-insensitive). Each control
        /// is tested before its children, and `root` itself is never tested. It returns null,
        /// hidden behind `null!`, when `root` is null or nothing matches.
        /// </summary>
        private static Control FindBusyOverlayPanel(Control? root)
        {
            if (root == null) return null!;
            foreach (var c in root.Controls.Cast<Control>())
            {
                // An exception while reading `Name` or `Tag` only skips the test for this control;
                // its children are still searched.
                try
                {
                    var nm = c.Name ?? "";
                    if (string.Equals(nm, "busyOverlay", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(nm, "busyOverlayPanel", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(nm, "panelBusyOverlay", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(nm, "pnlBusyOverlay", StringComparison.OrdinalIgnoreCase)) return c;

                    if (c.Tag is string t && string.Equals(t, "BusyOverlay", StringComparison.OrdinalIgnoreCase)) return c;
                }
                catch { }

                var found = FindBusyOverlayPanel(c);
                if (found != null) return found;
            }
            return null!;
        }

        /// <summary>
        /// Prefers the loaded mesh's part count and falls back to the name catalog. For example, a
        /// mesh with 0 parts and a catalog of 12 names gives 12, and with neither present the
        /// result is 0.
        /// </summary>
        private int GetKnownPartCount()
        {
            if (_meshParts != null && _meshParts.PartCount > 0)
                return _meshParts.PartCount;

            return _partNamesCatalog?.Length ?? 0;
        }

        /// <summary>
        /// Unlike `GetKnownPartCount`, the name catalog does not count here, so this stays false
        /// while only part names are known.
        /// </summary>
        private bool HasCurrentAnalyzedPartMesh()
        {
            return _meshParts != null && _meshParts.PartCount > 0;
        }

        /// <summary>
        /// Picks a file-safe leaf name in three stages: the part's tree node text, then the loaded
        /// file's name for a single-part model, then the generated part label. The unsigned cast
        /// rejects negative and too-large ids in one comparison.
        /// </summary>
        private string GetExportDisplayLeafName(int partId)
        {
            try
            {
                if (_partNodesById != null && (uint)partId < (uint)_partNodesById.Length && _partNodesById[partId] != null)
                {
                    string raw = CleanForTree(_partNodesById[partId].Text ?? "");
                    // Strips a trailing index such as " [3]", so "Bracket [3]" becomes "Bracket".
                    raw = Regex.Replace(raw, "\\s*\\[\\d+\\]\\s*$", "");
                    raw = TrimCadExtensions(raw);
                    raw = StripTreeDisplaySuffix(raw);
                    // Placeholder names are blanked so they fall through to the next stage instead
                    // of naming the file.
                    if (IsPlaceholderPartNameForDisplay(raw)) raw = "";
                    raw = SanitizeFileName(raw);
                    if (!string.IsNullOrWhiteSpace(raw)) return raw;
                }
            }
            catch { }

            // Only a one-part model can take its name from the loaded file, because more than one
            // part would then share the same name.
            if (GetKnownPartCount() == 1)
            {
                try
                {
                    string fileBase = Path.GetFileNameWithoutExtension(_loadedPath ?? "");
                    fileBase = SanitizeFileName(StripTreeDisplaySuffix(TrimCadExtensions(CleanForTree(fileBase))));
                    if (!string.IsNullOrWhiteSpace(fileBase)) return fileBase;
                }
                catch { }
            }

            string fallback = SanitizeFileName(MakePartLabel(partId));
            if (!string.IsNullOrWhiteSpace(fallback)) return fallback;

            // Last resort when even the label sanitizes to empty: part 7 becomes "Part_0007".
            return $"Part_{partId:D4}";
        }

        private bool HasShapeHandle()
        {
            // An exception while reading the handle counts as no shape.
            try { return _shape != null && _shape.Handle != IntPtr.Zero; }
            catch { return false; }
        }
        /// <summary>
        /// Matches the state after a fast first draw: native work continues while the UI is free,
        /// the parts list and view mesh are in place, and the parts are not yet marked ready.
        /// </summary>
        private bool IsBackgroundPartsLoading()
        {
            return _nativeBusy && !_uiBusy && _isFastFirstDraw && _partsListReady && !_partsReady && _viewMeshApplied;
        }
        /// <summary>
        /// Refuses while an export, a UI or view operation is running, before the view mesh is
        /// applied, or when no parts are known.
        /// </summary>
        private bool CanStartExportNow()
        {
            if (_exporting) return false;
            if (_uiBusy || _viewBusyNative || _viewBusyLocal) return false;
            if (!_viewMeshApplied) return false;
            if (GetKnownPartCount() <= 0) return false;

            // Export should not wait for the whole part tree after draw.
            // Background hierarchy/mesh finalization can continue while export uses the current shape/result.
            return !_nativeBusy || IsBackgroundPartsLoading();
        }

        /// <summary>
        /// Returns true when native work is idle or background loading stopped within 15 seconds.
        /// It returns false when some other native job is busy or the stop timed out, and after a
        /// timeout the cancel request stays pending.
        /// </summary>
        private async Task<bool> EnsureBackgroundPartsLoadStoppedAsync(string actionLabel)
        {
            if (!IsBackgroundPartsLoading()) return !_nativeBusy;

            Log("[Analyze] cancel background parts loading for " + actionLabel);
            SetStatus("Stopping background parts load for " + actionLabel + " ...");
            _cancelPending = true;
            SafeCancel();

            var sw = Stopwatch.StartNew();
            // Polls every 50 ms and awaits between checks so the UI thread keeps running while
            // `_nativeBusy` is cleared elsewhere.
            while (_nativeBusy)
            {
                await Task.Delay(50);
                if (sw.ElapsedMilliseconds >= 15000)
                {
                    Log("[Analyze] timeout while stopping background parts loading for " + actionLabel);
                    SetStatus("Background parts load is still stopping ...");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shows a modal STL quality dialog. Retessellation needs a CAD shape handle; "current"
        /// needs the per-part analyzed mesh. It returns null on cancel, and also when OK is pressed
        /// but neither source is usable.
        /// </summary>
        private StlExportSettings? AskStlExportSettings(IWin32Window? owner = null)
        {
            bool canRetessellate = HasShapeHandle();
            bool canExportCurrent = HasCurrentAnalyzedPartMesh();
            using var dlg = new Form
            {
                Text = "STL品質 / STL quality",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(640, 360)
            };

            // Starts checked only when a current mesh exists; otherwise the cases below choose the
            // preselection.
            var rbCurrent = new RadioButton
            {
                AutoSize = true,
                Text = "解析済みメッシュを使用 / Use analyzed mesh (fast / current result)",
                Location = new Point(16, 16),
                Checked = canExportCurrent
            };
            var rbDraft = new RadioButton
            {
                AutoSize = true,
                Text = $"粗め / Draft (偏差 deviation {StlDraftDeflectionMm:0.###} mm, 角度 angle {StlDraftAngleDeg:0.#} deg)",
                Location = new Point(16, 48)
            };
            var rbStd = new RadioButton
            {
                AutoSize = true,
                Text = $"標準 / Standard (偏差 deviation {StlStandardDeflectionMm:0.###} mm, 角度 angle {StlStandardAngleDeg:0.#} deg)",
                Location = new Point(16, 78)
            };
            var rbFine = new RadioButton
            {
                AutoSize = true,
                Text = $"高精細 / Fine (偏差 deviation {StlFineDeflectionMm:0.###} mm, 角度 angle {StlFineAngleDeg:0.#} deg)",
                Location = new Point(16, 108)
            };

            var rbCustom = new RadioButton
            {
                AutoSize = true,
                Text = "カスタム偏差 / Custom deviation (mm):",
                Location = new Point(16, 138)
            };
            // Custom deviation is limited to 0.001–5 mm in 0.001 steps and stays disabled until
            // Custom is selected.
            var numCustom = new NumericUpDown
            {
                DecimalPlaces = 3,
                Increment = 0.001m,
                Minimum = 0.001m,
                Maximum = 5.000m,
                Value = 0.030m,
                Width = 100,
                Location = new Point(310, 136),
                Enabled = false
            };

            var lbAngle = new Label
            {
                AutoSize = true,
                Text = "角度公差 / Angle tolerance (deg):",
                Location = new Point(16, 168)
            };
            var numAngle = new NumericUpDown
            {
                DecimalPlaces = 1,
                Increment = 0.5m,
                Minimum = 1.0m,
                Maximum = 60.0m,
                Value = 10.0m,
                Width = 100,
                Location = new Point(310, 166),
                Enabled = false
            };

            // Prefill custom values sensibly.
            try
            {
                // `NumericUpDown.Value` throws when set outside Minimum–Maximum, so the main
                // deflection is clamped first. For example, 8.0 becomes 5.000 and 0.0 becomes
                // 0.001.
                decimal v = _numDeflection.Value;
                if (v < numCustom.Minimum) v = numCustom.Minimum;
                if (v > numCustom.Maximum) v = numCustom.Maximum;
                numCustom.Value = v;
            }
            catch { }

            // The custom inputs are enabled only when retessellation is possible and Custom is the
            // checked radio.
            void UpdateCustomControls()
            {
                bool enabled = canRetessellate && rbCustom.Checked;
                numCustom.Enabled = enabled;
                numAngle.Enabled = enabled;
            }

            // The refresh runs on any selection change, so moving off Custom disables the numeric
            // inputs again.
            rbCurrent.CheckedChanged += (_, __) => UpdateCustomControls();
            rbDraft.CheckedChanged += (_, __) => UpdateCustomControls();
            rbStd.CheckedChanged += (_, __) => UpdateCustomControls();
            rbFine.CheckedChanged += (_, __) => UpdateCustomControls();
            rbCustom.CheckedChanged += (_, __) => UpdateCustomControls();

            var lbHint = new Label
            {
                AutoSize = false,
                Width = 606,
                Height = 80,
                Location = new Point(16, 198),
                Text = "偏差と角度公差を小さくすると曲面は滑らかになりますが、ファイルサイズと出力時間は増えます。\r\nSmaller deviation and angle tolerance give smoother curves but larger files and longer export time."
            };

            // The shape exists but the per-part mesh does not, so Current is disabled and Draft is
            // preselected so that some option is checked.
            if (!canExportCurrent && canRetessellate)
            {
                rbCurrent.Enabled = false;
                rbDraft.Checked = true;
                lbHint.Text = "部品メッシュはまだバックグラウンドで読み込み中です。現在結果は使えないため、再テセレーションで出力します。\r\nPer-part mesh is still loading in the background, so current-result STL is unavailable. Export will retessellate from the CAD shape.";
            }
            // Without a shape only Current can remain. If the current mesh is also missing, every
            // option is disabled and none is checked, and OK then yields null below.
            if (!canRetessellate)
            {
                rbDraft.Enabled = false;
                rbStd.Enabled = false;
                rbFine.Enabled = false;
                rbCustom.Enabled = false;
                numCustom.Enabled = false;
                numAngle.Enabled = false;
                rbCurrent.Enabled = canExportCurrent;
                rbCurrent.Checked = canExportCurrent;
                lbHint.Text = "元モデルに CAD Shape がないため（例: STL入力）、再テセレーションはできません。\r\nSource model has no CAD shape handle, so only current mesh is available.";
            }

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 88, Location = new Point(432, 322) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 96, Location = new Point(528, 322) };

            dlg.Controls.Add(rbCurrent);
            dlg.Controls.Add(rbDraft);
            dlg.Controls.Add(rbStd);
            dlg.Controls.Add(rbFine);
            dlg.Controls.Add(rbCustom);
            dlg.Controls.Add(numCustom);
            dlg.Controls.Add(lbAngle);
            dlg.Controls.Add(numAngle);
            dlg.Controls.Add(lbHint);
            dlg.Controls.Add(ok);
            dlg.Controls.Add(cancel);
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;

            // Syncs the numeric inputs with the initial radio state before the dialog is shown.
            UpdateCustomControls();

            if (dlg.ShowDialog(owner ?? this) != DialogResult.OK) return null;

            // The zero tolerances are placeholders; `PrepareStlMeshPartsForExport` returns the
            // current mesh without reading them.
            if (rbCurrent.Checked && canExportCurrent)
                return new StlExportSettings(true, 0.0, 0.0, "current");

            // Reached after OK only when Current was not usable and no shape exists.
            if (!canRetessellate)
                return null;

            if (rbDraft.Checked)
                return new StlExportSettings(false, StlDraftDeflectionMm, StlDraftAngleDeg, "draft");
            if (rbStd.Checked)
                return new StlExportSettings(false, StlStandardDeflectionMm, StlStandardAngleDeg, "standard");
            if (rbFine.Checked)
                return new StlExportSettings(false, StlFineDeflectionMm, StlFineAngleDeg, "fine");

            // Reached only with Custom checked, because the fallbacks above always leave one
            // usable radio selected. The label then reads, for example, "custom(0.03mm,10deg)".
            decimal d = numCustom.Value;
            if (d < numCustom.Minimum) d = numCustom.Minimum;
            if (d > numCustom.Maximum) d = numCustom.Maximum;

            decimal ang = numAngle.Value;
            if (ang < numAngle.Minimum) ang = numAngle.Minimum;
            if (ang > numAngle.Maximum) ang = numAngle.Maximum;

            return new StlExportSettings(false, (double)d, (double)ang, $"custom({d:0.###}mm,{ang:0.#}deg)");
        }

        /// <summary>
        /// `summary` starts as "source=current" and is replaced only after a successful
        /// retessellation. Current mode returns the live `_meshParts` object itself. With no shape
        /// handle, an existing current mesh is returned instead, and the summary still says
        /// current.
        /// </summary>
        private StepBridgeNative.MeshParts PrepareStlMeshPartsForExport(StlExportSettings opt, CancellationToken token, out string summary)
        {
            var src = _meshParts;
            summary = "[STL Mesh] source=current";

            if (opt.UseCurrentMesh)
            {
                if (src == null) throw new InvalidOperationException("Current analyzed part mesh is not ready yet.");
                return src;
            }

            if (_shape == null || _shape.Handle == IntPtr.Zero)
            {
                if (src != null) return src;
                throw new InvalidOperationException("CAD shape handle is required for STL retessellation.");
            }

            // Cancellation is checked once before the native call; the tessellation itself
            // receives no token.
            token.ThrowIfCancellationRequested();
            StepBridgeNative.MeshParts rebuilt = null;
            int rc;
            string msg;
            // Holding `_nativeLock` serializes this tessellation with other native calls that take
            // the same lock.
            lock (_nativeLock)
            {
                (rc, msg, rebuilt) = StepBridgeNative.TessellateParts(_shape, opt.DeflectionMm, opt.AngleDeg);
            }

            // A non-zero return code or a null mesh becomes an exception that carries the native
            // code and message.
            if (rc != 0 || rebuilt == null)
                throw new InvalidOperationException($"STL retessellate failed rc={rc} msg={msg}");
            // A rebuilt mesh whose part count differs from the current mesh is rejected; when no
            // current mesh exists, any count is accepted.
            if (src != null && rebuilt.PartCount != src.PartCount)
                throw new InvalidOperationException($"STL retessellate part mismatch current={src.PartCount} rebuilt={rebuilt.PartCount}.");

            // The triangle count is the index count divided by 3, so 36 indices give 12 triangles.
            summary = $"[STL Mesh] source={opt.Label} defl={opt.DeflectionMm:0.###}mm ang={opt.AngleDeg:0.#}deg " +
                       $"parts={rebuilt.PartCount} tri={(rebuilt.Indices?.Length ?? 0) / 3}";
            return rebuilt;
        }

        /// <summary>
        /// Offers Assembly (one file) or Per Part (many files), with Per Part as the default. The
        /// wording changes for a root selection, and the result is null on cancel.
        /// </summary>
        private ExportSelectedMode? AskExportSelectedMode(string selectionLabel, int partCount, bool isRootSelection = false, IWin32Window? owner = null)
        {
            string assemblyDetail = isRootSelection
                ? UiText("ルート選択を1ファイルで出力します。", "Export root selection as one file.")
                : UiText("選択サブツリーを1ファイルで出力します。", "Export selected subtree as one file.");
            string perPartDetail = isRootSelection
                ? UiText("ルート配下のツリー階層を維持して複数ファイルで出力します。", "Keep tree folder hierarchy under root and export many files.")
                : UiText("選択ノード配下のツリー階層を維持して複数ファイルで出力します。", "Keep tree folder hierarchy under selected node and export many files.");
            var page = new TaskDialogPage
            {
                Caption = UiText("エクスポート", "Export"),
                Heading = UiText("出力モードを選択してください。", "Choose export mode."),
                Text = $"{selectionLabel}\n{UiText("部品数", "parts")}={partCount}\n\n" +
                       $"[Assembly]  {assemblyDetail}\n" +
                       $"[Per Part]  {perPartDetail}",
                AllowCancel = true,
                Icon = TaskDialogIcon.Information
            };

            var btnAssembly = new TaskDialogButton(UiText("アセンブリ (1ファイル)", "Assembly (1 file)"), true, true)
            {
                Tag = ExportSelectedMode.Assembly
            };
            var btnPerPart = new TaskDialogButton(UiText("部品分割 (複数ファイル)", "Per Part (many files)"), true, true)
            {
                Tag = ExportSelectedMode.PerPart
            };
            var btnCancel = new TaskDialogButton(UiText("キャンセル", "Cancel"), true, true);

            page.Buttons.Add(btnAssembly);
            page.Buttons.Add(btnPerPart);
            page.Buttons.Add(btnCancel);
            page.DefaultButton = btnPerPart;

            var res = TaskDialog.ShowDialog(owner ?? this, page, TaskDialogStartupLocation.CenterOwner);
            // The Cancel button, and closing the dialog, return a button with no `Tag`, so the
            // pattern match fails and null is returned.
            if (res?.Tag is ExportSelectedMode mode)
                return mode;
            return null;
        }

        /// <summary>
        /// Offers STEP, IGES, STL or CSV, with STEP as the default; returns null on cancel.
        /// </summary>
        private ExportPartsFormat? AskExportPartsFormat(IWin32Window? owner = null)
        {
            var page = new TaskDialogPage
            {
                Caption = UiText("エクスポート", "Export"),
                Heading = UiText("出力形式を選択してください。", "Choose export format."),
                AllowCancel = true,
                Icon = TaskDialogIcon.Information
            };

            var btnStep = new TaskDialogButton("STEP", true, true) { Tag = ExportPartsFormat.Step };
            var btnIges = new TaskDialogButton("IGES", true, true) { Tag = ExportPartsFormat.Iges };
            var btnStl = new TaskDialogButton("STL", true, true) { Tag = ExportPartsFormat.Stl };
            var btnCsv = new TaskDialogButton(UiText("CSV (部品表)", "CSV (Parts List)"), true, true) { Tag = ExportPartsFormat.Csv };
            var btnCancel = new TaskDialogButton(UiText("キャンセル", "Cancel"), true, true);

            page.Buttons.Add(btnStep);
            page.Buttons.Add(btnIges);
            page.Buttons.Add(btnStl);
            page.Buttons.Add(btnCsv);
            page.Buttons.Add(btnCancel);
            page.DefaultButton = btnStep;

            var res = TaskDialog.ShowDialog(owner ?? this, page, TaskDialogStartupLocation.CenterOwner);
            if (res?.Tag is ExportPartsFormat fmt)
                return fmt;
            return null;
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, a double quote, CR or LF, and doubles
        /// inner quotes. For example, a"b,c becomes "a""b,c". Null becomes an empty field.
        /// </summary>
        private static string CsvEscape(string s)
        {
            if (s == null) s = "";
            bool need = s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\r') >= 0 || s.IndexOf('\n') >= 0;
            if (!need) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Collects every row first so that the deepest tree path is known before the header's
        /// Level columns are written. Ids outside 0..partCount-1 are skipped silently, so the file
        /// can have fewer rows than `partIds`; duplicate ids produce duplicate rows.
        /// </summary>
        private void WritePartsListCsv(string outPath, int[] partIds, string baseName, string[] selectedNodeSegs)
        {
            int partCount = GetKnownPartCount();
            if (partCount <= 0) throw new InvalidOperationException("parts are not available.");
            if (partIds == null || partIds.Length == 0) throw new InvalidOperationException("partIds is empty.");

            var rows = new List<(int PartId, string RawName, string TreePath, string LeafName, string[] TreeSegsForCsv)>(partIds.Length);
            int maxDepth = 0;

            for (int i = 0; i < partIds.Length; i++)
            {
                int partId = partIds[i];
                if (partId < 0 || partId >= partCount) continue;

                string rawName = MakePartLabelFull(partId);
                // The raw-name fallback uses a space ("Part 0005"), while the leaf fallback below
                // uses an underscore.
                if (string.IsNullOrWhiteSpace(rawName)) rawName = $"Part {partId:D4}";

                string[] segs = GetPartSegmentsForTree(partId, baseName);
                // With no selected node, a first segment equal to `baseName` (trimmed,
                // case-insensitive) is dropped. With a selected node, its segments are dropped
                // only when the part's path starts with them. For example, ["Asm","Sub","Bolt"]
                // under ["Asm","Sub"] keeps ["Bolt"].
                int removePrefixCount = 0;
                if (selectedNodeSegs == null || selectedNodeSegs.Length == 0)
                {
                    if (segs.Length > 0)
                    {
                        string first = segs[0] ?? "";
                        if (!string.IsNullOrWhiteSpace(first) &&
                            string.Equals(first.Trim(), baseName?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            removePrefixCount = 1;
                        }
                    }
                }
                else if (StartsWithSegments(segs, selectedNodeSegs))
                {
                    removePrefixCount = selectedNodeSegs.Length;
                }

                var csvSegs = new List<string>(Math.Max(1, segs.Length - removePrefixCount));
                for (int k = removePrefixCount; k < segs.Length; k++)
                {
                    // Segments are cleaned, and any that end up blank are left out of both the
                    // path and the Level columns.
                    string seg = CleanForTree(segs[k] ?? "");
                    if (!string.IsNullOrWhiteSpace(seg)) csvSegs.Add(seg);
                }

                // When every segment was removed, the row still gets one segment, the part's
                // export leaf name.
                if (csvSegs.Count == 0)
                {
                    string leafOnly = GetLeafNameForExport(partId, baseName, selectedNodeSegs);
                    if (string.IsNullOrWhiteSpace(leafOnly)) leafOnly = $"Part_{partId:D4}";
                    csvSegs.Add(leafOnly);
                }

                string leaf = csvSegs[^1];
                string treePath = string.Join("/", csvSegs);
                string[] segOut = csvSegs.ToArray();
                if (segOut.Length > maxDepth) maxDepth = segOut.Length;

                rows.Add((partId, rawName, treePath, leaf, segOut));
            }

            string outDir = Path.GetDirectoryName(outPath);
            // The target folder is created first so that the writer below does not fail on a
            // missing directory.
            if (!string.IsNullOrWhiteSpace(outDir)) Directory.CreateDirectory(outDir);

            // Overwrites any existing file and writes UTF-8 with a byte-order mark.
            using var writer = new StreamWriter(outPath, false, new UTF8Encoding(true));

            writer.Write("PartId,TreePath,LeafName,RawName");
            // A maximum depth of 3 adds the headers Level1, Level2 and Level3.
            for (int i = 1; i <= maxDepth; i++)
            {
                writer.Write($",Level{i}");
            }
            writer.WriteLine();

            foreach (var r in rows)
            {
                writer.Write(r.PartId.ToString());
                writer.Write(",");
                writer.Write(CsvEscape(r.TreePath ?? ""));
                writer.Write(",");
                writer.Write(CsvEscape(r.LeafName ?? ""));
                writer.Write(",");
                writer.Write(CsvEscape(r.RawName ?? ""));

                // Shorter paths are padded with empty cells so that every row has the same number
                // of columns as the header.
                for (int i = 0; i < maxDepth; i++)
                {
                    string v = (i < r.TreeSegsForCsv.Length) ? (r.TreeSegsForCsv[i] ?? "") : "";
                    writer.Write(",");
                    writer.Write(CsvEscape(v));
                }
                writer.WriteLine();
            }
        }

        /// <summary>
        /// Both guards show a message and return without touching any busy flag. When they pass,
        /// the output path is made unique, the form is marked busy, and the CSV is written on a
        /// worker thread.
        /// </summary>
        private async Task ExportPartsListCsvAsync(int[] partIds, string outPath, string baseName, string[] selectedNodeSegs, string operationLabel)
        {
            if (GetKnownPartCount() <= 0)
            {
                MessageBox.Show(this, "No parts found. Run Analyze first.", "Export CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (partIds == null || partIds.Length == 0)
            {
                MessageBox.Show(this, "No target parts selected.", "Export CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Failures while making the path unique are swallowed, and the export then uses
                // the `outPath` it was given.
                string dir = Path.GetDirectoryName(outPath) ?? Environment.CurrentDirectory;
                string stem = Path.GetFileNameWithoutExtension(outPath);
                if (string.IsNullOrWhiteSpace(stem)) stem = "parts_list";
                outPath = EnsureUniquePath(dir, stem, ".csv", new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }
            catch { }

            // Both flags are raised so that checks such as `CanStartExportNow` treat the form as
            // busy until the `finally` block clears them.
            _exporting = true;
            _nativeBusy = true;
            DisableUi(true);
            BeginOperation($"Exporting CSV ({partIds.Length} parts)");

            // Gives the UI message loop one pass after controls are disabled and the operation
            // starts, before the file write begins.
            await Task.Yield();

            try
            {
                await Task.Run(() =>
                {
                    WritePartsListCsv(outPath, partIds, baseName, selectedNodeSegs);
                });

                EndOperation("Export done.");
                Log($"[ExportCSV] out={outPath} parts={partIds.Length}");
                MessageBox.Show(this,
                    $"{UiText("CSV出力が完了しました。", "CSV export completed.")}\n{operationLabel}\n\n{outPath}",
                    UiText("CSV出力", "Export CSV"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from the write is logged with its full text and shown in an error
                // box; `finally` still restores the UI.
                Log("[ERROR] " + ex);
                EndOperation("Export error");
                MessageBox.Show(this, ex.ToString(), "Export CSV error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _nativeBusy = false;
                _exporting = false;
                DisableUi(false);
                UpdateExplodeControlsEnabled();
            }
        }

        /// <summary>
        /// Lets the user pick the STEP application protocol, AP214 (default) or AP203; returns null
        /// on cancel.
        /// </summary>
        private StepBridgeNative.StepApSchema? AskStepApSchema(IWin32Window? owner = null)
        {
            var page = new TaskDialogPage
            {
                Caption = UiText("エクスポート", "Export"),
                Heading = UiText("STEP AP バージョン", "STEP AP version"),
                Text = UiText("STEP のアプリケーションプロトコルを選択してください。", "Choose STEP application protocol."),
                AllowCancel = true,
                Icon = TaskDialogIcon.Information
            };

            var btnAp214 = new TaskDialogButton("AP214", true, true)
            {
                Tag = StepBridgeNative.StepApSchema.AP214
            };
            var btnAp203 = new TaskDialogButton("AP203", true, true)
            {
                Tag = StepBridgeNative.StepApSchema.AP203
            };
            var btnCancel = new TaskDialogButton(UiText("キャンセル", "Cancel"), true, true);

            page.Buttons.Add(btnAp214);
            page.Buttons.Add(btnAp203);
            page.Buttons.Add(btnCancel);
            page.DefaultButton = btnAp214;

            var res = TaskDialog.ShowDialog(owner ?? this, page, TaskDialogStartupLocation.CenterOwner);
            if (res?.Tag is StepBridgeNative.StepApSchema schema)
                return schema;
            return null;
        }

        /// <summary>
        /// Replaces each character that `Path.GetInvalidFileNameChars` reports with '_', collapses
        /// runs of '_', and trims '_' and spaces from the ends. For example, "A:B?C" becomes
        /// "A_B_C", "a::b" becomes "a_b", and "&lt;x&gt;" becomes "x". Null or whitespace gives "".
        /// </summary>
        private static string SanitizeFileName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            while (s.Contains("__")) s = s.Replace("__", "_");
            return s.Trim('_').Trim();
        }


        /// <summary>
        /// Sanitizes the stem (using "part" if it ends up empty) and puts one dot in front of an
        /// extension such as "stl". It then tries name.ext, name(1).ext and so on up to
        /// name(9999).ext, and throws `IOException` when all of them exist.
        /// </summary>
        private static string MakeUniqueFilePath(string dir, string desiredStem, string ext)
        {
            desiredStem = SanitizeFileName(desiredStem);
            if (string.IsNullOrWhiteSpace(desiredStem)) desiredStem = "part";

            ext = (ext ?? "").Trim();
            if (!ext.StartsWith(".")) ext = "." + ext.TrimStart('.');

            string cand = Path.Combine(dir, desiredStem + ext);
            if (!File.Exists(cand)) return cand;

            for (int i = 1; i < 10000; i++)
            {
                string c = Path.Combine(dir, $"{desiredStem}({i}){ext}");
                if (!File.Exists(c)) return c;
            }

            throw new IOException("Too many duplicate names: " + desiredStem + ext);
        }

        /// <summary>
        /// Returns the absolute path when the file does not exist; a blank input comes back
        /// unchanged, and a path that `GetFullPath` rejects is used as given. An existing path gets
        /// the suffixes (1) to (9999) before the extension. A path with no extension uses ".dat"
        /// for these candidates, so an existing "list" gives "list(1).dat".
        /// </summary>
        private static string EnsureUniquePathIfExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            string full;
            try { full = Path.GetFullPath(path); } catch { full = path; }
            if (!File.Exists(full)) return full;

            string dir = Path.GetDirectoryName(full) ?? Environment.CurrentDirectory;
            string stem = Path.GetFileNameWithoutExtension(full);
            string ext = Path.GetExtension(full);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".dat";

            for (int i = 1; i <= 9999; i++)
            {
                string cand = Path.Combine(dir, $"{stem}({i}){ext}");
                if (!File.Exists(cand)) return cand;
            }

            throw new IOException("Too many duplicate names: " + full);
        }
    }
}
