/*
 * Exports the parts selected in the part tree as one file per part (STEP, IGES or binary STL), or
 * as a single parts CSV, under a chosen folder whose subfolders follow the tree's subassembly
 * hierarchy. ExportPartsAsync collects the options through dialogs and resolves the target part
 * ids from the tree selection. It derives an export root folder from the selected subassembly or
 * the loaded file name. Then, on a background task, it computes each part's relative folder and
 * leaf name, reserves a unique path and writes the file. STL records are filtered from a prepared
 * mesh by its per-triangle part id table, while STEP and IGES go through the native SavePart under
 * _nativeLock. The _exporting and _nativeBusy flags and the cancellation source are set before the
 * work starts and reset in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using static StepBridgeNative;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Collects every part id under the parts root. Direct leaf children are added as they are,
        /// and all other children are walked with CollectPartIds. Duplicates are then removed,
        /// keeping the first occurrence. For example, a leaf 3 followed by a subtree yielding 5 and
        /// 3 gives [3, 5]. Returns an empty array when there is no root node.
        /// </summary>
        private int[] BuildRootSelectionPartIds()
        {
            if (_partsRootNode is null) return Array.Empty<int>();

            var ids = new List<int>(1024);

            foreach (TreeNode child in _partsRootNode.Nodes)
            {
                // A node counts as a part leaf only when its Tag is a non-negative int. Any other
                // tag, or a negative id, is treated as a subassembly and descended into.
                if (child.Tag is int id && id >= 0)
                {
                    ids.Add(id);     // leaf
                    continue;
                }

                CollectPartIds(child, ids); // subtree
            }

            // unique（順序維持）
            var dedup = new HashSet<int>();
            // The first-seen order is kept so that the caller's later sort is the only reordering.
            var outIds = new List<int>(ids.Count);
            foreach (int v in ids)
                if (dedup.Add(v)) outIds.Add(v);

            return outIds.ToArray();
        }

        // 出力先フォルダ直下に作るツリーのルートフォルダ名。
        // 親サブアセンブリを選択中なら、その名前をルートとして使う。
        // STEP/IGES/STL/CSV それぞれ同じ親名を付ける。
        private string[] GetSelectedNodeSegmentsForExport()
        {
            // With no tree there are no segments, so MakeExportRootFolderName falls back to the
            // file base name.
            if (_treeParts is null) return Array.Empty<string>();
            return GetNodeSegmentsForExport(_treeParts.SelectedNode);
        }

        /// <summary>
        /// The subassembly names from the root (excluded) down to the node: a part leaf starts at
        /// its parent, so a part directly under the root gives none.
        /// </summary>
        private string[] GetNodeSegmentsForExport(TreeNode? selectedNode)
        {
            // With no selection there are no segments, which makes the caller export directly
            // under the base-name folder.
            if (selectedNode is null) return Array.Empty<string>();
            // 部品ルートを選択している場合は、ルート自体を親フォルダ名にはしない。
            if (selectedNode == _partsRootNode) return Array.Empty<string>();

            var segs = new List<string>();
            var cur = selectedNode;

            // リーフ部品を選んでいた場合は、親サブアセンブリから始める。
            if (cur.Tag is int selectedPid && selectedPid >= 0)
                cur = cur.Parent;
            // Walks upward, stopping before the root. Only non-leaf nodes contribute names,
            // cleaned by CleanForTree, and blank names are dropped. Example: for Root > A > B >
            // leaf with the leaf selected, the walk starts at B, collects [B, A], and the reversal
            // gives [A, B].
            while (cur != null && cur != _partsRootNode)
            {
                if (!(cur.Tag is int pid && pid >= 0))
                {
                    string s = CleanForTree(cur.Text);
                    if (!string.IsNullOrWhiteSpace(s)) segs.Add(s);
                }
                cur = cur.Parent;
            }
            // The upward walk collects names from deepest to shallowest, so they are reversed into
            // root-to-node order.
            segs.Reverse();
            return segs.ToArray();
        }
        /// <summary>
        /// Picks the name of the folder created directly under the output folder. With no
        /// subassembly segments it returns the sanitized base name, or "assembly" if that is blank.
        /// Otherwise it returns only the deepest segment: segments [A, B] give "B", and a blank
        /// result becomes "subasm".
        /// </summary>
        private string MakeExportRootFolderName(string baseName, string[]? selectedNodeSegs = null)
        {
            // A null argument means the current tree selection is read at call time, which is what
            // ExportPartsAsync relies on.
            selectedNodeSegs ??= GetSelectedNodeSegmentsForExport();

            string fileBase = SanitizeFileName(baseName);
            if (string.IsNullOrWhiteSpace(fileBase)) fileBase = "assembly";

            // 親サブアセンブリを選択していない場合は、従来どおり baseName のままにする。
            if (selectedNodeSegs.Length == 0)
                return fileBase;

            // 例: ユニットセット1 なら ユニットセット1。
            string folder = SanitizeFileName(selectedNodeSegs[^1]);
            if (string.IsNullOrWhiteSpace(folder)) folder = "subasm";
            return folder;
        }

        // リーフ自身は葉ファイル名に置くので、相対フォルダからは除く。
        private string GetRelativeDirUnderSelectedNode(int partId, string baseName, string[] selectedNodeSegs)
        {
            // Gives the part's folder path relative to the export root. It strips a matching
            // prefix from the part's tree segments, then keeps every segment except the last,
            // which is the leaf. Example: with no selection, base name "asm" and segments [asm, A,
            // B, part], prefixLen is 1 and the result is A\B. With selection [A] and segments [A,
            // B, part], the result is B.
            var segs = GetPartSegmentsForTree(partId, baseName);

            int prefixLen = 0;

            // selectedNodeSegs は親サブアセンブリ名の配列。
            // GetPartSegmentsForTree(partId, baseName) の戻り値には baseName 自体が含まれることがあるので、
            // 先頭が baseName なら1つ飛ばして比較する。
            if (selectedNodeSegs == null || selectedNodeSegs.Length == 0)
            {
                // The base-name comparison trims both sides and ignores case, so " ASM " matches
                // "asm".
                if (segs != null && segs.Length > 0)
                {
                    string first = segs[0] ?? "";
                    if (!string.IsNullOrWhiteSpace(first) &&
                        string.Equals(first.Trim(), baseName?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        prefixLen = 1;
                    }
                }
            }
            else
            {
                // When the part's path does not begin with the selected segments, prefixLen stays
                // 0 and the full path is kept as folders.
                if (StartsWithSegments(segs, selectedNodeSegs))
                    prefixLen = selectedNodeSegs.Length;
            }

            // prefixLen の後ろから「最後の1件=リーフ」を残し、その直前までが実際の親フォルダ。
            if (segs.Length - prefixLen <= 1) return "";

            var list = new List<string>();
            for (int i = prefixLen; i < segs.Length - 1; i++)
            {
                // Each folder segment is sanitized on its own, and segments that become blank are
                // dropped rather than producing an empty path component.
                string s = SanitizeFileName(segs[i]);
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
            }
            return list.Count == 0 ? "" : Path.Combine(list.ToArray());
        }
        /// <summary>
        /// Computes the file-name part for a part, using the same prefix rule as
        /// GetRelativeDirUnderSelectedNode so that the folder and the leaf come from one split of
        /// the segments.
        /// </summary>
        private string GetLeafNameForExport(int partId, string baseName, string[] selectedNodeSegs)
        {
            var segs = GetPartSegmentsForTree(partId, baseName);

            // 出力フォルダを整理しつつ、ファイル名側にも説明を残す。
            int prefixLen = 0;

            // selectedNodeSegs は親サブアセンブリ名の配列。
            // segs に baseName が先頭要素として入っている場合は prefixLen=1 で合わせて比較する。
            if (selectedNodeSegs == null || selectedNodeSegs.Length == 0)
            {
                if (segs != null && segs.Length > 0)
                {
                    string first = segs[0] ?? "";
                    if (!string.IsNullOrWhiteSpace(first) &&
                        string.Equals(first.Trim(), baseName?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        prefixLen = 1;
                    }
                }
            }
            else
            {
                if (StartsWithSegments(segs, selectedNodeSegs))
                    prefixLen = selectedNodeSegs.Length;
            }

            // This always picks the last segment. For 4 segments and prefixLen 1, the index is 1 +
            // 2 = 3. When prefixLen equals the length, the index is prefixLen + 0, which the clamp
            // pulls down to the length minus 1.
            int idx = Math.Clamp(prefixLen + Math.Max(0, segs.Length - prefixLen - 1), 0, segs.Length - 1);
            string leaf = segs[idx];
            leaf = SanitizeFileName(leaf);
            // If sanitizing leaves nothing, the name from GetExportDisplayLeafName is used, so a
            // file name always has some text beyond the id.
            if (string.IsNullOrWhiteSpace(leaf))
                leaf = GetExportDisplayLeafName(partId);
            return leaf;
        }

        /// <summary>
        /// Returns the node's own id for a leaf; otherwise it returns the unique ids of its subtree
        /// in first-seen order.
        /// </summary>
        private static int[] GetPartIdsUnderNode(TreeNode node)
        {
            if (node is null) return Array.Empty<int>();

            // リーフ
            if (node.Tag is int self && self >= 0) return new[] { self };

            // 親
            var ids = new List<int>();
            CollectPartIds(node, ids);

            // unique
            var hs = new HashSet<int>();
            var outList = new List<int>(ids.Count);
            foreach (int v in ids) if (hs.Add(v)) outList.Add(v);
            return outList.ToArray();
        }

        /// <summary>
        /// Returns a full path in outDir that does not exist on disk and is not yet in
        /// reservedFullPaths, and adds that path to the set to reserve it. It tries stem+ext first,
        /// then stem(1) through stem(9999), and throws IOException once all of them are taken. Case
        /// sensitivity comes from the set's comparer, and ExportPartsAsync passes
        /// OrdinalIgnoreCase.
        /// </summary>
        private static string EnsureUniquePath(string outDir, string desiredStem, string ext, HashSet<string> reservedFullPaths)
        {
            if (reservedFullPaths == null)
                throw new ArgumentNullException(nameof(reservedFullPaths));

            // A blank directory resolves to the process's current directory. An extension given as
            // "stl" becomes ".stl", and a blank one becomes ".dat".
            if (string.IsNullOrWhiteSpace(outDir)) outDir = Environment.CurrentDirectory;
            if (string.IsNullOrWhiteSpace(ext)) ext = ".dat";
            if (!ext.StartsWith(".")) ext = "." + ext;

            // ---- Windows ファイル名の安全化（Illegal characters 対策）----
            // SanitizeFileName が万一未浄化でも、ここで最終防衛する。
            desiredStem = SanitizeFileName(desiredStem ?? "");
            // Windows drops trailing dots and spaces from file names, so they are trimmed here to
            // keep the reserved path equal to the file actually created.
            desiredStem = desiredStem.Trim().TrimEnd('.', ' ');
            if (string.IsNullOrWhiteSpace(desiredStem)) desiredStem = "export";

            // These stems are reserved device names on Windows and cannot be used as file names,
            // so they get a leading underscore: "CON" becomes "_CON". Only the whole stem is
            // compared.
            static bool IsDosDeviceName(string s)
            {
                if (string.IsNullOrEmpty(s)) return false;
                string t = s.Trim().TrimEnd('.', ' ').ToUpperInvariant();
                if (t == "CON" || t == "PRN" || t == "AUX" || t == "NUL") return true;
                if (t.Length == 4 && t.StartsWith("COM") && char.IsDigit(t[3])) return true; // COM1..COM9
                if (t.Length == 4 && t.StartsWith("LPT") && char.IsDigit(t[3])) return true;  // LPT1..LPT9
                return false;
            }
            if (IsDosDeviceName(desiredStem))
                desiredStem = "_" + desiredStem;

            // The cap is applied before any "(n)" suffix, so the final stem can reach 126
            // characters with "(9999)".
            if (desiredStem.Length > 120) desiredStem = desiredStem.Substring(0, 120);
            // ---- ここまで ----

            outDir = Path.GetFullPath(outDir);

            string MakePath(string stem)
            {
                return Path.GetFullPath(Path.Combine(outDir, stem + ext));
            }

            string cand = MakePath(desiredStem);
            // The existence check runs first, so a path already on disk is never added to the set.
            // Add returns false for a path reserved earlier in the same run, which is how two
            // parts with the same name get separate files.
            if (!File.Exists(cand) && reservedFullPaths.Add(cand))
                return cand;

            for (int i = 1; i <= 9999; i++)
            {
                string cand2 = MakePath($"{desiredStem}({i})");
                if (!File.Exists(cand2) && reservedFullPaths.Add(cand2))
                    return cand2;
            }

            // デバッグしやすいように情報を含める
            throw new IOException($"EnsureUniquePath exhausted: dir='{outDir}' stem='{desiredStem}' ext='{ext}'");
        }

        /// <summary>
        /// Writes a binary STL that holds only the triangles whose TriPartIds entry equals partId.
        /// Verts is a flat x,y,z float array and Indices holds triples of vertex indices. A first
        /// pass counts the matches because the count must precede the records. The layout is an
        /// 80-byte header, a uint32 count, then one 50-byte record per triangle. A part with no
        /// triangles produces an 84-byte file with count 0.
        /// </summary>
        private static void WriteBinaryStlFromMeshParts(
            string outPath,
            MeshParts mp,
            int partId,
            CancellationToken token,
            Action<int, int>? progress = null)
        {
            var verts = mp.Verts;
            var idx = mp.Indices;

            if (verts is null || verts.Length < 3) throw new InvalidOperationException("Verts is empty.");
            if (idx is null || idx.Length < 3) throw new InvalidOperationException("Indices is empty.");

            int triCount = idx.Length / 3;

            int[] tri2part = mp.TriPartIds ?? Array.Empty<int>();
            // Part filtering needs exactly one part id per triangle, so any length mismatch aborts
            // before the file is created.
            if (tri2part.Length != triCount)
                throw new InvalidOperationException("TriPartIds is missing or mismatched.");

            // 対象パーツの三角形数
            int keep = 0;
            for (int t = 0; t < triCount; t++)
                if (tri2part[t] == partId) keep++;

            // CreateNew throws if the file already exists, which relies on EnsureUniquePath having
            // picked a free name.
            using var fs = new FileStream(outPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var bw = new BinaryWriter(fs);

            byte[] header = new byte[80];
            var sig = $"StepGeomChecker part {partId:D4}".ToCharArray();
            // The header is ASCII only: characters above 127 become '?' and unused bytes stay
            // zero. For partId 7 it reads "StepGeomChecker part 0007".
            for (int i = 0; i < sig.Length && i < 80; i++) header[i] = sig[i] <= 127 ? (byte)sig[i] : (byte)'?';
            bw.Write(header);
            bw.Write((uint)keep);

            int vCount = verts.Length / 3;
            int written = 0;
            const int report = 4000;

            for (int t = 0; t < triCount; t++)
            {
                token.ThrowIfCancellationRequested();
                if (tri2part[t] != partId) continue;

                int baseT = t * 3;
                int i0 = idx[baseT + 0];
                int i1 = idx[baseT + 1];
                int i2 = idx[baseT + 2];

                // The uint casts catch negative and too-large indices in one comparison. Such
                // triangles are still written, as all-zero vertices, so that the number of records
                // equals the count in the header.
                if ((uint)i0 >= (uint)vCount || (uint)i1 >= (uint)vCount || (uint)i2 >= (uint)vCount)
                {
                    WriteStlTri(bw, Vector3.Zero, Vector3.Zero, Vector3.Zero);
                }
                else
                {
                    var a = new Vector3(verts[i0 * 3 + 0], verts[i0 * 3 + 1], verts[i0 * 3 + 2]);
                    var b = new Vector3(verts[i1 * 3 + 0], verts[i1 * 3 + 1], verts[i1 * 3 + 2]);
                    var c = new Vector3(verts[i2 * 3 + 0], verts[i2 * 3 + 1], verts[i2 * 3 + 2]);

                    WriteStlTri(bw, a, b, c);
                }

                written++;
                // Progress is reported every 4000 written triangles, with a final call after the
                // loop.
                if (progress != null && (written % report) == 0)
                    progress(written, keep);
            }

            progress?.Invoke(written, keep);
            bw.Flush();
        }

        /// <summary>
        /// Same as WriteBinaryStlFromMeshParts, but keeps the triangles of every id in partIds,
        /// using a lookup table sized by PartCount.
        /// </summary>
        private static void WriteBinaryStlFromMeshPartsMulti(
            string outPath,
            MeshParts mp,
            int[] partIds,
            CancellationToken token,
            Action<int, int>? progress)
        {
            if (partIds is null || partIds.Length == 0)
                throw new InvalidOperationException("partIds is empty.");

            var verts = mp.Verts;
            var idx = mp.Indices;

            if (verts is null || verts.Length < 3) throw new InvalidOperationException("Verts is empty.");
            if (idx is null || idx.Length < 3) throw new InvalidOperationException("Indices is empty.");

            int triCount = idx.Length / 3;

            int[] tri2part = mp.TriPartIds ?? Array.Empty<int>();
            if (tri2part.Length != triCount)
                throw new InvalidOperationException("TriPartIds is missing or mismatched.");

            // mark
            var markPart = new bool[Math.Max(1, mp.PartCount)];
            foreach (int pid in partIds)
                if ((uint)pid < (uint)markPart.Length) markPart[pid] = true;

            // keep count
            int keepCount = 0;
            for (int t = 0; t < triCount; t++)
            {
                int pid = tri2part[t];
                if ((uint)pid < (uint)markPart.Length && markPart[pid]) keepCount++;
            }

            using var fs = new FileStream(outPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var bw = new BinaryWriter(fs);

            byte[] header = new byte[80];
            // The header's parts= value is partIds.Length, which includes duplicates and ids that
            // were ignored.
            var sig = $"StepGeomChecker assembly parts={partIds.Length}".ToCharArray();
            for (int i = 0; i < sig.Length && i < 80; i++) header[i] = sig[i] <= 127 ? (byte)sig[i] : (byte)'?';
            bw.Write(header);
            bw.Write((uint)keepCount);

            int vCount = verts.Length / 3;
            int written = 0;
            const int report = 4000;

            for (int t = 0; t < triCount; t++)
            {
                token.ThrowIfCancellationRequested();

                int pid = tri2part[t];
                if ((uint)pid >= (uint)markPart.Length || !markPart[pid]) continue;

                int baseT = t * 3;
                int i0 = idx[baseT + 0];
                int i1 = idx[baseT + 1];
                int i2 = idx[baseT + 2];

                if ((uint)i0 >= (uint)vCount || (uint)i1 >= (uint)vCount || (uint)i2 >= (uint)vCount)
                {
                    WriteStlTri(bw, Vector3.Zero, Vector3.Zero, Vector3.Zero);
                }
                else
                {
                    var a = new Vector3(verts[i0 * 3 + 0], verts[i0 * 3 + 1], verts[i0 * 3 + 2]);
                    var b = new Vector3(verts[i1 * 3 + 0], verts[i1 * 3 + 1], verts[i1 * 3 + 2]);
                    var c = new Vector3(verts[i2 * 3 + 0], verts[i2 * 3 + 1], verts[i2 * 3 + 2]);

                    WriteStlTri(bw, a, b, c);
                }

                written++;
                if (progress != null && (written % report) == 0)
                    progress(written, keepCount);
            }

            progress?.Invoke(written, keepCount);
            bw.Flush();
        }

        /// <summary>
        /// Writes one 50-byte STL record: the normal, three vertices as floats, and a zero
        /// attribute word. The normal is the normalized cross product (b-a)×(c-a), so it follows
        /// counter-clockwise winding. Example: a=(0,0,0), b=(1,0,0), c=(0,1,0) gives (0,0,1). A
        /// degenerate triangle, with squared length at or below 1e-20, gets a zero normal instead
        /// of a division by nearly zero.
        /// </summary>
        private static void WriteStlTri(BinaryWriter bw, Vector3 a, Vector3 b, Vector3 c)
        {
            // normal
            var n = Vector3.Cross(b - a, c - a);
            float len2 = n.LengthSquared();
            if (len2 > 1e-20f) { n /= MathF.Sqrt(len2); }
            else n = Vector3.Zero;

            bw.Write(n.X); bw.Write(n.Y); bw.Write(n.Z);
            bw.Write(a.X); bw.Write(a.Y); bw.Write(a.Z);
            bw.Write(b.X); bw.Write(b.Y); bw.Write(b.Z);
            bw.Write(c.X); bw.Write(c.Y); bw.Write(c.Z);
            bw.Write((ushort)0);
        }

        private async Task ExportPartsAsync()
        {
            // Export is refused while the UI or either view is busy, and _exporting blocks a
            // second concurrent export.
            if (_uiBusy || _viewBusyNative || _viewBusyLocal)
            {
                Log("[Export] ignored (busy)");
                return;
            }
            if (_exporting) return;

            // 表示用 NativeParts 強制停止
            if (_nativeBusy)
            {
                // A background native parts load must be stopped before exporting; if it cannot be
                // stopped, the export is abandoned.
                if (!await EnsureBackgroundPartsLoadStoppedAsync("export"))
                {
                    Log("[Export] ignored (native busy)");
                    return;
                }
            }

            if (GetKnownPartCount() <= 0)
            {
                MessageBox.Show(this, "No parts found. Run Analyze first.", "Export Parts", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var fbd = new FolderBrowserDialog
            {
                Description = "Choose output folder. Files are exported under tree hierarchy.",
                UseDescriptionForTitle = true
            };
            if (fbd.ShowDialog(this) != DialogResult.OK) return;

            // The dialogs run in a fixed order: folder, format, then format-specific settings. A
            // null from any of them means the user cancelled, and nothing has been changed by then
            // apart from the schema setting below.
            var fmt = AskExportPartsFormat(owner: null);
            if (fmt is null) return;

            // Only the STL branch reads stlSettings, and there it is replaced by the dialog result
            // or the method returns.
            var stlSettings = new StlExportSettings(true, 0d, 0d, "current");
            if (fmt == ExportPartsFormat.Stl)
            {
                var dlgSettings = AskStlExportSettings(owner: null);
                if (dlgSettings is null) return;
                stlSettings = dlgSettings.Value;
            }

            if (fmt == ExportPartsFormat.Step)
            {
                var schema = AskStepApSchema(owner: null);
                if (schema is null) return;
                // 出力用のスキーマを明示的に設定する。
                StepBridgeNative.PreferredStepApSchema = schema.Value;
            }

            if (fmt == ExportPartsFormat.Step || fmt == ExportPartsFormat.Iges)
            {
                // STEP and IGES are saved from the loaded shape, so a missing or zero handle stops
                // the export before any folder is created.
                if (_shape is null || _shape.Handle == IntPtr.Zero)
                {
                    MessageBox.Show(this, "Shape is required for STEP/IGES export. Run Analyze first.", "Export Parts", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // Any format other than STEP, IGES or CSV falls through to ".stl".
            string ext =
                fmt == ExportPartsFormat.Step ? ".step" :
                fmt == ExportPartsFormat.Iges ? ".igs" :
                fmt == ExportPartsFormat.Csv ? ".csv" : ".stl";
            string outDir = fbd.SelectedPath;

            // If the path cannot be parsed, the exception is swallowed and "assembly" is kept.
            string baseName = "assembly";
            try
            {
                if (!string.IsNullOrWhiteSpace(_loadedPath))
                    baseName = Path.GetFileNameWithoutExtension(_loadedPath);
            }
            catch { }

            Directory.CreateDirectory(outDir);

            var partIds = GetSelectedPartIdsFromTree();
            if (partIds.Length == 0)
            {
                MessageBox.Show(this, "No target parts selected in tree.", "Export Parts", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // ルート選択なら「葉(part_)だけ」ではなく全パーツを対象にする
            if (_treeParts?.SelectedNode == _partsRootNode)
                partIds = BuildRootSelectionPartIds();

            if (partIds.Length == 0)
            {
                MessageBox.Show(this, "No export targets found.", "Export Parts", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Sorting makes files get written in ascending id order, so "(n)" suffixes for
            // clashing names are assigned in id order too.
            Array.Sort(partIds);
            // The selection segments are captured once here and reused for every part, so later
            // changes to the tree selection do not affect the folder layout.
            var selectedNodeSegs = GetSelectedNodeSegmentsForExport();

            // CSV もパーツ階層フォルダ直下に出力する。
            // 親サブアセンブリ名付きの出力ルートをそのまま使う。
            string exportRootBase = MakeExportRootFolderName(baseName);
            string exportRoot = Path.Combine(outDir, exportRootBase);
            Directory.CreateDirectory(exportRoot);

            if (fmt == ExportPartsFormat.Csv)
            {
                // The CSV is named after the export root folder. For example, root "B" gives
                // B\B_parts.csv. It returns before any cancellation source or busy flags are set
                // up.
                string csvPath = Path.Combine(exportRoot, SanitizeFileName(exportRootBase) + "_parts.csv");
                await ExportPartsListCsvAsync(partIds, csvPath, baseName, selectedNodeSegs, "Parts List");
                return;
            }

            // Any earlier token source is cancelled through SafeCancel before a new one is
            // installed. A cancel request already recorded in _cancelPending cancels the new token
            // at once.
            SafeCancel();
            var cts = new CancellationTokenSource();
            SetCts(cts);
            var token = cts.Token;

            if (_cancelPending)
            {
                try { cts.Cancel(); } catch { }
            }

            // The busy flags and the disabled UI are set before the yield, so the UI reflects the
            // busy state before the background work begins.
            _exporting = true;
            _nativeBusy = true;
            DisableUi(true);
            BeginOperation("Exporting parts (per-part)");
            await Task.Yield();

            Log($"[ExportParts] root={exportRoot} fmt={ext} parts={partIds.Length}");
            try
            {
                string sel = _treeParts?.SelectedNode?.Text ?? "";
                if (!string.IsNullOrWhiteSpace(sel))
                    Log("[ExportParts] treeSelection='" + sel + "'");
            }
            catch { }

            int ok = 0, ng = 0;
            // Messages are collected on the background thread and written to the log only after
            // the task finishes successfully. On cancellation or error they are not logged.
            var exportLogs = new List<string>(Math.Min(200, partIds.Length));

            try
            {
                await Task.Run(() =>
                {
                    int total = partIds.Length;

                    // Windows パスは大文字小文字を区別しないため、衝突判定も同様に比較する。
                    var usedLocal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // STL 出力でもボクセルメーカー風の体積除去を表示メッシュに保持しない。
                    // STL は出力直前にバックグラウンドだけで処理し、終了後（正常終了・Cancel・例外）に必ず捨てる。
                    // STEP/IGES は _meshParts に触れず、引き続き _shape から直接保存する。
                    var meshInMemory = _meshParts;

                    if (fmt == ExportPartsFormat.Stl)
                    {
                        PostUi(() => SetStatus("Preparing STL mesh..."));
                        // The STL mesh is prepared here on the background thread; only the STL
                        // branch writes from it, and STEP/IGES never read it.
                        meshInMemory = PrepareStlMeshPartsForExport(stlSettings, token, out var stlPrepLog);
                        exportLogs.Add(stlPrepLog);
                        // Keep existing browser/mouse/camera views intact during STL export.
                        // STL voxel/decimate preparation already happened in a temporary output mesh above.
                    }

                    for (int i = 0; i < total; i++)
                    {
                        token.ThrowIfCancellationRequested();

                        int pid = partIds[i];

                        // Folders are created on demand for each part; CreateDirectory does
                        // nothing when the folder already exists.
                        string relDir = GetRelativeDirUnderSelectedNode(pid, baseName, selectedNodeSegs);
                        string outTargetDir = string.IsNullOrWhiteSpace(relDir) ? exportRoot : Path.Combine(exportRoot, relDir);
                        Directory.CreateDirectory(outTargetDir);

                        // 出力フォルダ整理によりファイル名に縮んだ分を補う。
                        string leaf = GetLeafNameForExport(pid, baseName, selectedNodeSegs);
                        // Example: part 7 with leaf "Bracket" gives the stem "0007_Bracket". The
                        // leaf is cut to 80 characters and the whole stem to 120.
                        if (leaf.Length > 80) leaf = leaf.Substring(0, 80);

                        string desiredStem = $"{pid:D4}_{leaf}";
                        if (desiredStem.Length > 120) desiredStem = desiredStem.Substring(0, 120);

                        // 重複しない出力パスを確保する。
                        var outPath = EnsureUniquePath(outTargetDir, desiredStem, ext, usedLocal);

                        // A failure on one part counts as NG and the loop moves to the next part.
                        // A cancellation raised inside the writer is caught here like any other
                        // error, and the check at the top of the next iteration then ends the
                        // loop.
                        if (fmt == ExportPartsFormat.Stl)
                        {
                            try
                            {
                                WriteBinaryStlFromMeshParts(outPath, meshInMemory, pid, token, null);
                                ok++;
                            }
                            catch (Exception ex)
                            {
                                ng++;
                                exportLogs.Add($"[STL] partId={pid} err={ex.Message} path={outPath}");
                            }
                        }
                        else
                        {
                            // Native saves run under _nativeLock; a return code of 0 counts as OK,
                            // and anything else is logged with its message and path.
                            lock (_nativeLock)
                            {
                                var (rc, msg) = StepBridgeNative.SavePart(_shape, pid, outPath);
                                if (rc == 0) ok++;
                                else
                                {
                                    ng++;
                                    exportLogs.Add($"[SavePart] partId={pid} rc={rc} msg={msg} path={outPath}");
                                }
                            }
                        }

                        // Status is posted every fifth part and for the last one. done is a local
                        // copy, so the posted text keeps this iteration's count.
                        if ((i % 5 == 0) || (i == total - 1))
                        {
                            int done = i + 1;
                            PostUi(() => SetStatus($"Exporting parts... {done}/{total}  OK={ok}  NG={ng}"));
                        }
                    }
                }, token);

                // UIスレッドでログ出力
                foreach (var l in exportLogs) Log(l);

                Log($"[ExportParts] done: ok={ok} ng={ng}");
                EndOperation($"Export done: ok={ok} ng={ng}");

                // NG parts do not raise an exception; the export still completes and reports them
                // in a warning box that shows the export root.
                if (ng > 0)
                {
                    MessageBox.Show(
                        this,
                        $"{UiText("出力は完了しましたがエラーがあります。", "Export completed with errors.")}\nOK={ok} / NG={ng}\n{UiText("ログを確認してください。", "Please check logs.")}\n\n{exportRoot}",
                        UiText("部品出力", "Export Parts"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show(
                        this,
                        $"{UiText("出力が完了しました。", "Export completed.")}\nOK={ok}\n\n{exportRoot}",
                        UiText("部品出力", "Export Parts"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException)
            {
                Log("[ExportParts] canceled");
                EndOperation($"Export canceled: OK={ok} NG={ng}");
            }
            catch (Exception ex)
            {
                Log("[ERROR] " + ex);
                EndOperation("Export error");
                MessageBox.Show(this, ex.ToString(), "Export error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The flags and the UI are restored on every exit path. TryCloseIfRequested runs
                // last, after all busy state has been cleared.
                _nativeBusy = false;
                _exporting = false;
                DisableUi(false);
                SafeCancel();
                _cancelPending = false;
                UpdateExplodeControlsEnabled();
                TryCloseIfRequested();
            }
        }
    }
}
