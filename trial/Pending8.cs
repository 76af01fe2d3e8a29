// TRIAL ONLY (compiled with -p:TrialMainForm=true, never in the program): throwaway
// declarations of the MainForm members that issue 8 writes for real. The helper on issue 8
// deletes this file once its members exist.
using System.Threading;
using System.Threading.Tasks;

namespace StepGeomChecker
{
    public sealed partial class MainForm
    {
        private Task ExportNodeFromDetailAsync(IWin32Window owner, int[] partIds, string partName, string[] selectedNodeSegs) => throw new NotImplementedException();
        private Task ExportPartFromDetailAsync(IWin32Window owner, StepBridgeNative.ShapeHandle shape, int partId, string sourceFileName, string partName, SharedMesh detailMesh) => throw new NotImplementedException();
        private bool CanOpenPartsNode(TreeNode node) => throw new NotImplementedException();
        private int[] GetPartIdsForNode(TreeNode node) => throw new NotImplementedException();
        private string[] GetNodeSegmentsForExport(TreeNode node) => throw new NotImplementedException();
        private void ActivateHideOthersForNode(TreeNode node) => throw new NotImplementedException();
        private void ApplyPartFocusOpacityOnly() => throw new NotImplementedException();
        private void ApplyPartFocusToView(bool fitView) => throw new NotImplementedException();
        private void DeactivateHideOthers(bool x) => throw new NotImplementedException();
        private void DrawPartsTreeNode(DrawTreeNodeEventArgs e) => throw new NotImplementedException();
        private void HandlePartsTreeBeforeSelect(TreeViewCancelEventArgs e) => throw new NotImplementedException();
        private void HandlePartsTreeMouseLeave() => throw new NotImplementedException();
        private void HandlePartsTreeMouseMove(MouseEventArgs e) => throw new NotImplementedException();
        private void HandlePartsTreeNodeMouseClick(TreeNodeMouseClickEventArgs e) => throw new NotImplementedException();
        private void HandlePartsTreeNodeMouseDoubleClick(TreeNodeMouseClickEventArgs e) => throw new NotImplementedException();
        private void OnPartsTreeSelectionChanged() => throw new NotImplementedException();
        private void ResetHideOthersStateCore() => throw new NotImplementedException();
        private void TrySyncPartsTreeFromPick(int tri, int faceId) => throw new NotImplementedException();
        private void UpdateHideOthersIndicator() => throw new NotImplementedException();
    }

    internal sealed class PartDetailForm : Form
    {
        public PartDetailForm(string sourceFileName, string partName, int exportPartId, SharedMesh detailMesh, StepBridgeNative.ShapeHandle shape, object nativeLock, Dictionary<int, int>? faceToPart, int[] partIds, bool useJapanese, Action<string> log) => throw new NotImplementedException();
        public Func<IWin32Window, Task>? ExportRequestedAsync { get; set; }
        public void SetExportEnabled(bool enabled) => throw new NotImplementedException();
    }
}
