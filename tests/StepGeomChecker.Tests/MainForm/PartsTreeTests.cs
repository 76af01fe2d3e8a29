/*
 * Drives the main window's parts tree on the bracket sample through its controls and its private
 * members. It checks focus from the tree and from view clicks, hiding other parts, STEP colours,
 * and the part detail window with its export. ClickView projects a world point to a pixel with the
 * view's own projection and sends raw mouse down and up events, while Select sets the tree's
 * selection directly. Each step pumps messages so the window's handlers run before the assertions
 * read its private fields. The export test answers its chain of dialogs from a timer in Answer,
 * writing into a temporary folder that Dispose removes.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// The parts tree of the bracket sample (BasePlate, Shaft, and BlockSub holding Block and Pin) in
/// the main window (jobs 13 to 20): focus from the tree and from clicks on the view, hide others,
/// STEP colours and the part detail window.
/// </summary>
public sealed class PartsTreeTests : IDisposable
{
    /// <summary>
    /// Broad enough to find private static and instance members of the window, its view and
    /// framework base classes.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Each test instance gets its own folder, so parallel or repeated runs never share export
    /// files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sgc-parts-" + Guid.NewGuid().ToString("N"));

    public PartsTreeTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Removal errors are ignored so that a file still in use cannot fail the test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static void Select(MainFormDriver d, TreeNode node)
    {
        // A selection made from code still raises the tree's events; the short pump lets the
        // window react before the test reads its state.
        d.Get<TreeView>("_treeParts").SelectedNode = node;
        MainFormDriver.Pump(50);
    }

    private static MeshViewDirectX View(MainFormDriver d) => (MeshViewDirectX)d.Get<IMeshView>("_meshView").ViewControl;

    /// <summary>
    /// Reads a field declared on the object's own runtime type; an inherited private field would
    /// not be found.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any)!.GetValue(o)!;

    private static int[] FacesOf(MainFormDriver d, int partId) => d.Get<Dictionary<int, int[]>>("_partToFaceIds")[partId];

    /// <summary>
    /// The parts that still have triangles in the mesh the window shows, sorted and unique, so sets
    /// can be compared.
    /// </summary>
    private static int[] PartsShown(MainFormDriver d) => d.Get<ISharedMesh>("_sharedMesh").TriPartIds.Distinct().OrderBy(p => p).ToArray();

    /// <summary>A left click on the view where the world point shows.</summary>
    private static void ClickView(MainFormDriver d, Vector3? world)
    {
        MeshViewDirectX view = View(d);
        // With no world point the click lands two pixels from the top-left corner, which the tests
        // use as empty space.
        Point p = new(2, 2);
        if (world.HasValue)
        {
            // The view's current projection state is built first, then passed to the projection
            // call, which returns the screen point through its third, out, argument.
            object state = typeof(MeshViewDirectX).GetMethod("BuildViewProjectionState", Any)!.Invoke(view, null)!;
            var args = new object?[] { world.Value, state, null };
            Assert.True((bool)typeof(MeshViewDirectX).GetMethod("TryProjectWorldToScreen", Any)!.Invoke(view, args)!);
            var at = (PointF)args[2]!;
            p = Point.Round(at);
        }
        // Down then up with no move between them is sent straight to the control's handlers, as a
        // single click.
        foreach (string m in new[] { "OnMouseDown", "OnMouseUp" })
            typeof(Control).GetMethod(m, Any)!.Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
        MainFormDriver.Pump(100);
    }

    [Fact]
    public void SelectingShaftFocusesItDimsTheOthersAndShowsItsWeight()
    {
        using var d = MainFormDriver.OpenBracket();
        int shaft = d.PartId("Shaft");
        // The weight profile is stored under this model identity; the finally block deletes it so
        // no weight is left for other tests.
        string identity = (string)d.Call("GetMeasurementModelIdentity", d.Get<string>("_loadedPath"))!;
        try
        {
            var profile = (PartWeightProfile)d.Call("EnsurePartWeightProfileForCurrentModel")!;
            // A manual 1.25 kg is set for the Shaft before selecting it, so the status must show
            // that weight.
            profile.UpsertEntry(new PartWeightEntry { PartId = shaft, PartName = "Shaft", Mode = PartWeightMode.Manual, ManualWeightKg = 1.25 });

            Select(d, d.Node("Shaft"));

            Assert.Equal(new[] { shaft }, d.Get<int[]>("_focusedPartIds"));
            // Focusing a part dims the rest of the view to 12 % opacity.
            Assert.Equal(0.12f, d.Get<IMeshView>("_meshView").Opacity, 3);
            // The view's highlight must cover exactly the Shaft's faces, compared without regard
            // to order.
            Assert.Equal(FacesOf(d, shaft).OrderBy(f => f), Field<int[]>(View(d), "_treeSelFaceIds").OrderBy(f => f));
            string status = d.Get<Label>("_lblStatus").Text;
            Assert.True(status.Contains("Shaft") && status.Contains("1.25 kg"), status);
        }
        finally
        {
            PartWeightJsonStore.TryDelete(identity, out _);
        }
    }

    [Fact]
    public void ClickOnTheShaftSelectsItsNodeAndEmptySpaceOrEscClearsTheFocus()
    {
        using var d = MainFormDriver.OpenBracket();
        TreeNode shaft = d.Node("Shaft");
        var tree = d.Get<TreeView>("_treeParts");

        // A point on the Shaft's top, away from the other parts, so the click can only hit the
        // Shaft.
        ClickView(d, new Vector3(30, 30, 60)); // the top of the Shaft
        Assert.Same(shaft, tree.SelectedNode);
        Assert.Equal(new[] { (int)shaft.Tag }, d.Get<int[]>("_focusedPartIds"));

        // A click on empty space moves the tree's selection to the root and clears the focus,
        // restoring full opacity.
        ClickView(d, null);
        Assert.Same(d.Get<TreeNode>("_partsRootNode"), tree.SelectedNode);
        Assert.Empty(d.Get<int[]>("_focusedPartIds"));
        Assert.Equal(1f, d.Get<IMeshView>("_meshView").Opacity, 3);

        Select(d, shaft);
        Assert.True((bool)d.Call("ProcessCmdKey", new Message(), Keys.Escape)!);
        Assert.Same(d.Get<TreeNode>("_partsRootNode"), tree.SelectedNode);
        Assert.Empty(d.Get<int[]>("_focusedPartIds"));
        // Escape also clears the view's face highlight, not just the window's focus list.
        Assert.Null(Field<int[]>(View(d), "_treeSelFaceIds"));
    }

    [Fact]
    public void HideOthersOnBlockSubShowsOnlyBlockAndPinUntilShowAllOrEsc()
    {
        using var d = MainFormDriver.OpenBracket();
        // All parts present before hiding, used to check that Show All brings back the whole
        // model.
        int[] all = PartsShown(d);
        int[] blockSub = new[] { d.PartId("Block"), d.PartId("Pin") }.OrderBy(p => p).ToArray();
        var showAll = d.Get<Button>("_btnHideOthersShowAll");

        Select(d, d.Node("BlockSub"));
        var hideOthers = d.Get<ToolStripMenuItem>("_miPartsHideOthers");
        hideOthers.PerformClick();
        MainFormDriver.Pump(100);
        Assert.True(d.Get<bool>("_isHideOthersActive"));
        Assert.Equal(blockSub, PartsShown(d));
        // The view is fed the reduced mesh, so its index count must equal that of the shared mesh.
        Assert.Equal(d.Get<ISharedMesh>("_sharedMesh").Indices.Length, Field<int[]>(View(d), "_indices").Length);
        Assert.True(showAll.Visible);
        // The shown set is not dimmed nor tinted as a focus, and a hidden part cannot be selected.
        Assert.Equal(1f, d.Get<IMeshView>("_meshView").Opacity, 3);
        Assert.Null(Field<int[]>(View(d), "_treeSelFaceIds"));
        // A mouse selection of a hidden part is refused in the tree's before-select step by
        // setting Cancel.
        var byMouse = new TreeViewCancelEventArgs(d.Node("Shaft"), false, TreeViewAction.ByMouse);
        typeof(TreeView).GetMethod("OnBeforeSelect", Any)!.Invoke(d.Get<TreeView>("_treeParts"), new object[] { byMouse });
        Assert.True(byMouse.Cancel);

        // Show all: the whole model again, plain (the view's cleared selection clears the focus).
        showAll.PerformClick();
        MainFormDriver.Pump(100);
        Assert.False(d.Get<bool>("_isHideOthersActive"));
        Assert.Equal(all, PartsShown(d));
        Assert.False(showAll.Visible);
        Assert.Empty(d.Get<int[]>("_focusedPartIds"));

        Select(d, d.Node("BlockSub"));
        hideOthers.PerformClick();
        Assert.True(d.Get<bool>("_isHideOthersActive"));
        // Escape leaves hide-others the same way Show All does.
        Assert.True((bool)d.Call("ProcessCmdKey", new Message(), Keys.Escape)!);
        Assert.False(d.Get<bool>("_isHideOthersActive"));
        Assert.Equal(all, PartsShown(d));
    }

    [Fact]
    public void StepColoursShowAndTurnOffAndBackOnForTheSelectedPartAndClear()
    {
        using var d = MainFormDriver.OpenBracket();
        int shaft = d.PartId("Shaft");
        MeshViewDirectX view = View(d);
        // The view's colour table is indexed by part id, and is null while STEP colours are off.
        StepBridgeNative.PartColorInfo[]? ViewPartColors() => Field<StepBridgeNative.PartColorInfo[]?>(view, "_partColors");

        var show = d.Get<ToolStripMenuItem>("_miUseStepColors");
        Assert.True(show.Enabled);
        // The first click turns STEP colours on; the last click in the test turns them off again.
        show.PerformClick();
        Assert.True(ViewPartColors()![shaft].HasColor);
        Vector4 red = ViewPartColors()![shaft].Color; // the Shaft is red in the file
        Assert.True(red.X > 0.8f && red.Y < 0.5f && red.Z < 0.5f, red.ToString());

        Select(d, d.Node("Shaft"));
        var disable = d.Get<ToolStripMenuItem>("_miDisableSelectedPartStepColor");
        var restore = d.Get<ToolStripMenuItem>("_miRestoreSelectedPartStepColor");
        var clear = d.Get<ToolStripMenuItem>("_miClearAllStepColorOverrides");
        // Restore is only enabled once the selected part has an override to undo.
        Assert.True(disable.Enabled);
        Assert.False(restore.Enabled);
        disable.PerformClick();
        Assert.False(ViewPartColors()![shaft].HasColor);
        Assert.True(restore.Enabled);

        restore.PerformClick();
        Assert.True(ViewPartColors()![shaft].HasColor);

        disable.PerformClick();
        Assert.True(clear.Enabled);
        // Clearing all overrides gives the Shaft its file colour again and empties the set of
        // turned-off parts.
        clear.PerformClick();
        Assert.True(ViewPartColors()![shaft].HasColor);
        Assert.Empty(d.Get<HashSet<int>>("_disabledColorPartIds"));

        show.PerformClick();
        Assert.Null(ViewPartColors());
    }

    [Fact]
    public void ShaftsDetailWindowShowsItAloneAndItsExportWritesIt()
    {
        using var d = MainFormDriver.OpenBracket();
        TreeNode shaft = d.Node("Shaft");
        int shaftId = (int)shaft.Tag;
        var mp = d.Get<StepBridgeNative.MeshParts>("_meshParts");
        var tree = d.Get<TreeView>("_treeParts");

        Select(d, shaft);
        // The double-click is sent to the tree's own handler, as the mouse would raise it.
        typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", Any)!.Invoke(tree,
            new object[] { new TreeNodeMouseClickEventArgs(shaft, MouseButtons.Left, 2, 0, 0) });
        MainFormDriver.Pump(300);

        var forms = d.Get<List<PartDetailForm>>("_partDetailForms");
        PartDetailForm detail = Assert.Single(forms);
        var detailView = (MeshViewDirectX)detail.Controls.OfType<MeshViewDirectX>().Single();
        // The detail view holds only the Shaft: its triangle count (indices over three) equals the
        // Shaft's triangles in the full mesh.
        Assert.Equal(mp.TriPartIds!.Count(p => p == shaftId), Field<int[]>(detailView, "_indices").Length / 3);

        string path = Path.Combine(_dir, "shaft.step");
        var answers = new List<string>();
        // The export opens a chain of modal dialogs. This timer keeps answering them while the
        // button click is still blocked inside their loops.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, __) => Answer(d, detail, path, answers);
        timer.Start();
        // The detail form's panels hold exactly one button between them, the export.
        detail.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single().PerformClick();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Waits until the file exists and the closing message has been seen. After 60 s it fails
        // and lists the answers given, which shows where the chain stopped.
        while (!File.Exists(path) || !answers.Contains("message"))
        {
            Assert.True(sw.ElapsedMilliseconds < 60000, string.Join(",", answers));
            MainFormDriver.Pump(50);
        }
        timer.Stop();

        // The written file is loaded back; it must load without error and hold one part.
        var (rc, msg, shape, _) = StepBridgeNative.LoadTimed(path);
        Assert.True(rc == 0, msg);
        using (shape)
            Assert.Equal(1, StepBridgeNative.TryGetPartCount(shape).count);

        detail.Close();
        MainFormDriver.Pump(50);
        // A detail form removes itself from the window's list when closed.
        Assert.Empty(forms);
    }

    /// <summary>Answers the export's dialogs: STEP, AP214, the file name, then the closing message.</summary>
    private static void Answer(MainFormDriver d, Form detail, string path, List<string> answers)
    {
        // Runs on every tick, so a dialog may be found on a later tick than the one that opened
        // it.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
        {
            if (ReferenceEquals(f, d.Form) || ReferenceEquals(f, detail)) continue;
            // Each dialog is recognised by its buttons, checked in this order: a format choice
            // with a STEP button, a choice with a button starting "AP214", then a file dialog with
            // a combo box and a Save button. Any other form is taken as the closing message and
            // closed.
            var buttons = MainFormDriver.All<Button>(f).ToList();
            if (buttons.FirstOrDefault(b => b.Text == "STEP") is { } step) { answers.Add("STEP"); step.PerformClick(); }
            else if (buttons.FirstOrDefault(b => b.Text.StartsWith("AP214")) is { } ap) { answers.Add("AP214"); ap.PerformClick(); }
            else if (MainFormDriver.All<ComboBox>(f).Any() && buttons.FirstOrDefault(b => b.Text == "Save" || b.Text == "&Save") is { } save)
            {
                answers.Add("save");
                // The file name is typed into the first combo box whose text ends in ".step",
                // taken as the proposed name.
                MainFormDriver.All<ComboBox>(f).First(c => c.Text.EndsWith(".step")).Text = path;
                save.PerformClick();
            }
            else { answers.Add("message"); f.Close(); }
        }
    }

}
