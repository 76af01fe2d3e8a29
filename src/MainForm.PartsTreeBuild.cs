/*
 * Turns per-part path names into the parts tree control, and reads or restores the selection in
 * that tree. RefreshPartsTree picks one of several states: a loading node, a names-only tree, a
 * "No parts" node, or a full build. A full build has two passes. BuildPartsTreePreMeshModel uses
 * names only: it splits each part's full label into normalized segments and groups parts into
 * buckets keyed by the canonical parent path plus segment. FinalizePartsTreeModelPostMesh then
 * uses mesh part centers to split crowded buckets into numbered instances.
 * ApplyFinalPartsTreeModelToControl creates the nodes and fills _partsRootNode and _partNodesById,
 * which the selection helpers below depend on.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text.RegularExpressions;
using static StepBridgeNative;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Short label: the leaf of the part's full name, or "Part 0007" for part 7 when the leaf
        /// is blank.
        /// </summary>
        private static string MakePartLabel(string[] partNames, int partId)
        {
            string leaf = LeafFromFullName(GetPartNameOrEmpty(partNames, partId));
            return string.IsNullOrWhiteSpace(leaf) ? $"Part {partId:D4}" : leaf;
        }

        /// <summary>
        /// Reads names from the loaded mesh when there is one, and otherwise from the names
        /// catalog, so labels are available before meshing finishes.
        /// </summary>
        private string MakePartLabel(int partId)
        {
            return MakePartLabel(_meshParts?.PartNames ?? _partNamesCatalog, partId);
        }

        /// <summary>
        /// Placeholder names are checked before the blank fallback, so they give "" rather than
        /// "Part NNNN". Callers then split "" into no segments and use their own fallback.
        /// </summary>
        private static string MakePartLabelFull(string[] partNames, int partId)
        {
            string full = CleanForTree(GetPartNameOrEmpty(partNames, partId));
            if (IsPlaceholderPartNameForDisplay(full)) return "";
            return string.IsNullOrWhiteSpace(full) ? $"Part {partId:D4}" : full;
        }

        private string MakePartLabelFull(int partId)
        {
            return MakePartLabelFull(_meshParts?.PartNames ?? _partNamesCatalog, partId);
        }

        /// <summary>
        /// The three steps run in a fixed order. Both the root name and every segment pass through
        /// here, so their comparisons stay symmetric.
        /// </summary>
        private static string NormalizeSeg(string s)
        {
            s = CleanForTree(s);
            s = TrimCadExtensions(s);
            s = StripTreeDisplaySuffix(s);
            return s;
        }

        /// <summary>
        /// rootName (BaseName) は大文字小文字を無視し、CAD拡張子除去して比較する。
        /// nauo_107-assem など、CAD拡張子が含まれても一致するようにする。
        /// </summary>
        private static string[] NormalizeSegmentsForTree(string[] segs, string rootName)
        {
            // With no segments the callers fall back to a single leaf name.
            if (segs == null || segs.Length == 0) return Array.Empty<string>();

            var root = NormalizeSeg(rootName);

            // segs の先頭が rootName に一致する場合のみ削除
            int start = 0;
            // Skips leading blank segments and the whole leading run of segments equal to the
            // root. For root "assem", ["Assem", "assem", "bolt"] gives start 2. If the root
            // normalizes to blank, the loop stops at the first non-blank segment.
            while (start < segs.Length)
            {
                string s = NormalizeSeg(segs[start]);
                if (string.IsNullOrWhiteSpace(s)) { start++; continue; }
                if (string.IsNullOrWhiteSpace(root) || !string.Equals(s, root, StringComparison.OrdinalIgnoreCase)) break;
                start++;
            }

            // Drops blank segments and collapses consecutive case-insensitive duplicates, so ["a",
            // "A", "", "a", "b"] becomes ["a", "b"]. prevNorm is only updated on non-blank
            // segments, so a blank between two equal segments does not keep them apart.
            var outList = new List<string>(segs.Length);
            string prevNorm = "";
            for (int i = start; i < segs.Length; i++)
            {
                string s = NormalizeSeg(segs[i]);
                if (string.IsNullOrWhiteSpace(s)) continue;
                if (!string.IsNullOrEmpty(prevNorm) && string.Equals(s, prevNorm, StringComparison.OrdinalIgnoreCase))
                {
                    prevNorm = s;
                    continue;
                }
                outList.Add(s);
                prevNorm = s;
            }
            return outList.ToArray();
        }

        private static string CanonicalizeTopNodeKey(string nodeText)
        {
            // PartsTree の最上位ノード（例: stripper#1, assem(12) など）を同名として扱うためのキー。
            // capitalization は無視し、末尾の "(12)" / "[12]" / "#12" 等のみ除去する。
            string s = CleanForTree(nodeText ?? "");
            s = TrimCadExtensions(s);
            s = Regex.Replace(s, @"\s*[\(\[]\s*\d+\s*[\)\]]\s*$", "");
            s = Regex.Replace(s, @"\s*#\s*\d+\s*$", "");
            s = Regex.Replace(s, @"\s*\[\s*\d+\s*\]\s*$", "");
            return s.Trim();
        }

        private static string CanonSegKey(string s)
        {
            // PartsTree の分割キー生成用:
            // capitalization を無視しつつ、末尾の (12) / [12] / #12 は削除（最上位と同様）
            string key = CanonicalizeTopNodeKey(s ?? "");
            // When the whole text is a suffix, for example "(12)", stripping leaves nothing, so
            // the cleaned original is kept as the key. This key feeds the bucket keys, prefix
            // matching and selection restore, so changing it changes grouping everywhere.
            if (string.IsNullOrWhiteSpace(key)) key = CleanForTree(s ?? "").Trim();

            // 念のため、拡張子除去に加えてトリムのみ実施（大文字小文字は無視したままでも内部比較しやすい）
            key = TrimCadExtensions(key);
            return key.Trim();
        }

        private static string MakeBucketKey(string parentKey, string segKey)
        {
            // The control character U+001F separates the parent path, which is itself joined with
            // "/", from the segment key.
            return parentKey + "\x1F" + segKey;
        }

        /// <summary>
        /// Square root of the mean squared distance from c, with 0 for an empty list. Example:
        /// points (0,0,0) and (2,0,0) around c=(1,0,0) give acc=2, 2/2=1, sqrt 1.
        /// </summary>
        private static float RmsRadius(List<Vector3> pts, Vector3 c)
        {
            if (pts == null || pts.Count == 0) return 0f;
            double acc = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 d = pts[i] - c;
                acc += d.LengthSquared();
            }
            return (float)Math.Sqrt(acc / Math.Max(1, pts.Count));
        }

        /// <summary>
        /// dst is cleared first. It then holds the trimmed, non-empty keys of the members assigned
        /// to side want; case handling follows dst's comparer.
        /// </summary>
        private static void BuildKeySets(List<string> keys, int[] assign, int want, HashSet<string> dst)
        {
            dst.Clear();
            for (int i = 0; i < keys.Count; i++)
            {
                if (assign[i] != want) continue;
                string k = keys[i] ?? "";
                k = k.Trim();
                if (k.Length == 0) continue;
                dst.Add(k);
            }
        }

        private static int IntersectCount(HashSet<string> a, HashSet<string> b)
        {
            // If either set is empty the result is 0, which the containment test below treats as
            // no overlap.
            if (a.Count == 0 || b.Count == 0) return 0;
            int c = 0;
            foreach (var k in a)
            {
                if (b.Contains(k)) c++;
            }
            return c;
        }
        /// <summary>
        /// Splits one bucket into two groups only when both are tight and far apart in space and
        /// hold largely the same sub-paths, as repeated copies of one sub-assembly would. Pids,
        /// Centers and RelKeys are parallel lists and must have equal length; fewer than 4 members
        /// never split.
        /// </summary>
        private static bool TryBinarySplitByKMeans(Cluster src, out Cluster a, out Cluster b)
        {
            a = new Cluster();
            b = new Cluster();

            int n = src.Pids.Count;
            if (n != src.Centers.Count || n != src.RelKeys.Count) return false;
            if (n < 4) return false;

            // 2-means（同一bucketに複数インスタンスが混在する場合の再分割）

            // seed0: 最小pid
            int i0 = 0;
            // The first seed is the center of the smallest pid, so the split is deterministic for
            // a given input order.
            int pidMin = src.Pids[0];
            for (int i = 1; i < n; i++)
            {
                if (src.Pids[i] < pidMin) { pidMin = src.Pids[i]; i0 = i; }
            }
            Vector3 c0 = src.Centers[i0];

            // seed1: c0から最遠点
            int i1 = 0;
            float best = -1f;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = src.Centers[i] - c0;
                float dd = d.LengthSquared();
                if (dd > best) { best = dd; i1 = i; }
            }
            // If every center lies within 0.001 (squared 1e-6) of the first seed, there is nothing
            // to separate.
            if (best < 1e-6f) return false;

            Vector3 c1 = src.Centers[i1];
            int[] assign = new int[n];

            // Ten fixed Lloyd iterations. Ties go to side 0, and a side that ends up empty keeps
            // its previous center.
            for (int iter = 0; iter < 10; iter++)
            {
                Vector3 sum0 = Vector3.Zero;
                Vector3 sum1 = Vector3.Zero;
                int cnt0 = 0, cnt1 = 0;

                for (int i = 0; i < n; i++)
                {
                    float d0 = (src.Centers[i] - c0).LengthSquared();
                    float d1 = (src.Centers[i] - c1).LengthSquared();
                    int side = (d0 <= d1) ? 0 : 1;
                    assign[i] = side;
                    if (side == 0) { sum0 += src.Centers[i]; cnt0++; }
                    else { sum1 += src.Centers[i]; cnt1++; }
                }

                if (cnt0 > 0) c0 = sum0 / cnt0;
                if (cnt1 > 0) c1 = sum1 / cnt1;
            }

            // 分割比較
            int a0Cnt = 0, a1Cnt = 0;
            for (int i = 0; i < n; i++)
            {
                if (assign[i] == 0) a0Cnt++; else a1Cnt++;
            }
            // Each side needs at least two members, so a lone outlier never becomes its own
            // instance.
            if (a0Cnt < 2 || a1Cnt < 2) return false;

            float sep = (c0 - c1).Length();
            if (sep < 1e-4f) return false;

            var ca = new List<Vector3>(a0Cnt);
            var cb = new List<Vector3>(a1Cnt);
            for (int i = 0; i < n; i++)
            {
                if (assign[i] == 0) ca.Add(src.Centers[i]);
                else cb.Add(src.Centers[i]);
            }

            float rmsA = RmsRadius(ca, c0);
            float rmsB = RmsRadius(cb, c1);
            // ClipMinMargin sets the smallest divisor, so very tight groups cannot inflate the
            // ratio. Example: sep 10 with RMS radii 2 and 3 gives 10/3 ≈ 3.33, which passes the
            // 1.35 threshold (provided ClipMinMargin is at most 3).
            float minRms = Math.Max(ClipMinMargin, Math.Max(rmsA, rmsB));

            // 分離度が小さい場合は再分割しない。
            if (sep / minRms < 1.35f)
            {
                return false;
            }

            // キー集合の判定。
            // 両側のキー集合が十分に重なる（同一構成の繰り返し）場合のみ再分割する。
            var setA = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var setB = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            BuildKeySets(src.RelKeys, assign, 0, setA);
            BuildKeySets(src.RelKeys, assign, 1, setB);

            int inter = IntersectCount(setA, setB);
            int uni = setA.Count + setB.Count - inter;
            // With two empty sets the union is 0 and jaccard is 1, but containment below is then
            // 0, so the split is still refused. Example: A={x,y,z}, B={x,y} gives inter 2, union
            // 3, jaccard 0.67 and containment 2/2 = 1, so the split is allowed.
            float jaccard = (uni <= 0) ? 1f : (float)inter / uni;

            // containment = inter / min(|A|,|B|)
            float containment = 0f;
            {
                int minN = Math.Min(setA.Count, setB.Count);
                containment = (minN <= 0) ? 0f : (float)inter / minN;
            }

            if (containment < 0.80f || jaccard < 0.30f)
            {
                return false;
            }

            // Members are copied in source order, so pid-ordered input gives pid-ordered halves.
            for (int i = 0; i < n; i++)
            {
                if (assign[i] == 0)
                {
                    a.Pids.Add(src.Pids[i]);
                    a.Centers.Add(src.Centers[i]);
                    a.RelKeys.Add(src.RelKeys[i]);
                }
                else
                {
                    b.Pids.Add(src.Pids[i]);
                    b.Centers.Add(src.Centers[i]);
                    b.RelKeys.Add(src.RelKeys[i]);
                }
            }

            return a.Pids.Count > 0 && b.Pids.Count > 0;
        }
        /// <summary>
        /// Repeatedly bisects the largest unlocked cluster until maxInstances clusters exist or
        /// none can be split. Each pass either adds a cluster or locks one, so the loop ends.
        /// </summary>
        private static List<Cluster> SplitIntoInstances(Cluster src, int maxInstances)
        {
            var outList = new List<Cluster> { src };

            while (outList.Count < maxInstances)
            {
                // 最大（未ロック）cluster を 2-means 分割
                int bestIdx = -1;
                // bestCount starts at 0, so empty clusters are never chosen.
                int bestCount = 0;
                for (int i = 0; i < outList.Count; i++)
                {
                    if (outList[i].Locked) continue;
                    int cnt = outList[i].Pids.Count;
                    if (cnt > bestCount) { bestCount = cnt; bestIdx = i; }
                }
                if (bestIdx < 0) break;

                var cur = outList[bestIdx];
                if (!TryBinarySplitByKMeans(cur, out var a, out var b))
                {
                    // A cluster that fails to split is locked so it is not retried. It is written
                    // back into the list before the next pass.
                    cur.Locked = true;
                    outList[bestIdx] = cur;
                    continue;
                }
                outList[bestIdx] = a;
                outList.Add(b);
            }

            // pid順で安定化（Pidが無い場合は末尾）
            outList.Sort((x, y) =>
            {
                // Sorting by lowest pid fixes the instance numbering; empty clusters sort last.
                int xm = (x.Pids.Count > 0) ? x.Pids.Min() : int.MaxValue;
                int ym = (y.Pids.Count > 0) ? y.Pids.Min() : int.MaxValue;
                return xm.CompareTo(ym);
            });

            return outList;
        }

        /// <summary>
        /// Works from names alone, before any geometry exists. Each part joins one bucket for every
        /// folder level on its path, so a part three levels deep belongs to two buckets.
        /// </summary>
        private PartsTreePreMeshBuildResult BuildPartsTreePreMeshModel(string[] partNames, int partCount, string baseName)
        {
            var sw = Stopwatch.StartNew();
            var segsByPid = new string[partCount][];
            var buckets = new Dictionary<string, TreeBucketPreMesh>(StringComparer.OrdinalIgnoreCase);
            var bucketBase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (int pid = 0; pid < partCount; pid++)
            {
                string labelFull = MakePartLabelFull(partNames, pid);
                var segs = SplitPartPathSegments(labelFull);
                segs = NormalizeSegmentsForTree(segs, baseName);
                if (segs.Length == 0)
                {
                    string nm = MakePartLabel(partNames, pid);
                    // Blank names and the default "Part NNNN" form both use the unnamed-leaf
                    // fallback.
                    if (string.IsNullOrWhiteSpace(nm) || nm == $"Part {pid:D4}") nm = GetUnnamedTreeLeafFallback(pid, baseName, partCount);
                    segs = new[] { nm };
                }
                segsByPid[pid] = segs;

                // Stops before the last segment, so the leaf name itself never forms a bucket.
                for (int level = 0; level < segs.Length - 1; level++)
                {
                    string parentKey = "";
                    if (level > 0)
                    {
                        var prefix = new string[level];
                        for (int k = 0; k < level; k++) prefix[k] = CanonSegKey(segs[k]);
                        parentKey = string.Join("/", prefix);
                    }

                    string segKey = CanonSegKey(segs[level]);
                    // Segments whose canonical key is blank are left out of bucketing.
                    if (string.IsNullOrWhiteSpace(segKey)) continue;

                    string bucketKey = MakeBucketKey(parentKey, segKey);
                    if (!buckets.TryGetValue(bucketKey, out var bucket))
                    {
                        bucket = new TreeBucketPreMesh();
                        buckets[bucketKey] = bucket;
                    }

                    string relKey;
                    // Example: segs ["assem", "sub(2)", "bolt"]. At level 0 the bucket key is "" +
                    // U+001F + "assem" and relKey is "sub/bolt". At level 1 the parent key is
                    // "assem", the segment key is "sub" and relKey is "bolt".
                    if (level + 1 < segs.Length)
                    {
                        var rest = new string[segs.Length - (level + 1)];
                        for (int k = level + 1; k < segs.Length; k++) rest[k - (level + 1)] = CanonSegKey(segs[k]);
                        relKey = string.Join("/", rest);
                    }
                    else
                    {
                        relKey = "(leaf)";
                    }

                    bucket.Pids.Add(pid);
                    bucket.RelKeys.Add(relKey);
                    // The first segment key seen for a bucket becomes its display base name.
                    if (!bucketBase.ContainsKey(bucketKey)) bucketBase[bucketKey] = segKey;
                }
            }

            sw.Stop();
            return new PartsTreePreMeshBuildResult
            {
                Model = new PartsTreePreMeshModel
                {
                    BaseName = StripTreeDisplaySuffix(baseName),
                    SegsByPid = segsByPid,
                    Buckets = buckets,
                    BucketBaseName = bucketBase
                },
                ElapsedMs = sw.ElapsedMilliseconds
            };
        }

        private PartsTreeFinalModel FinalizePartsTreeModelPostMesh(MeshParts mp, PartsTreePreMeshModel preMesh)
        {
            // branchSplit maps each split bucket to a pid-to-instance index; bucketInstanceCounts
            // holds 1 for every bucket that is not split.
            var branchSplit = new Dictionary<string, Dictionary<int, int>>(StringComparer.OrdinalIgnoreCase);
            var bucketInstanceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in preMesh.Buckets)
            {
                string bucketKey = kv.Key;
                var bucket = kv.Value;
                // Buckets with fewer than 4 parts skip clustering, which matches the minimum in
                // TryBinarySplitByKMeans.
                if (bucket.Pids.Count < 4)
                {
                    bucketInstanceCounts[bucketKey] = 1;
                    continue;
                }

                var cluster = new Cluster();
                for (int k = 0; k < bucket.Pids.Count; k++)
                {
                    int pid = bucket.Pids[k];
                    cluster.Pids.Add(pid);
                    // Centers are read from mp by pid, so every pid in the pre-mesh model must
                    // exist in mp.Parts.
                    cluster.Centers.Add(mp.Parts[pid].Center);
                    cluster.RelKeys.Add(bucket.RelKeys[k]);
                }

                // Orders members by pid, so the seed choice and the instance numbering do not
                // depend on bucket insertion order.
                var order = cluster.Pids.Select((pid, idx) => new { pid, idx }).OrderBy(x => x.pid).ToArray();
                var ordered = new Cluster();
                for (int k = 0; k < order.Length; k++)
                {
                    ordered.Pids.Add(cluster.Pids[order[k].idx]);
                    ordered.Centers.Add(cluster.Centers[order[k].idx]);
                    ordered.RelKeys.Add(cluster.RelKeys[order[k].idx]);
                }

                // At most 12 instances per bucket.
                var insts = SplitIntoInstances(ordered, 12);
                int instCount = insts.Count;
                if (instCount <= 1)
                {
                    bucketInstanceCounts[bucketKey] = 1;
                    continue;
                }

                bucketInstanceCounts[bucketKey] = instCount;
                var pidToInstance = new Dictionary<int, int>();
                for (int instIdx = 0; instIdx < instCount; instIdx++)
                {
                    var inst = insts[instIdx];
                    for (int k = 0; k < inst.Pids.Count; k++)
                    {
                        pidToInstance[inst.Pids[k]] = instIdx;
                    }
                }
                branchSplit[bucketKey] = pidToInstance;
            }

            // Second pass: rewrites every non-leaf segment of each part. Unsplit buckets show the
            // canonical key, so "stripper#1" becomes "stripper". Split buckets show the base name,
            // with " (n)" added from the second instance on. For three instances that gives
            // "stripper", "stripper (2)" and "stripper (3)".
            string[][] finalSegsByPid = new string[mp.PartCount][];
            string[] tooltipsByPid = new string[mp.PartCount];

            for (int pid = 0; pid < mp.PartCount; pid++)
            {
                PartRange pr = mp.Parts[pid];
                var initialSegs = preMesh.SegsByPid[pid] ?? Array.Empty<string>();
                if (initialSegs.Length == 0) initialSegs = new[] { $"Part {pid:D4}" };
                var finalSegs = (string[])initialSegs.Clone();

                for (int level = 0; level < finalSegs.Length - 1; level++)
                {
                    string parentKey = "";
                    if (level > 0)
                    {
                        var prefixInit = new string[level];
                        // Parent keys are built from the initial segments, not the rewritten ones,
                        // so they match the keys created in the pre-mesh pass.
                        for (int k = 0; k < level; k++) prefixInit[k] = CanonSegKey(initialSegs[k]);
                        parentKey = string.Join("/", prefixInit);
                    }

                    string segKey = CanonSegKey(initialSegs[level]);
                    if (string.IsNullOrWhiteSpace(segKey)) continue;

                    string bucketKeyInit = MakeBucketKey(parentKey, segKey);
                    if (!bucketInstanceCounts.TryGetValue(bucketKeyInit, out int instCount) || instCount <= 1)
                    {
                        finalSegs[level] = segKey;
                        continue;
                    }

                    // A pid missing from the instance map falls into instance 0.
                    int instIdx = 0;
                    if (branchSplit.TryGetValue(bucketKeyInit, out var pidToInstance) && pidToInstance.TryGetValue(pid, out int found))
                    {
                        instIdx = found;
                    }
                    string nodeBase = preMesh.BucketBaseName.TryGetValue(bucketKeyInit, out var baseKey) && !string.IsNullOrWhiteSpace(baseKey)
                        ? baseKey
                        : segKey;
                    finalSegs[level] = (instIdx <= 0) ? nodeBase : $"{nodeBase} ({instIdx + 1})";
                }

                finalSegsByPid[pid] = finalSegs;

                try
                {
                    // The tooltip label comes from the instance overload, which reads _meshParts
                    // or _partNamesCatalog rather than mp. Any exception leaves an empty tooltip.
                    string full = MakePartLabelFull(pid);
                    tooltipsByPid[pid] =
                        $"{full}\n" +
                        $"vtx={pr.VertexCount}\n" +
                        $"center=({pr.Center.X:0.###},{pr.Center.Y:0.###},{pr.Center.Z:0.###})";
                }
                catch
                {
                    tooltipsByPid[pid] = "";
                }
            }

            return new PartsTreeFinalModel
            {
                BaseName = StripTreeDisplaySuffix(preMesh.BaseName),
                FinalSegsByPid = finalSegsByPid,
                TooltipsByPid = tooltipsByPid
            };
        }

        private void ApplyFinalPartsTreeModelToControl(MeshParts mp, PartsTreeFinalModel finalModel)
        {
            // Folder nodes carry Tag -1 and leaf nodes carry their pid. Other code uses this to
            // tell them apart.
            var root = new TreeNode(MakePartsRootLabel(finalModel.BaseName, mp.PartCount)) { Tag = -1 };
            var nodes = new TreeNode[mp.PartCount];
            // Folder nodes are keyed by their "/"-joined display path without regard to case, and
            // "" maps to the root. Instances named "x" and "x (2)" therefore become separate
            // folders.
            var nodeMap = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase) { [""] = root };

            for (int pid = 0; pid < mp.PartCount; pid++)
            {
                string[] segs = finalModel.FinalSegsByPid[pid] ?? Array.Empty<string>();
                if (segs.Length == 0) segs = new[] { $"Part {pid:D4}" };

                TreeNode cur = root;
                string curKey = "";
                for (int s = 0; s < segs.Length - 1; s++)
                {
                    string seg = segs[s];
                    // Blank segments are skipped, which shortens that part's folder path rather
                    // than creating an unnamed folder.
                    if (string.IsNullOrWhiteSpace(seg)) continue;
                    string key = curKey.Length == 0 ? seg : curKey + "/" + seg;
                    if (!nodeMap.TryGetValue(key, out var next) || next == null)
                    {
                        next = new TreeNode(seg) { Tag = -1 };
                        cur.Nodes.Add(next);
                        nodeMap[key] = next;
                    }
                    cur = next;
                    curKey = key;
                }

                string leaf = segs[segs.Length - 1];
                if (string.IsNullOrWhiteSpace(leaf)) leaf = $"Part {pid:D4}";

                // Two spaces and the zero-padded pid are added after the leaf text, so leaves with
                // the same name stay distinguishable.
                var leafNode = new TreeNode($"{leaf}  [{pid:D4}]") { Tag = pid };
                try { leafNode.ToolTipText = finalModel.TooltipsByPid[pid] ?? ""; } catch { }
                cur.Nodes.Add(leafNode);
                nodes[pid] = leafNode;
            }

            StripSingleIntermediateRootNode(root);
            root.Expand();
            _treeParts.Nodes.Add(root);
            _partsRootNode = root;
            // _partNodesById is indexed by pid; SelectPartsTreeNode later uses it for direct
            // lookup.
            _partNodesById = nodes;
            UpdatePartsTreeEnabledState();
            _treeParts.SelectedNode = root;
            _focusedPartId = -1;
            _focusedPartIds = Array.Empty<int>();
        }

        /// <summary>
        /// Rebuilds the tree from scratch inside BeginUpdate and EndUpdate. _syncPartsTree stays
        /// true for the whole rebuild and is cleared in finally. Returns the pre-mesh and post-mesh
        /// build times, or None for the placeholder states.
        /// </summary>
        private PartsTreeBuildTimings RefreshPartsTree(PartsTreePreMeshModel preMeshModel = null, long preMeshMsOverride = -1L)
        {
            if (_treeParts == null) return PartsTreeBuildTimings.None;
            _syncPartsTree = true;
            try
            {
                _treeParts.BeginUpdate();
                _treeParts.Nodes.Clear();
                _partsRootNode = null;
                _partNodesById = null;

                // During a fast first draw, before any part data is ready, a disabled "Loading
                // parts..." node is shown.
                if (_isFastFirstDraw && !_partsReady && !_partsListReady)
                {
                    var loading = new TreeNode("Loading parts...")
                    {
                        Tag = -1
                    };
                    _treeParts.Nodes.Add(loading);
                    _treeParts.SelectedNode = loading;
                    _focusedPartId = -1;
                    _focusedPartIds = Array.Empty<int>();
                    _treeParts.Enabled = false;
                    return PartsTreeBuildTimings.None;
                }
                // If names are ready but the mesh is not, the tree is built from names alone.
                if ((_meshParts == null || _meshParts.PartCount <= 0) && _partsListReady && _partNamesCatalog != null && _partNamesCatalog.Length > 0)
                {
                    BuildPartsTreeFromNamesOnly();
                    return PartsTreeBuildTimings.None;
                }
                if (_meshParts == null || _meshParts.PartCount <= 0)
                {
                    var empty = new TreeNode("No parts")
                    {
                        Tag = -1
                    };
                    _treeParts.Nodes.Add(empty);
                    _treeParts.SelectedNode = empty;
                    _focusedPartId = -1;
                    _focusedPartIds = Array.Empty<int>();
                    UpdatePartsTreeEnabledState();
                    return PartsTreeBuildTimings.None;
                }

                // The base name is the loaded file name without its extension, or "assembly" when
                // there is no path or Path throws.
                string baseName = "assembly";
                try
                {
                    if (!string.IsNullOrWhiteSpace(_loadedPath)) baseName = Path.GetFileNameWithoutExtension(_loadedPath);
                }
                catch
                {
                }

                MeshParts mp = _meshParts;
                long preMeshMs = preMeshMsOverride;
                // A supplied pre-mesh model is reused only if it covers exactly mp.PartCount
                // parts. Otherwise it is rebuilt and its own time is reported.
                if (preMeshModel == null || preMeshModel.SegsByPid.Length != mp.PartCount)
                {
                    var pre = BuildPartsTreePreMeshModel(mp.PartNames ?? _partNamesCatalog, mp.PartCount, baseName);
                    preMeshModel = pre.Model;
                    preMeshMs = pre.ElapsedMs;
                }

                var postSw = Stopwatch.StartNew();
                var finalModel = FinalizePartsTreeModelPostMesh(mp, preMeshModel);
                postSw.Stop();
                ApplyFinalPartsTreeModelToControl(mp, finalModel);
                return new PartsTreeBuildTimings(preMeshMs, postSw.ElapsedMilliseconds);
            }
            finally
            {
                try { _treeParts.EndUpdate(); } catch { }
                _syncPartsTree = false;
            }
        }

        /// <summary>
        /// A leaf gives its single pid. A folder or the root gives every descendant pid in
        /// depth-first tree order, keeping the first occurrence of each. A folder with no parts
        /// gives an empty array.
        /// </summary>
        private int[] GetSelectedPartIdsFromTree()
        {
            if (_treeParts == null) return Array.Empty<int>();
            TreeNode n = _treeParts.SelectedNode;
            if (n == null) return Array.Empty<int>();

            if (n.Tag is int pid && pid >= 0) return new[] { pid };

            var list = new List<int>();
            CollectPartIds(n, list);
            var dedup = new HashSet<int>();
            var outList = new List<int>(list.Count);
            foreach (int id in list)
            {
                if (dedup.Add(id)) outList.Add(id);
            }
            return outList.ToArray();
        }

        /// <summary>
        /// Uses the same segment pipeline as the pre-mesh pass but adds no instance numbering. Its
        /// fallback uses the export leaf name, or the underscore form "Part_0007".
        /// </summary>
        private string[] GetPartSegmentsForTree(int partId, string baseName)
        {
            var labelFull = MakePartLabelFull(partId);
            var segs = SplitPartPathSegments(labelFull);
            segs = NormalizeSegmentsForTree(segs, baseName);
            if (segs.Length == 0)
            {
                string leaf = GetExportDisplayLeafName(partId);
                segs = new[] { string.IsNullOrWhiteSpace(leaf) ? $"Part_{partId:D4}" : leaf };
            }
            return segs;
        }

        private static bool StartsWithSegments(string[] segs, string[] prefix)
        {
            // An empty prefix matches every path. Segments are compared by canonical key, so
            // "sub(2)" matches "SUB".
            if (prefix.Length == 0) return true;
            if (segs.Length < prefix.Length) return false;

            for (int i = 0; i < prefix.Length; i++)
            {
                string a = CanonSegKey(segs[i]);
                string b = CanonSegKey(prefix[i]);
                if (!string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
        /// <summary>
        /// Depth-first pre-order walk. The root itself is not checked, only its descendants.
        /// </summary>
        private static void CollectPartIds(TreeNode node, List<int> list)
        {
            foreach (TreeNode child in node.Nodes)
            {
                // NOTE: parts tree nodes use int Tag, where -1 means folder.
                // We only collect concrete part ids (>=0).
                if (child.Tag is int pid && pid >= 0) list.Add(pid);
                if (child.Nodes != null && child.Nodes.Count > 0) CollectPartIds(child, list);
            }
        }

        /// <summary>
        /// Returns the canonical folder path from just below the root down to the selected folder.
        /// It returns an empty array when nothing is selected or when the root or a leaf is
        /// selected.
        /// </summary>
        private string[] GetSelectedNodeSegmentsForRestore()
        {
            if (_treeParts == null) return Array.Empty<string>();
            TreeNode n = _treeParts.SelectedNode;
            if (n == null) return Array.Empty<string>();
            if (object.ReferenceEquals(n, _partsRootNode)) return Array.Empty<string>();
            if (n.Tag is int pid && pid >= 0) return Array.Empty<string>();

            var segs = new List<string>();
            TreeNode cur = n;
            while (cur != null && !object.ReferenceEquals(cur, _partsRootNode))
            {
                // skip leaf nodes
                if (cur.Tag is int tagPid && tagPid >= 0)
                {
                    cur = cur.Parent;
                    continue;
                }
                // Canonical keys drop instance suffixes, so "stripper (2)" is recorded as
                // "stripper".
                string t = CanonSegKey(cur.Text);
                if (!string.IsNullOrWhiteSpace(t)) segs.Add(t);
                cur = cur.Parent;
            }
            segs.Reverse();
            return segs.ToArray();
        }

        /// <summary>
        /// A part id takes precedence. Otherwise the saved folder path is walked from the root, and
        /// if any step has no match the root is selected.
        /// </summary>
        private void RestorePartsTreeSelection(int selectedPartId, string[] selectedNodeSegments)
        {
            if (_treeParts == null) return;

            if (selectedPartId >= 0)
            {
                SelectPartsTreeNode(selectedPartId, true);
                return;
            }

            if (selectedNodeSegments != null && selectedNodeSegments.Length > 0 && _partsRootNode != null)
            {
                TreeNode cur = _partsRootNode;
                bool ok = true;
                for (int i = 0; i < selectedNodeSegments.Length; i++)
                {
                    string want = CanonSegKey(selectedNodeSegments[i]);
                    TreeNode next = null;
                    // Leaves are skipped. Because instance folders share a canonical key, the
                    // first matching child in node order is taken.
                    foreach (TreeNode ch in cur.Nodes)
                    {
                        // skip leaf nodes when walking folders
                        if (ch.Tag is int pid0 && pid0 >= 0) continue;
                        if (string.Equals(CanonSegKey(ch.Text), want, StringComparison.OrdinalIgnoreCase))
                        {
                            next = ch;
                            break;
                        }
                    }
                    if (next == null)
                    {
                        ok = false;
                        break;
                    }
                    cur = next;
                }

                if (ok)
                {
                    // The flag is raised only around the programmatic selection change and lowered
                    // again in finally.
                    _syncPartsTree = true;
                    try { _treeParts.SelectedNode = cur; _treeParts.SelectedNode?.EnsureVisible(); }
                    finally { _syncPartsTree = false; }
                    return;
                }
            }

            SelectPartsTreeNode(-1, true);
        }

        /// <summary>
        /// A negative id selects the root. A valid id selects its leaf, or the root if that slot
        /// has no node. An id beyond the array leaves the selection as it was.
        /// </summary>
        private void SelectPartsTreeNode(int partId, bool suppressSolo)
        {
            if (_treeParts == null) return;
            _syncPartsTree = true;
            try
            {
                if (partId < 0)
                {
                    if (_partsRootNode != null) _treeParts.SelectedNode = _partsRootNode;
                }
                else if (_partNodesById != null && partId >= 0 && partId < _partNodesById.Length)
                {
                    var n = _partNodesById[partId];
                    if (n != null) _treeParts.SelectedNode = n;
                    else if (_partsRootNode != null) _treeParts.SelectedNode = _partsRootNode;
                }
                try { _treeParts.SelectedNode?.EnsureVisible(); } catch { }
            }
            finally
            {
                _syncPartsTree = false;
            }

            // NOTE: SelectedNode can be programmatically updated while already selected (e.g. root re-selection),
            // so do not gate on an "is changed" flag.
            if (!suppressSolo) OnPartsTreeSelectionChanged();
        }

    }
}
