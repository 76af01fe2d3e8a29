/*
 * Handles three jobs for the main form: the "hide others" view mode, the part detail windows, and
 * per-part and per-subassembly weight settings. Hide-others filters both picking and the displayed
 * mesh down to a normalized list of target part ids. Weight editing starts in
 * OpenPartWeightDialog, which resolves a target from the Parts tree or the focused part, then gets
 * the model's profile (cached, loaded from the JSON store, or newly created) and shows the dialog.
 * After the dialog it clears the entry, removes a group entry, or upserts an entry and persists
 * the profile. Weight totals walk the Parts tree recursively, and a subassembly with a Manual
 * entry replaces the sum of its subtree. Entry lookups fall back to matching by name and rebind
 * the matched entry's id or key in memory, so looking an entry up can change the profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace StepGeomChecker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Produces a sorted, distinct array of non-negative ids, so two sets can be compared element
    /// by element in HaveSamePartIdSet. For example, {3, -1, 1, 3} becomes {1, 3}. Null or empty
    /// input gives an empty array.
    /// </summary>
    private int[] NormalizeHideOthersPartIds(int[]? partIds)
    {
        if (partIds == null || partIds.Length == 0)
            return Array.Empty<int>();

        return partIds
            .Where(id => id >= 0)
            .Distinct()
            .OrderBy(id => id)
            .ToArray();
    }

    /// <summary>
    /// Returns the Parts tree node that corresponds to the given ids, or null when the tree isn't
    /// built or no valid id remains after normalizing. A single id is looked up directly in
    /// _partNodesById; anything else goes through the recursive tree search with the normalized
    /// target.
    /// </summary>
    private TreeNode? FindPartsTreeNodeForPartIds(int[]? partIds)
    {
        if (_partsRootNode == null)
            return null;

        var target = NormalizeHideOthersPartIds(partIds);
        if (target.Length == 0)
            return null;

        // The uint cast rejects a negative index and an index past the end in one comparison.
        if (target.Length == 1 &&
            _partNodesById != null &&
            (uint)target[0] < (uint)_partNodesById.Length)
        {
            return _partNodesById[target[0]];
        }

        var search = new PartNodeSearchState { owner = this, target = target };
        return FindNodeWithPartIds(_partsRootNode, ref search);
    }

    /// <summary>
    /// Compares in order, so both arrays must be normalized first: {1, 3} against {3, 1} returns
    /// false. Null counts as empty, so two nulls match.
    /// </summary>
    private static bool HaveSamePartIdSet(int[]? a, int[]? b)
    {
        a ??= Array.Empty<int>();
        b ??= Array.Empty<int>();

        if (a.Length != b.Length)
            return false;

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Outside hide-others mode every face counts as visible. Inside it, a face is visible only
    /// when _faceToPart maps it to one of the target parts. Negative ids, a missing map and
    /// unmapped faces are all treated as hidden.
    /// </summary>
    private bool IsFaceVisibleInCurrentMode(int faceId)
    {
        if (!_isHideOthersActive)
            return true;

        if (faceId < 0 || _faceToPart == null)
            return false;

        if (!_faceToPart.TryGetValue(faceId, out var partId))
            return false;

        return Array.IndexOf(_hideOthersTargetPartIds, partId) >= 0;
    }

    /// <summary>
    /// Adds the hide-others filter to TryBRepPick, so a hit on a hidden face reports failure. The
    /// out values are still whatever the raw pick set.
    /// </summary>
    private bool TryBRepPickForCurrentView(
        Vector3 originW,
        Vector3 dirW,
        out int faceId,
        out Vector3 hitW,
        out float dist)
    {
        if (!TryBRepPick(originW, dirW, out faceId, out hitW, out dist))
            return false;

        return IsFaceVisibleInCurrentMode(faceId);
    }

    /// <summary>
    /// Builds the mesh the view should currently show. Vertices are exploded when explode is
    /// active, and the spin value is treated as a percent, so 50 gives a factor of 0.5. When
    /// hide-others has targets, only the target parts are kept. With no mesh parts loaded it
    /// returns an empty mesh.
    /// </summary>
    private ISharedMesh BuildCurrentDisplayMeshForView()
    {
        if (_meshParts == null)
            return SharedMesh.From(Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>());

        float[] verts = _explodeActive
            ? BuildExplodedVerts(_meshParts, (float)_numExplode.Value / 100f)
            : _meshParts.Verts;

        int[] triFaceIds = GetSafeTriFaceIds(_meshParts);

        // If hide-others is active but its target list is empty, this falls through and the full
        // mesh is shown.
        if (_isHideOthersActive && _hideOthersTargetPartIds.Length > 0)
        {
            return MeshPartsSubsetBuilder.Build(
                _meshParts,
                verts,
                _hideOthersTargetPartIds,
                _faceToPart);
        }

        return SharedMesh.From(verts, _meshParts.Indices, triFaceIds, _meshParts.TriPartIds);
    }

    /// <summary>
    /// Does nothing before both a model and a view exist. Otherwise it replaces _sharedMesh so
    /// later code sees the mesh that is actually displayed.
    /// </summary>
    private void RebuildDisplayedMeshFromCurrentState(bool fitToView)
    {
        if (_meshParts == null || _meshView == null)
            return;

        _sharedMesh = BuildCurrentDisplayMeshForView();
        ApplySharedMeshToView(_sharedMesh, fitToView);
        _meshView.FocusView();
    }

    /// <summary>
    /// Tracks each open detail window so CloseAllPartDetailForms can reach it. The FormClosed
    /// handler removes the window again, so the list holds only windows that are still open.
    /// </summary>
    private void RegisterPartDetailForm(PartDetailForm form)
    {
        if (form == null)
            return;

        _partDetailForms.Add(form);

        form.FormClosed += (_, _) =>
        {
            _partDetailForms.Remove(form);
        };
    }

    private void CloseAllPartDetailForms()
    {
        if (_partDetailForms.Count == 0)
            return;

        // The list is copied and cleared before closing because Close raises FormClosed, whose
        // handler removes the form from _partDetailForms. Looping over the copy means the list is
        // never changed while being looped over.
        var forms = _partDetailForms.ToArray();
        _partDetailForms.Clear();

        for (int i = 0; i < forms.Length; i++)
        {
            // An exception from one window is swallowed so that the remaining windows still get
            // closed.
            try
            {
                if (!forms[i].IsDisposed)
                    forms[i].Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Opens a non-modal detail window for the selected tree node after four checks: a node is
    /// selected, it can be opened, a mesh is loaded, and it maps to at least one part id. A leaf
    /// part node exports as that single part. Any other node exports its whole id set together with
    /// its node segments.
    /// </summary>
    private void OpenSelectedPartDetailWindowFromTree()
    {
        var node = _treeParts?.SelectedNode;
        if (node == null)
            return;

        if (!CanOpenPartsNode(node))
            return;

        if (_meshParts == null)
            return;

        int[] partIds = GetPartIdsForNode(node);
        if (partIds.Length == 0)
            return;

        // An int Tag of zero or more marks a leaf part node. Other nodes get -1, which is then
        // passed on as exportPartId to mean there is no single part.
        int partId = node.Tag is int id && id >= 0 ? id : -1;
        bool hasSinglePartId = partId >= 0;
        int exportPartId = hasSinglePartId ? partId : -1;
        string partName = hasSinglePartId
            ? MakePartLabel(partId)
            : BuildOpenableNodeDisplayName(node);

        var detailMesh = MeshPartsSubsetBuilder.Build(
            _meshParts,
            null,
            partIds,
            _faceToPart);

        // Fewer than three indices means the subset does not contain even one triangle, so the
        // window is not opened.
        if (detailMesh.Indices.Length < 3)
        {
            Log($"[PartsTree] open skipped: node='{node.Text}' parts={partIds.Length} has no displayable mesh");
            MessageBox.Show(
                this,
                UiText("この部品には表示可能なメッシュがありません。", "This part has no displayable mesh."),
                UiText("Open", "Open"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        string sourceFileName = string.IsNullOrWhiteSpace(_loadedPath)
            ? "assembly"
            : Path.GetFileName(_loadedPath);

        var selectedNodeSegs = GetNodeSegmentsForExport(node);
        var form = new PartDetailForm(
            sourceFileName,
            partName,
            exportPartId,
            detailMesh,
            _shape,
            _nativeLock,
            _faceToPart,
            partIds,
            IsUiJapanese(),
            Log);

        // Both branches enable export and differ only in the handler. The lambdas capture partId,
        // partIds, detailMesh and the node segments as they were at opening time, so a later
        // change of selection does not change what this window exports.
        if (hasSinglePartId)
        {
            form.ExportRequestedAsync = owner => ExportPartFromDetailAsync(
                owner,
                _shape,
                partId,
                sourceFileName,
                partName,
                detailMesh);
            form.SetExportEnabled(true);
        }
        else
        {
            form.ExportRequestedAsync = owner => ExportNodeFromDetailAsync(
                owner,
                partIds,
                partName,
                selectedNodeSegs);
            form.SetExportEnabled(true);
        }

        Log($"[PartsTree] open: node='{node.Text}' name='{partName}' parts={partIds.Length} tris={detailMesh.Indices.Length / 3}");

        // The window is registered before Show so that it is tracked from the moment it appears.
        // Show(this) makes the main form its owner.
        RegisterPartDetailForm(form);
        form.Show(this);
    }

    /// <summary>
    /// Gives a readable name for a tree node. For a leaf part node, a trailing bracketed number is
    /// stripped, so "Bolt [12]" becomes "Bolt". If nothing is left after stripping, or the node is
    /// null or its text is blank, the name is "Subassembly".
    /// </summary>
    private static string BuildOpenableNodeDisplayName(TreeNode? node)
    {
        if (node == null)
            return "Subassembly";

        string text = CleanForTree(node.Text);
        if (node.Tag is int id && id >= 0)
        {
            text = Regex.Replace(text, @"\s*\[\d+\]\s*$", "");
            if (!string.IsNullOrWhiteSpace(text))
                return text.Trim();
        }

        return string.IsNullOrWhiteSpace(text) ? "Subassembly" : text.Trim();
    }

    /// <summary>
    /// Escape unwinds one state per press, checked in this order: face/edge measure, perimeter
    /// measure, part-focus smoke, and hide-others. Returning true consumes the key. Other keys and
    /// an Escape with no active state go to the base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape && _measureMode)
        {
            ResetCurrentMeasurementInteraction(UiText(
                "計測: 選択をリセットしました。面またはエッジを選択してください。",
                "Measure: selection reset. Select a face or edge."),
                true);
            return true;
        }

        if (keyData == Keys.Escape && _loopMeasureMode)
        {
            ClearMeasurementRecordDisplay();
            ResetLoopMeasureInteractionState();
            SetStatus(UiText(
                "外周計測: 表示をリセットしました。面を選択してください。",
                "Perimeter: display reset. Select a face."));
            return true;
        }

        if (keyData == Keys.Escape && HasPartFocusSmokeToClear())
        {
            ClearNormalSmokeBySelectingAssembly();
            // Failures while clearing the view selection are ignored, because the smoke has
            // already been cleared and the key still counts as handled.
            try
            {
                _meshView?.ClearSelection();
            }
            catch
            {
            }
            return true;
        }

        if (keyData == Keys.Escape && _isHideOthersActive)
        {
            DeactivateHideOthers(false);
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Editing needs a loaded shape and an applied view mesh. The check of ancestor locks runs
    /// before the dialog, so a subtree under a subassembly that has a Manual weight cannot be
    /// edited.
    /// </summary>
    private void OpenPartWeightDialog()
    {
        if (_shape == null || !_viewMeshApplied)
        {
            SetStatus(UiText("重量設定: モデルがありません。", "Weight settings: no model."));
            return;
        }

        if (!TryResolvePartWeightTarget(out var target))
            return;

        var profile = EnsurePartWeightProfileForCurrentModel();
        ReconcilePartWeightEntriesWithCurrentParts(profile);

        if (TryGetAncestorManualWeightLock(target.Node, profile, out var lockedAncestorName))
        {
            string message = UiText(
                $"親アセンブリ '{lockedAncestorName}' に手動重量設定があるため、この配下は編集できません。",
                $"This subtree is locked because parent assembly '{lockedAncestorName}' has a manual weight override.");
            SetPartWeightStatus(message, profile);
            MessageBox.Show(
                this,
                message,
                UiText("重量設定", "Weight Settings"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            UpdateMassButtonEnabled();
            return;
        }

        var existingEntry = FindExistingWeightEntry(profile, target);
        double? knownVolumeMm3 = null;
        if (!target.IsGroup && TryGetPartVolume(target.PartId, out var knownVolume))
            knownVolumeMm3 = knownVolume;

        // The group's own key is passed as the key to ignore, so its own Manual entry does not
        // short-circuit the sum. The dialog then shows the total of the children and the count of
        // unresolved children. Part targets get an empty summary.
        var summary = target.IsGroup
            ? ComputeNodeWeightSummary(target.Node, profile, target.Key)
            : default;

        SetPartWeightStatus(UiText($"重量設定: {target.DisplayName}", $"Weight settings: {target.DisplayName}"), profile);

        using var dialog = new PartWeightDialog(
            IsUiJapanese(),
            target.DisplayName,
            target.IsGroup,
            target.PartIds.Length,
            knownVolumeMm3,
            target.IsGroup && summary.HasConfigured ? summary.TotalKg : null,
            target.IsGroup ? summary.UnresolvedCount : 0,
            existingEntry);

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            SetPartWeightStatus(UiText("重量設定: キャンセル", "Weight settings: canceled."), profile);
            return;
        }

        // Clearing removes the entry by group key or by part id. The profile is saved only when
        // something was actually removed.
        if (dialog.ClearRequested)
        {
            bool removed = target.IsGroup
                ? profile.RemoveGroupEntry(target.Key)
                : profile.RemoveEntry(target.PartId);
            if (removed)
            {
                PersistPartWeightProfile();
                Log(target.IsGroup
                    ? $"[PartWeight] cleared group key='{target.Key}' name='{target.DisplayName}'"
                    : $"[PartWeight] cleared partId={target.PartId} name='{target.DisplayName}'");
                SetPartWeightStatus(UiText(
                    $"重量設定クリア: {target.DisplayName}",
                    $"Cleared weight setting: {target.DisplayName}"), profile);
            }
            else
            {
                SetPartWeightStatus(UiText("重量設定: クリア対象なし", "Weight settings: nothing to clear."), profile);
            }
            return;
        }

        // For a group, any mode other than Manual means "sum of the parts below", so no group
        // entry is kept and any existing one is removed. Persisting also refreshes the status
        // suffix, so only the branch that doesn't persist refreshes it directly.
        if (target.IsGroup && dialog.SelectedMode != PartWeightMode.Manual)
        {
            bool removedLegacyAggregateEntry = profile.RemoveGroupEntry(target.Key);
            if (removedLegacyAggregateEntry)
                PersistPartWeightProfile();
            else
                RefreshPartWeightStatusSuffix(profile);

            // The total is computed again after the removal, still ignoring the group's own key,
            // so the status shows the sum of the children alone.
            var aggregateSummary = ComputeNodeWeightSummary(target.Node, profile, target.Key);
            string aggregateMessage = aggregateSummary.HasConfigured
                ? UiText(
                    $"重量設定: {target.DisplayName} = 配下合算 {aggregateSummary.TotalKg:0.###} kg",
                    $"Weight settings: {target.DisplayName} = aggregate {aggregateSummary.TotalKg:0.###} kg")
                : UiText(
                    $"重量設定: {target.DisplayName} = 配下合算",
                    $"Weight settings: {target.DisplayName} = aggregate");
            SetPartWeightStatus(aggregateMessage, profile);
            return;
        }

        // Fields that don't apply to the target kind are set to -1 or empty. Part entries carry no
        // group key or name, and group entries carry no part id or name.
        var entry = new PartWeightEntry
        {
            TargetKind = target.IsGroup ? PartWeightTargetKind.Group : PartWeightTargetKind.Part,
            PartId = target.IsGroup ? -1 : target.PartId,
            PartName = target.IsGroup ? string.Empty : target.DisplayName,
            GroupKey = target.IsGroup ? target.Key : string.Empty,
            GroupName = target.IsGroup ? target.DisplayName : string.Empty,
            Mode = dialog.SelectedMode,
            MaterialName = dialog.SelectedMaterialName,
            SpecificGravity = dialog.SelectedSpecificGravity,
            ManualWeightKg = dialog.SelectedManualWeightKg,
            UpdatedAt = DateTime.Now
        };

        profile.UpsertEntry(entry);
        PersistPartWeightProfile();

        // A group reaching this point is in Manual mode, because other group modes returned
        // earlier. A part reuses the volume already fetched for the dialog. The log writes -1 when
        // no weight could be computed.
        double? computedKg = target.IsGroup
            ? TryComputeGroupManualWeightKg(entry)
            : TryComputePartWeightKg(entry, knownVolumeMm3);
        Log(target.IsGroup
            ? $"[PartWeight] saved group key='{target.Key}' name='{target.DisplayName}' mode={entry.Mode} manualKg={entry.ManualWeightKg:0.###} groupKg={computedKg ?? -1:0.###}"
            : $"[PartWeight] saved partId={target.PartId} name='{target.DisplayName}' mode={entry.Mode} material='{entry.MaterialName}' sg={entry.SpecificGravity:0.###} manualKg={entry.ManualWeightKg:0.###} partKg={computedKg ?? -1:0.###}");
        string savedMessage = computedKg.HasValue
            ? UiText(
                $"重量設定保存: {target.DisplayName} = {computedKg.Value:0.###} kg",
                $"Saved weight setting: {target.DisplayName} = {computedKg.Value:0.###} kg")
            : UiText(
                $"重量設定保存: {target.DisplayName}",
                $"Saved weight setting: {target.DisplayName}");
        SetPartWeightStatus(savedMessage, profile);
    }

    /// <summary>
    /// Picks the weight target in this order: in a model with one part, part 0 regardless of
    /// selection; then a selected tree node other than the root; then the focused part; then
    /// exactly one part selected in the tree. Otherwise it shows a status hint and returns false.
    /// </summary>
    private bool TryResolvePartWeightTarget(out PartWeightTarget target)
    {
        target = default;
        int count = GetKnownPartCount();
        if (count <= 0)
        {
            SetStatus(UiText("重量設定: 部品データがありません。", "Weight settings: no part data."));
            return false;
        }

        if (count == 1)
        {
            target = CreatePartWeightTarget(0);
            return true;
        }

        if (_treeParts?.SelectedNode is { } selectedNode && selectedNode != _partsRootNode)
        {
            if (TryCreatePartWeightTargetFromNode(selectedNode, out target))
                return true;
        }

        if (_focusedPartId >= 0)
        {
            target = CreatePartWeightTarget(_focusedPartId);
            return true;
        }

        var selectedIds = GetSelectedPartIdsFromTree();
        if (selectedIds.Length == 1)
        {
            target = CreatePartWeightTarget(selectedIds[0]);
            return true;
        }

        SetStatus(UiText(
            "重量設定: Parts ツリーで部品または中間アセンブリを選択してください。",
            "Weight settings: select a part or subassembly in the Parts tree."));
        return false;
    }

    /// <summary>
    /// Builds a part target. The node stays null when the id is outside _partNodesById or the map
    /// isn't built. Part targets have an empty key.
    /// </summary>
    private PartWeightTarget CreatePartWeightTarget(int partId)
    {
        TreeNode? node = null;
        if (_partNodesById != null && (uint)partId < (uint)_partNodesById.Length)
            node = _partNodesById[partId];

        return new PartWeightTarget(
            PartWeightTargetKind.Part,
            partId,
            new[] { partId },
            node,
            MakePartLabelFull(partId),
            string.Empty);
    }

    /// <summary>
    /// A leaf part node becomes a single-part target. Any other node becomes a group target that
    /// holds all of its part ids, keyed by GetGroupWeightKey. The call fails when the node has no
    /// part ids or when the key is blank.
    /// </summary>
    private bool TryCreatePartWeightTargetFromNode(TreeNode? node, out PartWeightTarget target)
    {
        target = default;
        if (node == null)
            return false;

        int[] ids = GetPartIdsForNode(node);
        if (ids.Length == 0)
            return false;

        if (node.Tag is int id && id >= 0)
        {
            target = new PartWeightTarget(
                PartWeightTargetKind.Part,
                id,
                new[] { id },
                node,
                MakePartLabelFull(id),
                string.Empty);
            return true;
        }

        string key = GetGroupWeightKey(node);
        string name = BuildGroupWeightDisplayName(node);
        if (string.IsNullOrWhiteSpace(key))
            return false;

        target = new PartWeightTarget(
            PartWeightTargetKind.Group,
            -1,
            ids,
            node,
            name,
            key);
        return true;
    }

    /// <summary>
    /// Walks up from the parent to just below the root and skips leaf part nodes. It reports the
    /// first subassembly that has a Manual entry. The node itself is not checked, so a group with
    /// its own Manual weight can still be edited. The reported name is the stored GroupName, or the
    /// built display name when that is blank.
    /// </summary>
    private bool TryGetAncestorManualWeightLock(TreeNode? node, PartWeightProfile? profile, out string ancestorName)
    {
        ancestorName = string.Empty;
        if (node == null || profile == null || profile.Entries.Count <= 0)
            return false;

        for (TreeNode? parent = node.Parent; parent != null && parent != _partsRootNode; parent = parent.Parent)
        {
            if (parent.Tag is int parentPartId && parentPartId >= 0)
                continue;

            string key = GetGroupWeightKey(parent);
            var entry = FindExistingGroupWeightEntry(profile, key, BuildGroupWeightDisplayName(parent));
            if (entry == null || entry.Mode != PartWeightMode.Manual)
                continue;

            ancestorName = string.IsNullOrWhiteSpace(entry.GroupName)
                ? BuildGroupWeightDisplayName(parent)
                : entry.GroupName;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The button is enabled only when neither the UI nor native code is busy, a mesh is applied
    /// and a shape exists. With a profile and a selection other than the root, it is disabled while
    /// an ancestor holds a Manual lock. Reconciling first keeps lookups by id and name current for
    /// the lock check.
    /// </summary>
    private void UpdateMassButtonEnabled()
    {
        if (_btnMass == null)
            return;

        if (!_uiBusy && !_nativeBusy && _viewMeshApplied && _shape != null)
        {
            var p = _partWeightProfile;
            if (p != null && _treeParts?.SelectedNode is { } treeNode && treeNode != _partsRootNode)
            {
                ReconcilePartWeightEntriesWithCurrentParts(p);

                _btnMass.Enabled = !TryGetAncestorManualWeightLock(treeNode, p, out _);
                return;
            }

            _btnMass.Enabled = true;
            return;
        }

        _btnMass.Enabled = false;
    }

    /// <summary>
    /// Profiles are cached per model identity, compared without regard to case. On a miss, the
    /// stored JSON is tried and then a new profile is created. Every path reconciles entries with
    /// the current parts. A blank identity skips loading, and PersistPartWeightProfile will not
    /// write such a profile. With allowCreateIfMissing false and nothing loaded, the result is
    /// null.
    /// </summary>
    private PartWeightProfile EnsurePartWeightProfileForCurrentModel(bool refreshStatus = true, bool allowCreateIfMissing = true)
    {
        var modelPath = _loadedPath ?? string.Empty;
        var modelIdentity = GetMeasurementModelIdentity(modelPath);
        var modelName = GetMeasurementModelName(modelPath);

        if (_partWeightProfile != null &&
            string.Equals(_partWeightProfileModelIdentity, modelIdentity, StringComparison.OrdinalIgnoreCase))
        {
            ReconcilePartWeightEntriesWithCurrentParts(_partWeightProfile);
            if (refreshStatus)
                RefreshPartWeightStatusSuffix(_partWeightProfile);
            return _partWeightProfile;
        }

        if (!string.IsNullOrWhiteSpace(modelIdentity) &&
            PartWeightJsonStore.TryLoad(modelIdentity, out var loaded, out var loadDetail) &&
            loaded != null)
        {
            _partWeightProfile = loaded;
            _partWeightProfileModelIdentity = modelIdentity;
            ReconcilePartWeightEntriesWithCurrentParts(_partWeightProfile);
            Log($"[PartWeightStore] restored model='{loaded.ModelName}' detail={loadDetail}");
            if (refreshStatus)
                RefreshPartWeightStatusSuffix(_partWeightProfile);
            return _partWeightProfile;
        }

        if (!allowCreateIfMissing)
            return null;

        _partWeightProfile = new PartWeightProfile(modelIdentity, modelPath, modelName);
        _partWeightProfileModelIdentity = modelIdentity;
        ReconcilePartWeightEntriesWithCurrentParts(_partWeightProfile);

        if (!string.IsNullOrWhiteSpace(modelIdentity))
            Log($"[PartWeightStore] created model='{modelName}'");

        if (refreshStatus)
            RefreshPartWeightStatusSuffix(_partWeightProfile);
        return _partWeightProfile;
    }

    /// <summary>
    /// A profile with no entries deletes the stored JSON instead of writing an empty file, and a
    /// failed delete is only logged. A failed save is logged and leaves the status suffix as it
    /// was.
    /// </summary>
    private void PersistPartWeightProfile()
    {
        if (_partWeightProfile == null || string.IsNullOrWhiteSpace(_partWeightProfile.ModelIdentity))
            return;

        if (_partWeightProfile.Entries.Count <= 0)
        {
            if (!PartWeightJsonStore.TryDelete(_partWeightProfile.ModelIdentity, out var deleteDetail))
                Log($"[PartWeightStore] delete failed model='{_partWeightProfile.ModelName}' detail={deleteDetail}");
            RefreshPartWeightStatusSuffix(_partWeightProfile);
            return;
        }

        if (!PartWeightJsonStore.TrySave(_partWeightProfile, out var savedPath, out var saveDetail))
        {
            Log($"[PartWeightStore] save failed model='{_partWeightProfile.ModelName}' detail={saveDetail}");
            return;
        }

        Log($"[PartWeightStore] saved json='{savedPath}' detail={saveDetail}");
        RefreshPartWeightStatusSuffix(_partWeightProfile);
    }

    /// <summary>
    /// A Manual part entry returns its stored kilograms if they are zero or more. Otherwise the
    /// weight is volume times specific gravity, with the part id resolved again by name so the
    /// weight follows renumbered parts. Example: 50,000 mm³ at SG 7.85 gives 50 cm³ × 7.85 = 392.5
    /// g = 0.3925 kg. The result is null when the volume or the gravity is missing or not positive.
    /// </summary>
    private double? TryComputePartWeightKg(PartWeightEntry? entry, double? knownVolumeMm3 = null)
    {
        if (entry == null)
            return null;

        if (entry.TargetKind == PartWeightTargetKind.Group)
            return TryComputeGroupManualWeightKg(entry);

        if (entry.Mode == PartWeightMode.Manual)
        {
            // The negated comparison also rejects NaN, because every comparison with NaN is false.
            if (!(entry.ManualWeightKg >= 0d))
                return null;
            return entry.ManualWeightKg;
        }

        int resolvedPartId = ResolveCurrentPartIdForEntry(entry);
        if (resolvedPartId < 0)
            resolvedPartId = entry.PartId;

        // A known volume is used only when it is positive. Otherwise the volume is looked up for
        // the resolved part.
        double volumeMm3 = knownVolumeMm3 ?? 0d;
        if (!(volumeMm3 > 0d) && !TryGetPartVolume(resolvedPartId, out volumeMm3))
            return null;

        if (!(entry.SpecificGravity > 0d))
            return null;

        // mm^3 -> cm^3 -> g -> kg
        return (volumeMm3 / 1000d) * entry.SpecificGravity / 1000d;
    }

    /// <summary>
    /// Returns a value only for a Group entry in Manual mode with a non-negative, non-NaN weight.
    /// Every other entry gives null.
    /// </summary>
    private static double? TryComputeGroupManualWeightKg(PartWeightEntry? entry)
    {
        if (entry == null)
            return null;
        if (entry.TargetKind != PartWeightTargetKind.Group)
            return null;
        if (entry.Mode != PartWeightMode.Manual)
            return null;
        if (!(entry.ManualWeightKg >= 0d))
            return null;
        return entry.ManualWeightKg;
    }

    /// <summary>
    /// Gets the current model's profile (refreshing the status on the way) before totalling.
    /// </summary>
    private (double totalKg, int computedCount, int unresolvedCount) ComputeConfiguredPartWeightTotal()
    {
        var profile = EnsurePartWeightProfileForCurrentModel();
        return ComputeConfiguredPartWeightTotal(profile);
    }

    private (double totalKg, int computedCount, int unresolvedCount) ComputeConfiguredPartWeightTotal(PartWeightProfile? profile)
    {
        var summary = ComputeConfiguredWeightSummary(profile);
        return (summary.TotalKg, summary.ComputedCount, summary.UnresolvedCount);
    }

    /// <summary>
    /// When the tree exists, each top-level node is summed recursively. Entries not reachable from
    /// the tree are then ignored, and Manual group entries replace their subtrees. Without a tree,
    /// every entry is summed flat, so a Manual group and its parts are both counted. Example: a 1.2
    /// kg part and one unresolvable part give total 1.2, computed 1, unresolved 1.
    /// </summary>
    private PartWeightSummary ComputeConfiguredWeightSummary(PartWeightProfile? profile)
    {
        if (profile == null || profile.Entries.Count <= 0)
            return default;

        if (_partsRootNode == null)
        {
            double fallbackTotal = 0d;
            int fallbackComputed = 0;
            int fallbackUnresolved = 0;
            bool fallbackHasConfigured = false;
            for (int i = 0; i < profile.Entries.Count; i++)
            {
                var entry = profile.Entries[i];
                if (entry == null)
                    continue;

                var kg = entry.TargetKind == PartWeightTargetKind.Group
                    ? TryComputeGroupManualWeightKg(entry)
                    : TryComputePartWeightKg(entry);

                if (kg.HasValue)
                {
                    fallbackTotal += kg.Value;
                    fallbackComputed++;
                    fallbackHasConfigured = true;
                }
                else
                {
                    fallbackUnresolved++;
                    fallbackHasConfigured = true;
                }
            }
            return new PartWeightSummary(fallbackTotal, fallbackComputed, fallbackUnresolved, fallbackHasConfigured);
        }

        double total = 0d;
        int computedCount = 0;
        int unresolvedCount = 0;
        bool hasConfigured = false;

        foreach (TreeNode rootNode in _partsRootNode.Nodes)
        {
            var summary = ComputeNodeWeightSummary(rootNode, profile, null);
            total += summary.TotalKg;
            computedCount += summary.ComputedCount;
            unresolvedCount += summary.UnresolvedCount;
            hasConfigured |= summary.HasConfigured;
        }

        return new PartWeightSummary(total, computedCount, unresolvedCount, hasConfigured);
    }

    /// <summary>
    /// Recursive total for one node. A leaf contributes its entry as computed (1, 0) or unresolved
    /// (0, 1), and a leaf without an entry contributes nothing. A group with a Manual entry whose
    /// key differs from the ignored key returns that weight instead of its children. Example: group
    /// G set to Manual 5 kg, with children of 1 kg and 2 kg, gives 5 kg and computed 1. With G
    /// ignored it gives 3 kg and computed 2.
    /// </summary>
    private PartWeightSummary ComputeNodeWeightSummary(TreeNode? node, PartWeightProfile? profile, string? ignoreManualGroupKey = null)
    {
        if (node == null || profile == null)
            return default;

        if (node.Tag is int id && id >= 0)
        {
            string partName = MakePartLabelFull(id);
            var existingPartEntry = FindExistingPartWeightEntry(profile, id, partName);
            if (existingPartEntry == null)
                return default;

            var partKg = TryComputePartWeightKg(existingPartEntry);
            return partKg.HasValue
                ? new PartWeightSummary(partKg.Value, 1, 0, true)
                : new PartWeightSummary(0d, 0, 1, true);
        }

        string groupKey = GetGroupWeightKey(node);
        var groupEntry = FindExistingGroupWeightEntry(profile, groupKey, BuildGroupWeightDisplayName(node));
        if (groupEntry != null &&
            groupEntry.Mode == PartWeightMode.Manual &&
            !string.Equals(groupKey, ignoreManualGroupKey, StringComparison.OrdinalIgnoreCase))
        {
            var manualKg = TryComputeGroupManualWeightKg(groupEntry);
            return manualKg.HasValue
                ? new PartWeightSummary(manualKg.Value, 1, 0, true)
                : new PartWeightSummary(0d, 0, 1, true);
        }

        double total = 0d;
        int computedCount = 0;
        int unresolvedCount = 0;
        bool hasConfigured = false;

        foreach (TreeNode child in node.Nodes)
        {
            var childSummary = ComputeNodeWeightSummary(child, profile, ignoreManualGroupKey);
            total += childSummary.TotalKg;
            computedCount += childSummary.ComputedCount;
            unresolvedCount += childSummary.UnresolvedCount;
            hasConfigured |= childSummary.HasConfigured;
        }

        return new PartWeightSummary(total, computedCount, unresolvedCount, hasConfigured);
    }

    private PartWeightEntry? FindExistingWeightEntry(PartWeightProfile profile, PartWeightTarget target)
    {
        if (!target.IsGroup)
            return FindExistingPartWeightEntry(profile, target.PartId, target.DisplayName);

        return FindExistingGroupWeightEntry(profile, target.Key, target.DisplayName);
    }

    /// <summary>
    /// Looks up by part id first and refreshes the kind and name of the match. Failing that, the
    /// first Part entry with the same name (ignoring case) is rebound to the current id. This
    /// changes the entry in memory only; nothing is saved here.
    /// </summary>
    private PartWeightEntry? FindExistingPartWeightEntry(PartWeightProfile profile, int partId, string partName)
    {
        var existing = profile.FindEntry(partId);
        if (existing != null)
        {
            existing.TargetKind = PartWeightTargetKind.Part;
            if (!string.IsNullOrWhiteSpace(partName))
                existing.PartName = partName;
            return existing;
        }

        if (!string.IsNullOrWhiteSpace(partName))
        {
            for (int i = 0; i < profile.Entries.Count; i++)
            {
                var entry = profile.Entries[i];
                if (entry.TargetKind != PartWeightTargetKind.Part)
                    continue;
                if (string.Equals(entry.PartName, partName, StringComparison.OrdinalIgnoreCase))
                {
                    entry.PartId = partId;
                    return entry;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Works the same way for groups: it looks up by key first, then matches by name ignoring case,
    /// and rebinds the matched entry's GroupKey to the current key.
    /// </summary>
    private PartWeightEntry? FindExistingGroupWeightEntry(PartWeightProfile profile, string groupKey, string groupName)
    {
        var existing = profile.FindGroupEntry(groupKey);
        if (existing != null)
        {
            existing.TargetKind = PartWeightTargetKind.Group;
            if (!string.IsNullOrWhiteSpace(groupName))
                existing.GroupName = groupName;
            return existing;
        }

        if (!string.IsNullOrWhiteSpace(groupName))
        {
            for (int i = 0; i < profile.Entries.Count; i++)
            {
                var entry = profile.Entries[i];
                if (entry.TargetKind != PartWeightTargetKind.Group)
                    continue;
                if (string.Equals(entry.GroupName, groupName, StringComparison.OrdinalIgnoreCase))
                {
                    entry.GroupKey = groupKey;
                    return entry;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Works out which current part index the entry refers to. The stored id is kept when the label
    /// at that index still matches the stored name. Otherwise the first index whose label matches
    /// is used, and failing both, the stored id. Example: an entry with id 4 and name "Bracket",
    /// after a reload that puts "Bracket" at index 7, resolves to 7.
    /// </summary>
    private int ResolveCurrentPartIdForEntry(PartWeightEntry? entry)
    {
        if (entry == null || entry.TargetKind != PartWeightTargetKind.Part)
            return -1;

        string[]? currentNames = _meshParts?.PartNames ?? _partNamesCatalog;
        // With no name list, the stored id is taken as is, because there is nothing to check it
        // against.
        if (currentNames == null || currentNames.Length == 0)
            return entry.PartId;

        if ((uint)entry.PartId < (uint)currentNames.Length &&
            string.Equals(MakePartLabelFull(currentNames, entry.PartId), entry.PartName, StringComparison.OrdinalIgnoreCase))
        {
            return entry.PartId;
        }

        if (!string.IsNullOrWhiteSpace(entry.PartName))
        {
            for (int i = 0; i < currentNames.Length; i++)
            {
                if (string.Equals(MakePartLabelFull(currentNames, i), entry.PartName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }

        return entry.PartId;
    }
}
