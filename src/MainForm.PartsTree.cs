using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace StepGeomChecker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Part ids under a tree node, as a canonical set (distinct, ascending): a part leaf gives its
    /// own id, any other node every part below it; the root gives all parts. Placeholder nodes
    /// ("Loading parts...", "No parts") give none.
    /// </summary>
    private int[] GetPartIdsForNode(TreeNode node)
    {
        if (node == null)
            return Array.Empty<int>();

        if (node.Tag is int pid && pid >= 0)
            return new[] { pid };

        var ids = new List<int>();
        CollectPartIds(node, ids);
        return NormalizeHideOthersPartIds(ids.ToArray());
    }

    /// <summary>
    /// A detail window can be opened for a part or a subassembly that has parts, not for the root
    /// (the whole model is already in the main view).
    /// </summary>
    private bool CanOpenPartsNode(TreeNode node)
    {
        if (node == null || ReferenceEquals(node, _partsRootNode))
            return false;

        return GetPartIdsForNode(node).Length > 0;
    }

    /// <summary>
    /// The tree selection is the part focus: a part or subassembly node focuses its parts, the
    /// root clears the focus. The status shows the node and its weight.
    /// </summary>
    private void OnPartsTreeSelectionChanged()
    {
        TreeNode node = _treeParts?.SelectedNode;
        bool isRoot = node == null || ReferenceEquals(node, _partsRootNode);
        int[] ids = isRoot ? Array.Empty<int>() : GetPartIdsForNode(node);

        _focusedPartIds = ids;
        _focusedPartId = !isRoot && node.Tag is int pid && pid >= 0 ? pid : -1;
        ApplyPartFocusToView(false);

        if (ids.Length == 0)
            return;

        Log($"[PartsTree] select: node='{node.Text}' parts={ids.Length}");
        string name = BuildOpenableNodeDisplayName(node);
        string text = _focusedPartId >= 0
            ? UiText($"選択: {name}", $"Selected: {name}")
            : UiText($"選択: {name} ({ids.Length} 部品)", $"Selected: {name} ({ids.Length} parts)");
        SetStatus(AppendSelectedNodeWeightStatus(text, node));
    }

    /// <summary>
    /// Shows the focus in the view: the focused parts' faces get the tree-selection overlay and
    /// the whole model is drawn at PartFocusOthersOpacityScale of the opacity (DirectX only, the
    /// one view with a tree-selection overlay). In hide-others mode the model stays at full
    /// opacity, and the overlay is left off when the focus is the shown set itself. A measurement
    /// mode owns the overlay, so nothing is pushed then. fitView is true when the view's state may
    /// no longer match the focus (a mesh was applied, a measurement mode ended): the faces are then
    /// pushed again even for the part pushed last; from the tree an unchanged part is skipped.
    /// </summary>
    private void ApplyPartFocusToView(bool fitView)
    {
        if (_meshView == null || IsMeasurementInteractionModeActive())
            return;

        if (_meshView.ViewControl is MeshViewDirectX dx)
        {
            int[] faceIds = BuildFocusedFaceIdsForView();
            int pushed = faceIds.Length > 0 ? _focusedPartId : -1;
            if (fitView || pushed < 0 || pushed != _dxSelectionPartId)
            {
                if (faceIds.Length > 0)
                    dx.SetTreeSelectionFaces(faceIds);
                else
                    dx.ClearTreeSelection();
            }
            _dxSelectionPartId = pushed;
        }

        ApplyPartFocusOpacityOnly();
        _meshView.InvalidateView();
    }

    /// <summary>
    /// Face ids of the focused parts, each once; none when there is no focus or when the focus is
    /// exactly the set that hide-others shows.
    /// </summary>
    private int[] BuildFocusedFaceIdsForView()
    {
        int[] focused = _focusedPartIds ?? Array.Empty<int>();
        if (focused.Length == 0 || _partToFaceIds == null)
            return Array.Empty<int>();

        if (_isHideOthersActive &&
            HaveSamePartIdSet(NormalizeHideOthersPartIds(focused), NormalizeHideOthersPartIds(_hideOthersTargetPartIds)))
            return Array.Empty<int>();

        var state = new UniqueFaceIdState { seen = new HashSet<int>(), list = new List<int>() };
        for (int i = 0; i < focused.Length; i++)
        {
            if (_partToFaceIds.TryGetValue(focused[i], out int[] fids))
                AddUniqueFaceIds(fids, ref state);
        }
        return state.list.ToArray();
    }

    /// <summary>
    /// Sets the view's opacity from the opacity control, scaled by PartFocusOthersOpacityScale
    /// while a part focus is shown (DirectX, no hide-others, no measurement mode).
    /// </summary>
    private void ApplyPartFocusOpacityOnly()
    {
        if (_meshView == null || _numOpacity == null)
            return;

        float opacity = (float)_numOpacity.Value / 100.0f;
        bool smoke = _meshView.ViewControl is MeshViewDirectX &&
                     !_isHideOthersActive &&
                     !IsMeasurementInteractionModeActive() &&
                     _focusedPartIds != null && _focusedPartIds.Length > 0;
        _meshView.Opacity = smoke ? opacity * PartFocusOthersOpacityScale : opacity;
    }

    /// <summary>
    /// A pick in the view selects the picked part's node (face id through the face-to-part map, or
    /// else the triangle's part id in the shown mesh), which focuses it.
    /// </summary>
    private void TrySyncPartsTreeFromPick(int tri, int faceId)
    {
        if (_treeParts == null || _partNodesById == null)
            return;

        int partId = -1;
        if (faceId >= 0 && _faceToPart != null && _faceToPart.TryGetValue(faceId, out int facePart))
            partId = facePart;
        else if (tri >= 0 && _sharedMesh?.TriPartIds is { } triPartIds && tri < triPartIds.Length)
            partId = triPartIds[tri];

        if ((uint)partId >= (uint)_partNodesById.Length || _partNodesById[partId] == null)
            return;

        SelectPartsTreeNode(partId, suppressSolo: false);
    }

    /// <summary>
    /// Shows only the node's parts in the view (DirectX only, like the rest of hide-others; the
    /// root is not a target).
    /// </summary>
    private void ActivateHideOthersForNode(TreeNode node)
    {
        if (node == null || ReferenceEquals(node, _partsRootNode) || _meshParts == null || !_viewMeshApplied)
            return;
        if (_rendererKind != RendererKind.DirectX)
        {
            SetStatus(UiText("他の部品を隠す: DirectX 表示でのみ使えます。", "Hide others works with the DirectX renderer only."));
            return;
        }

        int[] ids = GetPartIdsForNode(node);
        if (ids.Length == 0)
            return;

        _isHideOthersActive = true;
        _hideOthersTargetPartIds = ids;
        _hideOthersSourceNode = node;
        _measurementSession?.UpdateHideOthersScope(ids);

        RebuildDisplayedMeshFromCurrentState(true);
        UpdateHideOthersIndicator();

        string name = BuildOpenableNodeDisplayName(node);
        Log($"[HideOthers] on: node='{node.Text}' parts={ids.Length}");
        SetStatus(UiText($"他の部品を非表示: {name}", $"Other parts hidden: {name}"));
    }

    /// <summary>
    /// Shows all parts again. fitToView is passed on to the rebuilt mesh: true from the Show All
    /// button, false from Esc (the camera stays). Applying the mesh clears the view's selection,
    /// which (as for a click on empty space) also clears the part focus.
    /// </summary>
    private void DeactivateHideOthers(bool fitToView)
    {
        if (!_isHideOthersActive)
            return;

        ResetHideOthersStateCore();
        RebuildDisplayedMeshFromCurrentState(fitToView);

        Log("[HideOthers] off");
        SetStatus(UiText("すべての部品を表示しました。", "All parts shown."));
    }

    /// <summary>
    /// Clears the hide-others state (and the measurement session's scope) without touching the
    /// view's mesh; the caller rebuilds it when needed.
    /// </summary>
    private void ResetHideOthersStateCore()
    {
        _isHideOthersActive = false;
        _hideOthersTargetPartIds = Array.Empty<int>();
        _hideOthersSourceNode = null;
        _measurementSession?.UpdateHideOthersScope(null);
        UpdateHideOthersIndicator();
    }

    /// <summary>
    /// The state label and the Show All button are shown only while others are hidden; the
    /// context menu offers Hide Others for a non-root node with parts (DirectX, mesh shown, idle)
    /// and Show All while others are hidden.
    /// </summary>
    private void UpdateHideOthersIndicator()
    {
        bool active = _isHideOthersActive;
        TreeNode node = _treeParts?.SelectedNode;
        bool canHide = !active &&
                       node != null &&
                       !ReferenceEquals(node, _partsRootNode) &&
                       _rendererKind == RendererKind.DirectX &&
                       _viewMeshApplied &&
                       _meshParts != null &&
                       !_uiBusy &&
                       GetPartIdsForNode(node).Length > 0;

        if (_lblHideOthersState != null)
            _lblHideOthersState.Visible = active;
        if (_btnHideOthersShowAll != null)
        {
            _btnHideOthersShowAll.Visible = active;
            _btnHideOthersShowAll.Enabled = active;
        }
        if (_miPartsHideOthers != null)
            _miPartsHideOthers.Enabled = canHide;
        if (_miPartsShowAll != null)
            _miPartsShowAll.Enabled = active;

        _treeParts?.Invalidate();
    }

    /// <summary>
    /// In hide-others mode a node whose parts are all hidden cannot be selected by the user, as
    /// their faces cannot be picked in the view.
    /// </summary>
    private void HandlePartsTreeBeforeSelect(TreeViewCancelEventArgs e)
    {
        if (e?.Node == null || e.Action == TreeViewAction.Unknown || !_isHideOthersActive)
            return;

        if (!NodeHasShownPart(e.Node))
            e.Cancel = true;
    }

    private bool NodeHasShownPart(TreeNode node)
    {
        if (!_isHideOthersActive)
            return true;

        int[] ids = GetPartIdsForNode(node);
        for (int i = 0; i < ids.Length; i++)
        {
            if (Array.IndexOf(_hideOthersTargetPartIds, ids[i]) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A right click selects the clicked node, so the context menu acts on it (not a node whose
    /// parts are all hidden, as for a left click).
    /// </summary>
    private void HandlePartsTreeNodeMouseClick(TreeNodeMouseClickEventArgs e)
    {
        if (_treeParts == null || e?.Node == null || e.Button != MouseButtons.Right || !NodeHasShownPart(e.Node))
            return;

        if (!ReferenceEquals(_treeParts.SelectedNode, e.Node))
            _treeParts.SelectedNode = e.Node;
    }

    /// <summary>
    /// A double click opens the node in its own detail window (not a node whose parts are all
    /// hidden, which cannot be selected).
    /// </summary>
    private void HandlePartsTreeNodeMouseDoubleClick(TreeNodeMouseClickEventArgs e)
    {
        if (_treeParts == null || e?.Node == null || e.Button != MouseButtons.Left || !NodeHasShownPart(e.Node))
            return;

        if (!ReferenceEquals(_treeParts.SelectedNode, e.Node))
            _treeParts.SelectedNode = e.Node;
        OpenSelectedPartDetailWindowFromTree();
    }

    /// <summary>
    /// Tracks the node under the mouse, which DrawPartsTreeNode marks.
    /// </summary>
    private void HandlePartsTreeMouseMove(MouseEventArgs e)
    {
        if (_treeParts == null)
            return;

        TreeNode hover = _treeParts.GetNodeAt(e.Location);
        if (ReferenceEquals(hover, _hideOthersHoverNode))
            return;

        _hideOthersHoverNode = hover;
        _treeParts.Invalidate();
    }

    private void HandlePartsTreeMouseLeave()
    {
        if (_treeParts == null || _hideOthersHoverNode == null)
            return;

        _hideOthersHoverNode = null;
        _treeParts.Invalidate();
    }

    /// <summary>
    /// Draws a node's text: the selection in the accent colour even while the tree has no focus,
    /// the hide-others source node on orange, the hovered node on the soft accent, and in
    /// hide-others mode the nodes whose parts are hidden in the muted colour.
    /// </summary>
    private void DrawPartsTreeNode(DrawTreeNodeEventArgs e)
    {
        if (e?.Node == null || _treeParts == null)
            return;
        Rectangle bounds = e.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        TreeNode node = e.Node;
        bool selected = ReferenceEquals(_treeParts.SelectedNode, node);
        bool source = _isHideOthersActive && ReferenceEquals(node, _hideOthersSourceNode);
        bool hover = ReferenceEquals(node, _hideOthersHoverNode);

        Color back = selected ? UiTheme.Accent
            : source ? PartsHighlightOrange
            : hover ? UiTheme.AccentSoft
            : _treeParts.BackColor;
        Color fore = selected ? Color.White
            : !NodeHasShownPart(node) ? UiTheme.MutedText
            : UiTheme.Text;

        using (var brush = new SolidBrush(back))
            e.Graphics.FillRectangle(brush, bounds);
        TextRenderer.DrawText(
            e.Graphics,
            node.Text,
            node.NodeFont ?? _treeParts.Font,
            bounds,
            fore,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }
}
