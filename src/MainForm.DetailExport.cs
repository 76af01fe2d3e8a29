using System;
using System.IO;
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

        selectedNodeSegs ??= Array.Empty<string>();
        Log($"[Export] from detail window: node='{partName}' parts={ids.Length}");

        var mode = AskExportSelectedMode(partName, ids.Length, false, owner);
        if (mode == null) return;

        var fmt = AskExportPartsFormat(owner);
        if (fmt == null) return;

        if (fmt is ExportPartsFormat.Step)
        {
            var schema = AskStepApSchema(owner);
            if (schema == null) return;
            StepBridgeNative.PreferredStepApSchema = schema.Value;
        }

        if (fmt is ExportPartsFormat.Step or ExportPartsFormat.Iges)
        {
            if (_shape == null || _shape.Handle == IntPtr.Zero)
            {
                MessageBox.Show(owner, "Shape is required for STEP/IGES export. Run Analyze first.",
                    "Export Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        var stlSettings = new StlExportSettings(true, 0.0, 0.0, "current");
        if (fmt is ExportPartsFormat.Stl)
        {
            var asked = AskStlExportSettings(owner);
            if (asked == null) return;
            stlSettings = asked.Value;
        }

        var ext = fmt is ExportPartsFormat.Step ? ".step" :
                  fmt is ExportPartsFormat.Iges ? ".igs" :
                  fmt is ExportPartsFormat.Csv ? ".csv" : ".stl";

        string rootName = "assembly";
        try { if (!string.IsNullOrWhiteSpace(_loadedPath)) rootName = Path.GetFileNameWithoutExtension(_loadedPath); }
        catch { }

        // The same root folder rule as MakeExportRootFolderName, for the window's node.
        string exportRootName = selectedNodeSegs.Length > 0 ? SanitizeFileName(selectedNodeSegs[^1]) : SanitizeFileName(rootName);
        if (string.IsNullOrWhiteSpace(exportRootName))
            exportRootName = selectedNodeSegs.Length > 0 ? "subasm" : "assembly";

        if (fmt is ExportPartsFormat.Csv)
        {
            using var sfdCsv = new SaveFileDialog();
            sfdCsv.Title = "Export parts list (CSV)";
            sfdCsv.Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*";
            sfdCsv.FileName = SanitizeFileName(exportRootName) + "_parts.csv";
            sfdCsv.AddExtension = true;
            sfdCsv.DefaultExt = "csv";
            sfdCsv.OverwritePrompt = false;
            if (sfdCsv.ShowDialog(owner) != DialogResult.OK) return;
            await ExportPartsListCsvAsync(ids, sfdCsv.FileName, rootName, selectedNodeSegs, partName);
            return;
        }

        if (mode == ExportSelectedMode.PerPart)
        {
            using var fbd = new FolderBrowserDialog();
            fbd.Description = "Choose output folder. Selected parts are exported with tree hierarchy.";
            fbd.UseDescriptionForTitle = true;
            if (fbd.ShowDialog(owner) != DialogResult.OK) return;

            await ExportSelectedPartsToFolderAsync(ids, fmt.Value, ext, fbd.SelectedPath, rootName, selectedNodeSegs, exportRootName, stlSettings);
        }
        else
        {
            var filter =
                fmt is ExportPartsFormat.Step ? "STEP (*.step;*.stp)|*.step;*.stp|All files (*.*)|*.*" :
                fmt is ExportPartsFormat.Iges ? "IGES (*.igs;*.iges)|*.igs;*.iges|All files (*.*)|*.*" :
                "STL (*.stl)|*.stl|All files (*.*)|*.*";

            using var sfd = new SaveFileDialog();
            sfd.Title = "Export assembly (selected)";
            sfd.Filter = filter;
            sfd.FileName = SanitizeFileName(exportRootName) + ext;
            sfd.AddExtension = true;
            sfd.DefaultExt = ext.TrimStart('.');
            sfd.OverwritePrompt = false;
            if (sfd.ShowDialog(owner) != DialogResult.OK) return;

            await ExportSelectedAsAssemblyOneFileAsync(ids, fmt.Value, ext, sfd.FileName, exportRootName, partName, stlSettings);
        }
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
