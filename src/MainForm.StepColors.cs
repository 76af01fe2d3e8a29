/*
 * Keeps part-weight profile entries in step with the current parts list and parts tree, turns
 * configured weights into status-bar text, and controls how STEP colors from the model are shown.
 * Weight entries point at parts by index and name, and at groups by a slash-joined key built from
 * the tree path. Those keys are resolved back to tree nodes through the same canonical segment
 * form. For colors, menu and context-menu commands change the shared set of disabled part ids, and
 * ApplyStepColorStateToView then rebuilds the effective face and part color arrays, sends them to
 * the DirectX view and refreshes menu state. The _syncStepColorUi flag is set around code that
 * changes the checkbox, so that its CheckedChanged handler does not run the toggle again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Repairs profile entries after the part list may have changed. Group entries get their
        /// display name rebuilt from the tree node their key resolves to. Part entries whose stored
        /// index no longer matches their stored name are moved to the index that now has that name.
        /// For example, if PartId is 3 and PartName is "A/B", but index 3 is now labelled "A/C" and
        /// "A/B" sits at index 5, PartId becomes 5. The profile is persisted once, at the end, and
        /// only if some entry changed.
        /// </summary>
        private void ReconcilePartWeightEntriesWithCurrentParts(PartWeightProfile profile)
        {
            if (profile == null || profile.Entries.Count <= 0)
            {
                return;
            }

            // Part names from the loaded mesh are preferred, and the catalog is used when no mesh
            // parts exist.
            string[] partNames = _meshParts?.PartNames ?? _partNamesCatalog;
            Dictionary<string, int> partIdsByFullName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (partNames != null && partNames.Length > 0)
            {
                for (int i = 0; i < partNames.Length; i++)
                {
                    string canonical = MakePartLabelFull(partNames, i);
                    if (!string.IsNullOrWhiteSpace(canonical))
                    {
                        // When two indices produce the same label, the later index overwrites the
                        // earlier one, so remapping picks the last match.
                        partIdsByFullName[canonical] = i;
                    }
                }
            }

            bool changed = false;
            for (int i = 0; i < profile.Entries.Count; i++)
            {
                PartWeightEntry entry = profile.Entries[i];
                if (entry == null)
                {
                    continue;
                }

                // Group entries are found by tree key, not by part index. When the key no longer
                // resolves to a node, the entry is left unchanged.
                if (entry.TargetKind == PartWeightTargetKind.Group)
                {
                    TreeNode node = FindPartsTreeGroupNodeByKey(entry.GroupKey);
                    if (node != null)
                    {
                        string canonicalName = BuildGroupWeightDisplayName(node);
                        if (!string.Equals(entry.GroupName, canonicalName, StringComparison.OrdinalIgnoreCase))
                        {
                            entry.GroupName = canonicalName;
                            changed = true;
                        }
                    }

                    continue;
                }

                // Without any part names, part entries cannot be checked, so they keep their
                // stored ids.
                if (partNames == null || partNames.Length <= 0)
                {
                    continue;
                }

                // The id counts as valid only when it is in range and the full label at that index
                // equals the stored name, ignoring case.
                bool idMatchesName =
                    entry.PartId >= 0 &&
                    entry.PartId < partNames.Length &&
                    string.Equals(MakePartLabelFull(partNames, entry.PartId), entry.PartName, StringComparison.OrdinalIgnoreCase);

                if (idMatchesName)
                {
                    continue;
                }

                // A remap happens only when the stored name still exists under a different index.
                // Entries whose name is gone keep their old id.
                if (!string.IsNullOrWhiteSpace(entry.PartName) &&
                    partIdsByFullName.TryGetValue(entry.PartName, out int remappedPartId) &&
                    remappedPartId != entry.PartId)
                {
                    Log($"[PartWeight] remap part '{entry.PartName}' {entry.PartId} -> {remappedPartId}");
                    entry.PartId = remappedPartId;
                    changed = true;
                }
            }

            if (changed)
            {
                PersistPartWeightProfile();
            }
        }

        /// <summary>
        /// Builds a group's profile key by joining the canonical segments with "/". For example,
        /// segments Asm and Sub give "Asm/Sub". A null node or the root node gives an empty string.
        /// FindPartsTreeGroupNodeByKey splits on the same separator to find the node again.
        /// </summary>
        private string GetGroupWeightKey(TreeNode node)
        {
            string[] segments = GetGroupWeightSegments(node);
            return segments.Length == 0 ? string.Empty : string.Join("/", segments);
        }

        /// <summary>
        /// Walks from the node up toward the root and collects the canonical text of each group
        /// node. The list is reversed at the end, so the segment nearest the root comes first.
        /// Segments that are blank after canonicalization are dropped, and the root itself is never
        /// included.
        /// </summary>
        private string[] GetGroupWeightSegments(TreeNode node)
        {
            if (node == null || node == _partsRootNode)
            {
                return Array.Empty<string>();
            }

            List<string> stack = new List<string>();
            TreeNode current = node;
            while (current != null && current != _partsRootNode)
            {
                // Part nodes carry a non-negative part id in Tag and are skipped. As a result, a
                // part node's segments are those of the groups that contain it.
                if (current.Tag is int tagPartId && tagPartId >= 0)
                {
                    current = current.Parent;
                    continue;
                }

                string cleaned = CanonSegKey(current.Text);
                if (!string.IsNullOrWhiteSpace(cleaned))
                {
                    stack.Add(cleaned);
                }

                current = current.Parent;
            }

            stack.Reverse();
            return stack.ToArray();
        }

        /// <summary>
        /// Builds a readable group path using the same upward walk as GetGroupWeightSegments, but
        /// with tree-cleaned text joined by " / ". When the node is null or no named group lies
        /// above it, the localized Subassembly label is returned instead.
        /// </summary>
        private string BuildGroupWeightDisplayName(TreeNode node)
        {
            if (node == null)
            {
                return UiText("中間アセンブリ", "Subassembly");
            }

            List<string> parts = new List<string>();
            TreeNode current = node;
            while (current != null && current != _partsRootNode)
            {
                if (current.Tag is int tagPartId && tagPartId >= 0)
                {
                    current = current.Parent;
                    continue;
                }

                string cleaned = CleanForTree(current.Text);
                if (!string.IsNullOrWhiteSpace(cleaned))
                {
                    parts.Add(cleaned);
                }

                current = current.Parent;
            }

            parts.Reverse();
            return parts.Count == 0
                ? UiText("中間アセンブリ", "Subassembly")
                : string.Join(" / ", parts);
        }

        /// <summary>
        /// Resolves a group key by walking down from the root one segment at a time. At each level
        /// it takes the first non-part child whose canonical text matches the segment, ignoring
        /// case. It returns null as soon as any segment has no match, and also when there is no
        /// tree.
        /// </summary>
        private TreeNode FindPartsTreeGroupNodeByKey(string groupKey)
        {
            if (string.IsNullOrWhiteSpace(groupKey) || _partsRootNode == null)
            {
                return null;
            }

            // Empty entries are removed, so "A//B" and "/A/B" resolve the same way as "A/B".
            string[] segments = groupKey.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return null;
            }

            TreeNode current = _partsRootNode;
            for (int i = 0; i < segments.Length; i++)
            {
                string canonicalSegment = CanonSegKey(segments[i]);
                TreeNode matched = null;

                foreach (TreeNode child in current.Nodes)
                {
                    if (child.Tag is int childPartId && childPartId >= 0)
                    {
                        continue;
                    }

                    if (string.Equals(CanonSegKey(child.Text), canonicalSegment, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = child;
                        break;
                    }
                }

                if (matched == null)
                {
                    return null;
                }

                current = matched;
            }

            return current;
        }

        /// <summary>
        /// The suffix is refreshed before the prefix is set, so the status is applied with current
        /// weight totals.
        /// </summary>
        private void SetPartWeightStatus(string prefix, PartWeightProfile profile = null)
        {
            RefreshPartWeightStatusSuffix(profile);
            SetStatus(prefix);
        }

        /// <summary>
        /// Recomputes the persistent status suffix from the configured weight total and applies it
        /// to the label. When some entries could not be computed, their count is appended.
        /// </summary>
        private void RefreshPartWeightStatusSuffix(PartWeightProfile profile = null)
        {
            // Callers may pass null to use the profile that is currently loaded.
            profile ??= _partWeightProfile;

            // With no entries, or none with a computed weight, the suffix is cleared so totals from
            // a previous model do not linger.
            if (profile == null || profile.Entries.Count <= 0)
            {
                _statusPersistentSuffix = string.Empty;
                ApplyStatusLabel();
                return;
            }

            (double totalKg, int computedCount, int unresolvedCount) result =
                ComputeConfiguredPartWeightTotal(profile);

            if (result.computedCount <= 0)
            {
                _statusPersistentSuffix = string.Empty;
                ApplyStatusLabel();
                return;
            }

            // The format 0.### drops trailing zeros. For example, 12.34567 shows as "12.346" and
            // 5.0 shows as "5".
            string suffix = UiText(
                $"設定済み合計重量 {result.totalKg:0.###} kg",
                $"Configured total {result.totalKg:0.###} kg");

            if (result.unresolvedCount > 0)
            {
                suffix += UiText(
                    $" / 未算出 {result.unresolvedCount}",
                    $" / unresolved {result.unresolvedCount}");
            }

            _statusPersistentSuffix = suffix;
            ApplyStatusLabel();
        }

        /// <summary>
        /// Runs after a model load and recomputes the weight suffix. It returns early when no file
        /// is loaded or when neither shape data nor part meshes exist.
        /// </summary>
        private async Task RefreshPartWeightStatusSuffixAfterLoadAsync()
        {
            if (string.IsNullOrWhiteSpace(_loadedPath))
            {
                return;
            }

            // 形状データまたは部品メッシュが揃っていれば、自動算出できる状態。
            if (_shape == null && _meshParts == null)
            {
                return;
            }

            PartWeightProfile profile = EnsurePartWeightProfileForCurrentModel(allowCreateIfMissing: false);
            // An empty profile still goes through RefreshPartWeightStatusSuffix so that the suffix
            // is cleared. A null profile there falls back to _partWeightProfile.
            if (profile == null || profile.Entries.Count <= 0)
            {
                RefreshPartWeightStatusSuffix(profile);
                return;
            }

            // The busy overlay is shown only when at least one part entry uses AutoMaterial mode,
            // because that is the case this code treats as needing a visible wait.
            bool showOverlay = false;
            for (int i = 0; i < profile.Entries.Count; i++)
            {
                PartWeightEntry entry = profile.Entries[i];
                if (entry.TargetKind == PartWeightTargetKind.Part && entry.Mode == PartWeightMode.AutoMaterial)
                {
                    showOverlay = true;
                    break;
                }
            }

            if (showOverlay)
            {
                SetLocalViewBusy(true, UiText("重量計算中...", "Calculating weight..."));
                // Yielding lets the message loop paint the overlay before the synchronous weight
                // computation blocks the UI thread.
                await Task.Yield();
            }

            try
            {
                RefreshPartWeightStatusSuffix(profile);
            }
            finally
            {
                // The overlay is removed in finally, so an exception in the computation cannot
                // leave the view marked busy.
                if (showOverlay)
                {
                    SetLocalViewBusy(false, null);
                }
            }
        }

        /// <summary>
        /// Adds the selected node's weight to its status text. The base text is returned unchanged
        /// when it is blank, or when the node is null or the root.
        /// </summary>
        private string AppendSelectedNodeWeightStatus(string baseText, TreeNode node)
        {
            if (string.IsNullOrWhiteSpace(baseText) || node == null || node == _partsRootNode)
            {
                return baseText;
            }

            string unresolvedLabel = UiText("重量未算出", "Weight unresolved");
            PartWeightProfile profile = _partWeightProfile;
            if (profile != null)
            {
                // Reconciling first makes sure the summary uses current part ids. It may also
                // persist the profile as a side effect.
                ReconcilePartWeightEntriesWithCurrentParts(profile);
                // A manual weight on an ancestor takes priority: the text names that ancestor and
                // no summary is computed.
                if (TryGetAncestorManualWeightLock(node, profile, out string ancestorLabel))
                {
                    return baseText + " / " + UiText(
                        "親設定あり: " + ancestorLabel,
                        "Locked by parent: " + ancestorLabel);
                }
            }
            if (profile == null)
            {
                return $"{baseText} / {unresolvedLabel}";
            }

            PartWeightSummary summary = ComputeNodeWeightSummary(node, profile, null);
            if (!summary.HasConfigured)
            {
                return $"{baseText} / {unresolvedLabel}";
            }
            // Something is configured, but nothing could be computed. The unresolved count is
            // appended only when it is positive.
            if (summary.ComputedCount <= 0)
            {
                return summary.UnresolvedCount > 0
                    ? $"{baseText} / {unresolvedLabel} / {UiText($"未算出 {summary.UnresolvedCount}", $"unresolved {summary.UnresolvedCount}")}"
                    : $"{baseText} / {unresolvedLabel}";
            }

            // Nodes whose Tag holds a part id are labelled as part weight, and group nodes as
            // assembly weight. For example, base "Bolt", 0.25 kg and 2 unresolved gives "Bolt /
            // Part weight 0.25 kg / unresolved 2".
            bool partNode = node.Tag is int partId && partId >= 0;
            string label = partNode
                ? UiText("部品重量", "Part weight")
                : UiText("配下重量", "Assembly weight");
            string text = $"{baseText} / {label} {summary.TotalKg:0.###} kg";
            if (summary.UnresolvedCount > 0)
            {
                text += UiText($" / 未算出 {summary.UnresolvedCount}", $" / unresolved {summary.UnresolvedCount}");
            }

            return text;
        }

        /// <summary>
        /// Builds the STEP color menu once. A later call, or a null menu, returns without doing
        /// anything. Text and enabled state are set after the items are added, so they start out
        /// correct.
        /// </summary>
        private void InitializeStepColorMenu(MenuStrip menu)
        {
            if (menu == null || _menuStepColors != null)
            {
                return;
            }

            _menuStepColors = new ToolStripMenuItem();
            _miUseStepColors = new ToolStripMenuItem
            {
                CheckOnClick = true,
                Checked = false
            };
            _miDisableSelectedPartStepColor = new ToolStripMenuItem();
            _miRestoreSelectedPartStepColor = new ToolStripMenuItem();
            _miClearAllStepColorOverrides = new ToolStripMenuItem();

            // When code sets Checked, this handler also runs. The sync flag stops it from calling
            // SetUseStepColorsForDisplay a second time.
            _miUseStepColors.CheckedChanged += (_, __) =>
            {
                if (_syncStepColorUi)
                {
                    return;
                }

                SetUseStepColorsForDisplay(_miUseStepColors.Checked, logChange: true);
            };
            _miDisableSelectedPartStepColor.Click += (_, __) => DisableStepColorsForSelectedParts();
            _miRestoreSelectedPartStepColor.Click += (_, __) => RestoreStepColorsForSelectedParts();
            _miClearAllStepColorOverrides.Click += (_, __) => ClearAllStepColorOverrides();

            _menuStepColors.DropDownItems.AddRange(new ToolStripItem[]
            {
                _miUseStepColors,
                new ToolStripSeparator(),
                _miDisableSelectedPartStepColor,
                _miRestoreSelectedPartStepColor,
                new ToolStripSeparator(),
                _miClearAllStepColorOverrides
            });

            menu.Items.Add(_menuStepColors);
            UpdateStepColorUiText();
            UpdateStepColorUiState();
        }

        /// <summary>
        /// Adds the STEP color commands to the parts tree context menu. If the menu does not exist
        /// yet, the call does nothing and can be repeated later. Once the items exist, they are not
        /// added again.
        /// </summary>
        private void EnsureStepColorContextMenuItemsAdded()
        {
            if (_partsTreeContextMenu == null)
            {
                return;
            }

            if (_miPartsDisableSelectedPartStepColor != null)
            {
                return;
            }

            _miPartsStepColorSeparator = new ToolStripSeparator();
            _miPartsDisableSelectedPartStepColor = new ToolStripMenuItem();
            _miPartsRestoreSelectedPartStepColor = new ToolStripMenuItem();
            _miPartsClearAllStepColorOverrides = new ToolStripMenuItem();

            _miPartsDisableSelectedPartStepColor.Click += (_, __) => DisableStepColorsForSelectedParts();
            _miPartsRestoreSelectedPartStepColor.Click += (_, __) => RestoreStepColorsForSelectedParts();
            _miPartsClearAllStepColorOverrides.Click += (_, __) => ClearAllStepColorOverrides();

            _partsTreeContextMenu.Items.Add(_miPartsStepColorSeparator);
            _partsTreeContextMenu.Items.Add(_miPartsDisableSelectedPartStepColor);
            _partsTreeContextMenu.Items.Add(_miPartsRestoreSelectedPartStepColor);
            _partsTreeContextMenu.Items.Add(_miPartsClearAllStepColorOverrides);

            UpdateStepColorUiText();
            UpdateStepColorUiState();
        }

        /// <summary>
        /// Every item is null-checked because the main menu and the context menu are built
        /// separately, and either one may not exist yet.
        /// </summary>
        private void UpdateStepColorUiText()
        {
            if (_menuStepColors != null)
            {
                _menuStepColors.Text = UiText("STEP色", "STEP Colors");
            }

            if (_miUseStepColors != null)
            {
                _miUseStepColors.Text = UiText("STEP色を表示", "Show STEP Colors");
            }

            if (_miDisableSelectedPartStepColor != null)
            {
                _miDisableSelectedPartStepColor.Text = UiText("選択部品の色解除", "Disable Color for Selection");
            }

            if (_miRestoreSelectedPartStepColor != null)
            {
                _miRestoreSelectedPartStepColor.Text = UiText("選択部品の色解除を戻す", "Restore Color for Selection");
            }

            if (_miClearAllStepColorOverrides != null)
            {
                _miClearAllStepColorOverrides.Text = UiText("すべての色解除をクリア", "Clear All Color Overrides");
            }

            if (_miPartsDisableSelectedPartStepColor != null)
            {
                _miPartsDisableSelectedPartStepColor.Text = UiText("選択部品の色解除", "Disable Color for Selection");
            }

            if (_miPartsRestoreSelectedPartStepColor != null)
            {
                _miPartsRestoreSelectedPartStepColor.Text = UiText("選択部品の色解除を戻す", "Restore Color for Selection");
            }

            if (_miPartsClearAllStepColorOverrides != null)
            {
                _miPartsClearAllStepColorOverrides.Text = UiText("すべての色解除をクリア", "Clear All Color Overrides");
            }
        }

        private void UpdateStepColorUiState()
        {
            UpdateStepColorUiState(_treeParts?.SelectedNode);
        }

        private void UpdateStepColorContextMenuState(TreeNode node)
        {
            UpdateStepColorUiState(node);
        }

        /// <summary>
        /// Derives every STEP color item's enabled and visible state from the renderer, the mesh,
        /// the busy flags, the available colors and the node's parts. The top menu needs only a
        /// DirectX view with an applied mesh. Commands also need all four busy flags to be clear.
        /// </summary>
        private void UpdateStepColorUiState(TreeNode node)
        {
            bool rendererReady = _rendererKind == RendererKind.DirectX && _meshView?.ViewControl is MeshViewDirectX;
            bool meshApplied = _viewMeshApplied && _shape != null;
            bool hasAnyStepColors = HasAnyStepColorsAvailable();
            bool interactionEnabled = rendererReady && meshApplied && !_uiBusy && !_nativeBusy && !_viewBusyNative && !_viewBusyLocal;
            bool canUseStepColorActions = interactionEnabled && hasAnyStepColors;
            // Disable is offered only when some part in scope has an original color that is not
            // already disabled.
            bool hasSelectedColorablePart = canUseStepColorActions && HasAnySelectedOriginalStepColors(node);
            // Restore and clear-all do not depend on available colors, so overrides can still be
            // removed.
            bool hasSelectedOverride = interactionEnabled && HasAnySelectedDisabledStepColorOverrides(node);
            bool hasClearableOverride = interactionEnabled && _disabledColorPartIds.Count > 0;

            // The checkbox is synced under the guard flag, so that setting Checked does not toggle
            // the display.
            _syncStepColorUi = true;
            try
            {
                if (_miUseStepColors != null)
                {
                    _miUseStepColors.Checked = _useStepColors;
                }
            }
            finally
            {
                _syncStepColorUi = false;
            }

            if (_menuStepColors != null)
            {
                _menuStepColors.Enabled = rendererReady && meshApplied;
            }

            if (_miUseStepColors != null)
            {
                _miUseStepColors.Enabled = canUseStepColorActions;
            }

            if (_miDisableSelectedPartStepColor != null)
            {
                _miDisableSelectedPartStepColor.Enabled = hasSelectedColorablePart;
            }

            if (_miRestoreSelectedPartStepColor != null)
            {
                _miRestoreSelectedPartStepColor.Enabled = hasSelectedOverride;
            }

            if (_miClearAllStepColorOverrides != null)
            {
                _miClearAllStepColorOverrides.Enabled = hasClearableOverride;
            }

            if (_miPartsDisableSelectedPartStepColor != null)
            {
                // The context items are hidden, not just disabled, when the model has no STEP
                // colors at all.
                bool show = rendererReady && meshApplied && hasAnyStepColors;
                _miPartsDisableSelectedPartStepColor.Visible = show;
                _miPartsDisableSelectedPartStepColor.Enabled = hasSelectedColorablePart;
            }

            if (_miPartsRestoreSelectedPartStepColor != null)
            {
                bool show = rendererReady && meshApplied && hasAnyStepColors;
                _miPartsRestoreSelectedPartStepColor.Visible = show;
                _miPartsRestoreSelectedPartStepColor.Enabled = hasSelectedOverride;
            }

            if (_miPartsClearAllStepColorOverrides != null)
            {
                _miPartsClearAllStepColorOverrides.Visible = rendererReady && meshApplied;
                _miPartsClearAllStepColorOverrides.Enabled = hasClearableOverride;
            }

            // The separator is hidden whenever all three items are hidden, so that no separator is
            // left dangling at the end of the menu.
            if (_miPartsStepColorSeparator != null)
            {
                bool anyVisible =
                    (_miPartsDisableSelectedPartStepColor?.Visible ?? false) ||
                    (_miPartsRestoreSelectedPartStepColor?.Visible ?? false) ||
                    (_miPartsClearAllStepColorOverrides?.Visible ?? false);

                _miPartsStepColorSeparator.Visible = anyVisible;
            }
        }

        /// <summary>
        /// Turns color display off and drops every override. With applyToView false, only menu
        /// state is refreshed, and the view keeps its current colors until the next apply.
        /// </summary>
        private void ResetStepColorDisplayState(bool applyToView)
        {
            _useStepColors = false;
            _disabledColorPartIds.Clear();

            if (applyToView)
            {
                ApplyStepColorStateToView();
            }
            else
            {
                UpdateStepColorUiState();
            }
        }

        /// <summary>
        /// Sends both effective color arrays to the DirectX view and redraws it. Menu state is
        /// refreshed even when the view is not DirectX.
        /// </summary>
        private void ApplyStepColorStateToView()
        {
            if (_meshView?.ViewControl is MeshViewDirectX dx)
            {
                dx.SetFaceColors(BuildEffectiveFaceColorsForDisplay());
                dx.SetPartColors(BuildEffectiveStepColorsForDisplay());
                dx.InvalidateView();
            }

            UpdateStepColorUiState();
        }

        /// <summary>
        /// Returns per-face colors for display. It returns null when there are no face colors or
        /// display is off. It returns the stored array as is when there are no overrides or no
        /// face-to-part map.
        /// </summary>
        private StepBridgeNative.PartColorInfo[] BuildEffectiveFaceColorsForDisplay()
        {
            StepBridgeNative.PartColorInfo[] source = _faceColors;
            if (source == null || source.Length == 0)
            {
                return null;
            }

            if (!_useStepColors)
            {
                return null;
            }

            if (_disabledColorPartIds.Count == 0 || _faceToPart == null || _faceToPart.Count == 0)
            {
                return source;
            }

            // The copy keeps _faceColors intact, so overrides can be undone later by rebuilding
            // from the stored array.
            StepBridgeNative.PartColorInfo[] effective = (StepBridgeNative.PartColorInfo[])source.Clone();
            foreach ((var faceId, var partId) in _faceToPart)
            {
                // For example, if face 7 maps to part 2 and part 2 is disabled, face 7 becomes
                // (false, same color). Faces outside the array, and faces with no color, are
                // skipped.
                if (_disabledColorPartIds.Contains(partId) && faceId >= 0 && faceId < effective.Length && effective[faceId].HasColor)
                {
                    effective[faceId] = new StepBridgeNative.PartColorInfo(false, effective[faceId].Color);
                }
            }

            return effective;
        }

        /// <summary>
        /// Works like the face version, but the array is indexed directly by part id, so no face
        /// map is needed.
        /// </summary>
        private StepBridgeNative.PartColorInfo[] BuildEffectiveStepColorsForDisplay()
        {
            StepBridgeNative.PartColorInfo[] source = _partColors;
            if (source == null || source.Length == 0)
            {
                return null;
            }

            if (!_useStepColors)
            {
                return null;
            }

            if (_disabledColorPartIds.Count == 0)
            {
                return source;
            }

            StepBridgeNative.PartColorInfo[] effective = (StepBridgeNative.PartColorInfo[])source.Clone();
            foreach (int partId in _disabledColorPartIds)
            {
                if (partId >= 0 && partId < effective.Length && effective[partId].HasColor)
                {
                    effective[partId] = new StepBridgeNative.PartColorInfo(false, effective[partId].Color);
                }
            }

            return effective;
        }

        /// <summary>
        /// The view is always reapplied, even when the value did not change. Logging and status
        /// happen only for a real change and when the caller asks for them.
        /// </summary>
        private void SetUseStepColorsForDisplay(bool enabled, bool logChange)
        {
            bool changed = _useStepColors != enabled;
            _useStepColors = enabled;

            _syncStepColorUi = true;
            try
            {
                if (_miUseStepColors != null)
                {
                    _miUseStepColors.Checked = enabled;
                }
            }
            finally
            {
                _syncStepColorUi = false;
            }

            ApplyStepColorStateToView();

            if (!changed || !logChange)
            {
                return;
            }

            string state = enabled ? "ON" : "OFF";
            Log($"[StepColors] display={state}");
            SetStatus(enabled
                ? UiText("STEP色: ON", "STEP colors: ON")
                : UiText("STEP色: OFF", "STEP colors: OFF"));
        }

        /// <summary>
        /// Marks selected parts as disabled, but only parts that have an original STEP color. Add
        /// reports false for an id that is already in the set, so the count includes only new
        /// overrides.
        /// </summary>
        private void DisableStepColorsForSelectedParts()
        {
            if (!TryGetSelectedPartIdsForStepColorCommands(out int[] partIds))
            {
                return;
            }

            int changed = 0;
            for (int i = 0; i < partIds.Length; i++)
            {
                int partId = partIds[i];
                if (!PartHasOriginalStepColor(partId))
                {
                    continue;
                }

                if (_disabledColorPartIds.Add(partId))
                {
                    changed++;
                }
            }

            // The view is reapplied even when nothing changed, so that menu state is refreshed as
            // well.
            ApplyStepColorStateToView();

            if (changed > 0)
            {
                Log($"[StepColors] disable selection count={changed}");
                SetStatus(UiText(
                    $"色解除: {changed} 部品",
                    $"Color override disabled for {changed} part(s)"));
            }
            else
            {
                SetStatus(UiText(
                    "色解除対象の STEP色がありません。",
                    "Selected part has no STEP color to disable."));
            }
        }

        /// <summary>
        /// Removes selected parts from the override set. It checks no colors, so any selected id
        /// that is in the set is restored.
        /// </summary>
        private void RestoreStepColorsForSelectedParts()
        {
            if (!TryGetSelectedPartIdsForStepColorCommands(out int[] partIds))
            {
                return;
            }

            int changed = 0;
            for (int i = 0; i < partIds.Length; i++)
            {
                if (_disabledColorPartIds.Remove(partIds[i]))
                {
                    changed++;
                }
            }

            ApplyStepColorStateToView();

            if (changed > 0)
            {
                Log($"[StepColors] restore selection count={changed}");
                SetStatus(UiText(
                    $"色解除を戻しました: {changed} 部品",
                    $"Restored STEP colors for {changed} part(s)"));
            }
            else
            {
                SetStatus(UiText(
                    "選択部品に戻す色解除はありません。",
                    "No color override to restore for the selection."));
            }
        }

        /// <summary>
        /// When nothing is overridden, the view is not reapplied: only menu state and the status
        /// message change.
        /// </summary>
        private void ClearAllStepColorOverrides()
        {
            if (_disabledColorPartIds.Count == 0)
            {
                UpdateStepColorUiState();
                SetStatus(UiText("色解除はありません。", "No color overrides to clear."));
                return;
            }

            int cleared = _disabledColorPartIds.Count;
            _disabledColorPartIds.Clear();

            ApplyStepColorStateToView();
            Log($"[StepColors] clear-all count={cleared}");
            SetStatus(UiText(
                "すべての色解除をクリアしました。",
                "Cleared all color overrides."));
        }

        /// <summary>
        /// When nothing is in scope, the menu state is refreshed and the user is asked to select
        /// parts.
        /// </summary>
        private bool TryGetSelectedPartIdsForStepColorCommands(out int[] partIds)
        {
            partIds = GetSelectedPartIdsForStepColorCommands();
            if (partIds.Length == 0)
            {
                UpdateStepColorUiState();
                SetStatus(UiText(
                    "色解除対象の部品を選択してください。",
                    "Select part(s) for the color override command."));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scope falls back in order: first the tree selection, then the focused parts as a copy,
        /// then every part with an original color. With nothing selected or focused, commands
        /// therefore act on all colored parts.
        /// </summary>
        private int[] GetSelectedPartIdsForStepColorCommands()
        {
            int[] selected = GetSelectedPartIdsFromTree();
            if (selected.Length > 0)
            {
                return selected;
            }

            if (_focusedPartIds != null && _focusedPartIds.Length > 0)
            {
                return (int[])_focusedPartIds.Clone();
            }

            return GetAllStepColorTargetPartIds();
        }

        /// <summary>
        /// Part ids are assumed to run from 0 to the known count minus one. Only ids with an
        /// original color are kept.
        /// </summary>
        private int[] GetAllStepColorTargetPartIds()
        {
            int partCount = GetKnownPartCount();
            if (partCount <= 0)
            {
                return Array.Empty<int>();
            }

            List<int> partIds = new List<int>(partCount);
            for (int i = 0; i < partCount; i++)
            {
                if (PartHasOriginalStepColor(i))
                {
                    partIds.Add(i);
                }
            }

            return partIds.Count > 0 ? partIds.ToArray() : Array.Empty<int>();
        }

        /// <summary>
        /// Returns true at the first part in scope that has an original color and is not yet
        /// disabled.
        /// </summary>
        private bool HasAnySelectedOriginalStepColors(TreeNode node)
        {
            int[] partIds = GetPartIdsForStepColorUi(node);
            for (int i = 0; i < partIds.Length; i++)
            {
                int partId = partIds[i];
                if (!PartHasOriginalStepColor(partId))
                {
                    continue;
                }

                if (_disabledColorPartIds.Contains(partId))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private bool HasAnySelectedDisabledStepColorOverrides(TreeNode node)
        {
            int[] partIds = GetPartIdsForStepColorUi(node);
            for (int i = 0; i < partIds.Length; i++)
            {
                if (_disabledColorPartIds.Contains(partIds[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the node's own parts when it has any. Otherwise it falls back to the same scope
        /// chain the commands use, so enablement matches what a command would act on.
        /// </summary>
        private int[] GetPartIdsForStepColorUi(TreeNode node)
        {
            if (node != null)
            {
                int[] nodePartIds = GetPartIdsForNode(node);
                if (nodePartIds.Length > 0)
                {
                    return nodePartIds;
                }
            }

            return GetSelectedPartIdsForStepColorCommands();
        }

        /// <summary>
        /// A color at part level or at face level is enough. Either array may be null.
        /// </summary>
        private bool HasAnyStepColorsAvailable()
        {
            StepBridgeNative.PartColorInfo[] partColors = _partColors;
            if (partColors != null)
            {
                for (int i = 0; i < partColors.Length; i++)
                {
                    if (partColors[i].HasColor)
                    {
                        return true;
                    }
                }
            }

            StepBridgeNative.PartColorInfo[] faceColors = _faceColors;
            if (faceColors == null)
            {
                return false;
            }

            for (int i = 0; i < faceColors.Length; i++)
            {
                if (faceColors[i].HasColor)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A color at part level counts first. Otherwise the part qualifies when any of its mapped
        /// faces has a color. For example, part 4 has no part color, but its face 12 is colored, so
        /// the result is true.
        /// </summary>
        private bool PartHasOriginalStepColor(int partId)
        {
            StepBridgeNative.PartColorInfo[] partColors = _partColors;
            if (partColors != null && partId >= 0 && partId < partColors.Length && partColors[partId].HasColor)
            {
                return true;
            }

            if (_partToFaceIds == null || !_partToFaceIds.TryGetValue(partId, out int[] faceIds) || faceIds == null)
            {
                return false;
            }

            StepBridgeNative.PartColorInfo[] faceColors = _faceColors;
            if (faceColors == null || faceColors.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < faceIds.Length; i++)
            {
                int faceId = faceIds[i];
                if (faceId >= 0 && faceId < faceColors.Length && faceColors[faceId].HasColor)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
