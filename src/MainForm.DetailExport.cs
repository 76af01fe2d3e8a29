using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StepGeomChecker;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The export button of a part's detail window: the one-part export of the 3D Export button.
    /// </summary>
    private async Task ExportPartFromDetailAsync(
        IWin32Window owner,
        StepBridgeNative.ShapeHandle shape,
        int partId,
        string sourceFileName,
        string partName,
        SharedMesh detailMesh)
    {
        if (!await CanStartExportFromDetailAsync())
            return;

        Log($"[Export] from detail window: part={partId} name='{partName}' file='{sourceFileName}' tris={(detailMesh?.Indices.Length ?? 0) / 3}");
        await ExportOnePartAsync(partId);
    }

    /// <summary>
    /// The export button of a subassembly's detail window: the selection export of the 3D Export
    /// button for the window's parts, with the window's name as the selection label and its node
    /// path for the output folders, asking over the window.
    /// </summary>
    private async Task ExportNodeFromDetailAsync(IWin32Window owner, int[] partIds, string partName, string[] selectedNodeSegs)
    {
        if (!await CanStartExportFromDetailAsync())
            return;

        int[] ids = NormalizeHideOthersPartIds(partIds);
        if (ids.Length == 0)
        {
            MessageBox.Show(owner, "No export targets found.", "Export Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (ids.Length == 1)
        {
            await ExportOnePartAsync(ids[0]);
            return;
        }

        Log($"[Export] from detail window: node='{partName}' parts={ids.Length}");
        await ExportPartSelectionAsync(ids, partName, false, selectedNodeSegs ?? Array.Empty<string>(), owner);
    }

    /// <summary>
    /// The busy checks of the 3D Export button: nothing starts while the window or the view is
    /// busy or an export runs, and a background parts load is stopped first.
    /// </summary>
    private async Task<bool> CanStartExportFromDetailAsync()
    {
        if (_uiBusy || _viewBusyNative || _viewBusyLocal)
        {
            Log("[Export] ignored (busy)");
            return false;
        }
        if (_exporting)
            return false;
        if (_nativeBusy && !await EnsureBackgroundPartsLoadStoppedAsync("export"))
        {
            Log("[Export] ignored (native busy)");
            return false;
        }
        if (GetKnownPartCount() <= 0)
        {
            MessageBox.Show(this, "No parts found. Run Analyze first.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        return true;
    }
}
