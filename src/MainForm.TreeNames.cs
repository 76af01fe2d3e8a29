using System.Text;
using System.Text.RegularExpressions;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        // Part names from StepBridgeNative are full paths, root assembly first, '/'-separated:
        // "BracketAssy/BlockSub/Block". Unnamed parts come back as "".

        /// <summary>CAD file extensions at the end of a name, e.g. "bracket.stp" or "Block.SLDPRT".</summary>
        private static readonly Regex s_cadExtensions = new(
            @"(\.(step|stp|p21|igs|iges|stl|sldprt|sldasm|prt|asm|ipt|iam|catpart|catproduct|par|psm|x_t|x_b))+$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>What the tree adds to names: the root's " (4 parts)" and a leaf's "  [0007]".</summary>
        private static readonly Regex s_treeDisplaySuffix = new(
            @"(\s*\(\s*\d+\s*(parts?|部品)\s*\)|\s+\[\d{4,}\])\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Names that say nothing about the part: OpenCascade's default product name, STEP
        /// instance ids such as "NAUO12", the tree's own "Part 0007", and NONE/UNKNOWN/UNNAMED.
        /// </summary>
        private static readonly Regex s_placeholderPartName = new(
            @"^(open\s*cascade\s+step\s+translator\b.*|nauo[\s_-]*\d+|part[\s_]\d{4,}|none|unknown|unnamed|noname)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Control characters (line breaks, tabs, NUL) become spaces; the ends are trimmed. Null gives "".</summary>
        private static string CleanForTree(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(char.IsControl(c) ? ' ' : c);
            return sb.ToString().Trim();
        }

        private static string TrimCadExtensions(string s)
        {
            return s_cadExtensions.Replace(s ?? "", "");
        }

        private static string StripTreeDisplaySuffix(string s)
        {
            return s_treeDisplaySuffix.Replace(s ?? "", "");
        }

        private static bool IsPlaceholderPartNameForDisplay(string s)
        {
            return !string.IsNullOrWhiteSpace(s) && s_placeholderPartName.IsMatch(s.Trim());
        }

        /// <summary>The last path segment of a full part name, or "" when it is empty or a placeholder.</summary>
        private static string LeafFromFullName(string s)
        {
            string[] segs = SplitPartPathSegments(s);
            if (segs.Length == 0) return "";
            string leaf = segs[segs.Length - 1];
            return IsPlaceholderPartNameForDisplay(leaf) ? "" : leaf;
        }

        private static string GetPartNameOrEmpty(string[] partNames, int partId)
        {
            if (partNames == null || partId < 0 || partId >= partNames.Length) return "";
            return partNames[partId] ?? "";
        }

        /// <summary>The cleaned, non-empty '/'-separated segments of a full part name, root first.</summary>
        private static string[] SplitPartPathSegments(string labelFull)
        {
            if (string.IsNullOrWhiteSpace(labelFull)) return Array.Empty<string>();
            return labelFull.Split('/')
                .Select(CleanForTree)
                .Where(seg => seg.Length > 0)
                .ToArray();
        }

        /// <summary>
        /// Leaf name for a part without a usable name: the model's file name for a one-part model
        /// ("plain-box"), else the file name with the part id ("bracket_0002").
        /// </summary>
        private static string GetUnnamedTreeLeafFallback(int partId, string baseName, int partCount)
        {
            string name = StripTreeDisplaySuffix(TrimCadExtensions(CleanForTree(baseName)));
            if (string.IsNullOrWhiteSpace(name)) return $"Part {partId:D4}";
            return partCount <= 1 ? name : $"{name}_{partId:D4}";
        }

        private string MakePartsRootLabel(string baseName, int partCount)
        {
            string name = string.IsNullOrWhiteSpace(baseName) ? "assembly" : baseName;
            return UiText($"{name} ({partCount} 部品)", $"{name} ({partCount} parts)");
        }

        /// <summary>
        /// The tree from the part-name catalog alone, before any part mesh exists: the same
        /// folders and "name  [0007]" leaves as the final tree, without the spatial split of
        /// repeated sub-assemblies (that needs part centres). Called by RefreshPartsTree inside its
        /// BeginUpdate, with the tree already cleared.
        /// </summary>
        private void BuildPartsTreeFromNamesOnly()
        {
            string[] names = _partNamesCatalog ?? Array.Empty<string>();
            string baseName = "assembly";
            try
            {
                if (!string.IsNullOrWhiteSpace(_loadedPath)) baseName = Path.GetFileNameWithoutExtension(_loadedPath);
            }
            catch
            {
            }

            PartsTreePreMeshModel model = BuildPartsTreePreMeshModel(names, names.Length, baseName).Model;
            var root = new TreeNode(MakePartsRootLabel(model.BaseName, names.Length)) { Tag = -1 };
            var nodes = new TreeNode[names.Length];
            var nodeMap = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase) { [""] = root };

            for (int pid = 0; pid < names.Length; pid++)
            {
                string[] segs = model.SegsByPid[pid] ?? Array.Empty<string>();
                if (segs.Length == 0) segs = new[] { $"Part {pid:D4}" };

                TreeNode cur = root;
                string curKey = "";
                for (int s = 0; s < segs.Length - 1; s++)
                {
                    // Folders show the canonical key, as unsplit folders do in the final tree.
                    string seg = CanonSegKey(segs[s]);
                    if (string.IsNullOrWhiteSpace(seg)) continue;
                    string key = curKey.Length == 0 ? seg : curKey + "/" + seg;
                    if (!nodeMap.TryGetValue(key, out var next))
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
                var leafNode = new TreeNode($"{leaf}  [{pid:D4}]") { Tag = pid, ToolTipText = MakePartLabelFull(names, pid) };
                cur.Nodes.Add(leafNode);
                nodes[pid] = leafNode;
            }

            StripSingleIntermediateRootNode(root);
            root.Expand();
            _treeParts.Nodes.Add(root);
            _partsRootNode = root;
            _partNodesById = nodes;
            UpdatePartsTreeEnabledState();
            _treeParts.SelectedNode = root;
            _focusedPartId = -1;
            _focusedPartIds = Array.Empty<int>();
        }
    }
}
