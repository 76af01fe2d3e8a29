/*
 * Exercises the main window's export code on the bracket sample through its private methods, below
 * the dialogs that pick format, quality and file. It then checks the written files: STEP files are
 * loaded back through StepBridgeNative to count their parts, binary STL files are parsed for their
 * header and triangles, and CSV parts lists are split into columns. Each test instance writes into
 * its own temporary folder, which the constructor creates and Dispose removes. ClosingDialogs runs
 * an export while a timer closes the message boxes it ends with and records their texts. One test
 * instead answers the real question dialogs by clicking their buttons.
 */
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// 3D export on the loaded bracket assembly (BasePlate, Shaft, and BlockSub holding Block and
/// Pin), through the window's methods below its format, quality and file dialogs; the message
/// boxes they end with are closed as they open. Written files are read back.
/// </summary>
public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// The flags reach members and nested types whatever their visibility.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each test instance gets a folder of
    /// its own.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sgc-export-" + Guid.NewGuid().ToString("N"));

    public ExportTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Cleanup errors are ignored, so a file still held open cannot fail a test after its
        // asserts have passed.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Builds a value of one of MainForm's nested enums from its member name, as in
    /// Nested("ExportPartsFormat", "Step").
    /// </summary>
    private static object Nested(string type, string member)
        => Enum.Parse(typeof(MainForm).GetNestedType(type, Any)!, member);

    /// <summary>
    /// Creates MainForm's nested StlExportSettings through the constructor taking these four values
    /// in this order; the tests pass 0 for both numbers when useCurrentMesh is true.
    /// </summary>
    private static object Stl(bool useCurrentMesh, double deflectionMm, double angleDeg, string label)
        => Activator.CreateInstance(typeof(MainForm).GetNestedType("StlExportSettings", Any)!, useCurrentMesh, deflectionMm, angleDeg, label)!;

    /// <summary>Runs the action while closing every modal window that opens; gives their texts.</summary>
    private static List<string> ClosingDialogs(MainFormDriver d, Action action)
    {
        var texts = new List<string>();
        // The timer ticks on the UI thread while the action pumps messages, and a modal box runs
        // its own message loop, so a box that waits for an answer is still closed.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, __) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                // Only modal ones: a window another test left open is not this export's.
                if (ReferenceEquals(f, d.Form) || !f.Modal) continue;
                // Mono's message box keeps its text in a private field.
                texts.Add(f.GetType().GetField("msgbox_text", Any)?.GetValue(f) as string ?? f.Text);
                f.Close();
            }
        };
        timer.Start();
        action();
        return texts;
    }

    private static int LoadedPartCount(string path)
    {
        // The test requires return code 0, the fourth value is not used, and the shape is disposed
        // once its parts are counted.
        var (rc, msg, shape, _) = StepBridgeNative.LoadTimed(path);
        Assert.True(rc == 0, $"rc={rc} msg={msg} path={path}");
        using (shape)
            return StepBridgeNative.TryGetPartCount(shape).count;
    }

    /// <summary>A binary STL's header text and its triangles' vertices, checked against the file size.</summary>
    private static (string header, Vector3[][] tris) ReadStl(string path)
    {
        // Binary STL: an 80-byte header, a uint32 triangle count at offset 80, then 50 bytes per
        // triangle. Those bytes are a 12-byte normal, three 12-byte vertices and a 2-byte
        // attribute, so 100 triangles make 84 + 5000 = 5084 bytes. The offset below skips the
        // normal.
        byte[] b = File.ReadAllBytes(path);
        int n = (int)BitConverter.ToUInt32(b, 80);
        Assert.Equal(84 + 50 * n, b.Length);
        var tris = new Vector3[n][];
        for (int t = 0; t < n; t++)
        {
            int o = 84 + 50 * t + 12;
            tris[t] = Enumerable.Range(0, 3).Select(k => new Vector3(
                BitConverter.ToSingle(b, o + 12 * k), BitConverter.ToSingle(b, o + 12 * k + 4), BitConverter.ToSingle(b, o + 12 * k + 8))).ToArray();
        }
        // The header is NUL-padded to 80 bytes, so trailing NULs are trimmed before the compare.
        return (Encoding.ASCII.GetString(b, 0, 80).TrimEnd('\0'), tris);
    }

    /// <summary>
    /// Counts the triangles whose part id is among the given ids, because TriPartIds holds one id
    /// per triangle.
    /// </summary>
    private static int TrianglesOf(StepBridgeNative.MeshParts mp, params int[] partIds)
        => mp.TriPartIds!.Count(partIds.Contains);

    [Fact]
    public void OnePartAsStepLoadsBackAsOnePart()
    {
        using var d = MainFormDriver.OpenBracket();
        // PartId reads the id from the tree node's Tag.
        int shaft = d.PartId("Shaft");

        // Builds a per-part STEP plan for the Shaft alone into the test folder; RunExportPlanAsync
        // returns ok and ng counts with log lines, and exactly one file named after the part must
        // result.
        var plan = d.Call("BuildExportPlan", null, false, Nested("ExportSelectedMode", "PerPart"), Nested("ExportPartsFormat", "Step"),
            new[] { shaft }, _dir, "bracket-assembly", "bracket-assembly", Array.Empty<string>());
        var run = (Task<(int ok, int ng, List<string> logs)>)d.Call("RunExportPlanAsync", plan, ".step", Nested("ExportPartsFormat", "Step"),
            CancellationToken.None, "Exporting")!;
        MainFormDriver.Wait(run);

        Assert.Equal((1, 0), (run.Result.ok, run.Result.ng));
        string file = Assert.Single(Directory.GetFiles(_dir));
        Assert.Equal("Shaft.step", Path.GetFileName(file));
        Assert.Equal(1, LoadedPartCount(file));
    }

    [Fact]
    public void SubassemblyOneFilePerPartKeepsItsTreeAsFolders()
    {
        using var d = MainFormDriver.OpenBracket();
        // Pumping after the selection lets queued work run before the selected ids and path
        // segments are read.
        d.Get<TreeView>("_treeParts").SelectedNode = d.Node("BlockSub");
        MainFormDriver.Pump(100);
        int[] ids = (int[])d.Call("GetSelectedPartIdsFromTree")!;
        string[] segs = (string[])d.Call("GetSelectedNodeSegmentsForExport")!;
        string root = (string)d.Call("MakeExportRootFolderName", "bracket-assembly")!;

        ClosingDialogs(d, () => d.Await("ExportSelectedPartsToFolderAsync", ids, Nested("ExportPartsFormat", "Step"), ".step", _dir,
            "bracket-assembly", segs, root, Stl(true, 0, 0, "current")));

        var files = Directory.GetFiles(_dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(_dir.Length + 1)).OrderBy(f => f).ToArray();
        // Per-part files go into a folder named for the selected subassembly. Each is named with
        // the part id in four digits, an underscore and the part name, e.g. 0002_Block.step if
        // Block's id were 2, and no other files may appear.
        Assert.Equal(new[] { Path.Combine("BlockSub", $"{d.PartId("Block"):D4}_Block.step"), Path.Combine("BlockSub", $"{d.PartId("Pin"):D4}_Pin.step") }, files);
        Assert.All(files, f => Assert.Equal(1, LoadedPartCount(Path.Combine(_dir, f))));
    }

    [Fact]
    public void OnePartStlHoldsThatPartsTrianglesAtTheChosenQuality()
    {
        using var d = MainFormDriver.OpenBracket();
        int shaft = d.PartId("Shaft");
        MethodInfo prepare = typeof(MainForm).GetMethod("PrepareStlMeshPartsForExport", Any)!;

        // Prepares a mesh for the given settings, writes only the Shaft's triangles from it as
        // binary STL, and checks that the file matches that mesh's Shaft triangles; the third
        // invoke argument is passed as null.
        int Export(object settings, string name)
        {
            var args = new object?[] { settings, CancellationToken.None, null };
            var mp = (StepBridgeNative.MeshParts)prepare.Invoke(d.Form, args)!;
            string path = Path.Combine(_dir, name);
            d.Call("WriteBinaryStlFromMeshParts", path, mp, shaft, CancellationToken.None);

            var (header, tris) = ReadStl(path);
            // The header carries the part id in four digits, e.g. "StepGeomChecker part 0001" for
            // id 1.
            Assert.Equal($"StepGeomChecker part {shaft:D4}", header);
            Assert.Equal(TrianglesOf(mp, shaft), tris.Length);
            // The Shaft is a cylinder of radius 6 about x = y = 30: every vertex lies on it.
            Assert.All(tris.SelectMany(t => t), v => Assert.True(new Vector2(v.X - 30, v.Y - 30).Length() < 6.01f, v.ToString()));
            return tris.Length;
        }

        // Deflection 0.08 with angle 15 against 0.01 with angle 5: the finer settings must give
        // the Shaft more triangles.
        int draft = Export(Stl(false, 0.08, 15, "draft"), "draft.stl");
        int fine = Export(Stl(false, 0.01, 5, "fine"), "fine.stl");
        Assert.True(fine > draft, $"fine={fine} draft={draft}");
    }

    [Fact]
    public void SelectionAsOneStepFileLoadsBackWithItsFourParts()
    {
        using var d = MainFormDriver.OpenBracket();
        // The root selection yields the ids of all four parts.
        int[] ids = (int[])d.Call("BuildRootSelectionPartIds")!;
        string path = Path.Combine(_dir, "bracket.step");

        ClosingDialogs(d, () => d.Await("ExportSelectedAsAssemblyOneFileAsync", ids, Nested("ExportPartsFormat", "Step"), ".step", path,
            "bracket-assembly", "bracket-assembly", Stl(true, 0, 0, "current")));

        // The single STEP file must load back with all four parts.
        Assert.Equal(4, LoadedPartCount(path));
    }

    [Fact]
    public void SelectionAsOneStlFileHoldsTheSelectedPartsTriangles()
    {
        using var d = MainFormDriver.OpenBracket();
        int[] ids = { d.PartId("Block"), d.PartId("Pin") };
        string path = Path.Combine(_dir, "blocksub.stl");

        ClosingDialogs(d, () => d.Await("ExportSelectedAsAssemblyOneFileAsync", ids, Nested("ExportPartsFormat", "Stl"), ".stl", path,
            "BlockSub", "BlockSub", Stl(true, 0, 0, "current")));

        var (_, tris) = ReadStl(path);
        // With useCurrentMesh true, the file must hold exactly the Block's and Pin's triangles
        // from the window's current mesh.
        Assert.Equal(TrianglesOf(d.Get<StepBridgeNative.MeshParts>("_meshParts"), ids), tris.Length);
        // Block spans x 60..90 and the Pin stands on it.
        Assert.All(tris.SelectMany(t => t), v => Assert.InRange(v.X, 59.99f, 90.01f));
    }

    [Fact]
    public void PartsListCsvNamesTheFourPartsWithTheirTreePaths()
    {
        using var d = MainFormDriver.OpenBracket();
        int[] ids = (int[])d.Call("BuildRootSelectionPartIds")!;
        string path = Path.Combine(_dir, "parts.csv");

        // The list covers the four root part ids and is written to the given CSV path.
        ClosingDialogs(d, () => d.Await("ExportPartsListCsvAsync", ids, path, "bracket-assembly", Array.Empty<string>(), "Parts"));

        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        // The header must start with these columns; further columns may follow.
        Assert.StartsWith("PartId,TreePath,LeafName,RawName,Level1", lines[0]);
        // Maps the leaf name in the third column to the tree path in the second; ToDictionary
        // throws on a repeated leaf name, so each part must appear once.
        var paths = lines.Skip(1).Select(l => l.Split(',')).ToDictionary(c => c[2], c => c[1]);
        Assert.Equal(new[] { "BasePlate", "Block", "Pin", "Shaft" }, paths.Keys.OrderBy(k => k));
        Assert.EndsWith("BlockSub/Block", paths["Block"]);
        Assert.EndsWith("BlockSub/Pin", paths["Pin"]);
        // The Shaft sits directly under the assembly, so its path must not pass through BlockSub.
        Assert.False(paths["Shaft"].Contains("BlockSub"), paths["Shaft"]);
    }


    /// <summary>The control that a click at the button's middle reaches, each parent clipping it to its client area.</summary>
    private static Control? HitAtMiddle(Form form, Button button)
    {
        // Starts at the button's middle in its own coordinates and adds each Location up to the
        // form, giving the point in the form's client coordinates.
        Point p = new(button.Width / 2, button.Height / 2);
        for (Control c = button; !ReferenceEquals(c, form); c = c.Parent)
            p.Offset(c.Location);
        Control hit = form;
        // Walks down from the form into the child under the point, shifting the point into that
        // child's coordinates. It stops when no child is there or the point leaves a client area,
        // which is how a parent clips a child that sticks out of it.
        while (hit.ClientRectangle.Contains(p) && hit.GetChildAtPoint(p) is Control child)
        {
            p.Offset(-child.Left, -child.Top);
            hit = child;
        }
        return hit.ClientRectangle.Contains(p) ? hit : null;
    }

    [Fact]
    public void ThreeDExportQuestionsShowWholeButtonsAndAClickOnCsvWritesThePartsList()
    {
        using var d = MainFormDriver.OpenBracket();
        d.Get<TreeView>("_treeParts").SelectedNode = d.Node("BlockSub");
        MainFormDriver.Pump(100);
        string path = Path.Combine(_dir, "blocksub.csv");
        // The button texts come from the window's UiText, so they match whatever its dialogs show
        // in the current language.
        string perPart = (string)d.Call("UiText", "部品分割 (複数ファイル)", "Per Part (many files)")!;
        string csv = (string)d.Call("UiText", "CSV (部品表)", "CSV (Parts List)")!;
        var missed = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Each tick handles whichever modal window is open: the save dialog, a question, or the
        // closing message.
        timer.Tick += (_, __) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (ReferenceEquals(f, d.Form) || !f.Modal || !f.Visible) continue;
                // The save dialog is recognised by the file name suggested for the BlockSub
                // selection; the full path replaces it before Save.
                if (MainFormDriver.All<ComboBox>(f).FirstOrDefault(c => c.Text == "BlockSub_parts.csv") is ComboBox fileName)
                {
                    fileName.Text = path;
                    MainFormDriver.All<Button>(f).Single(b => b.Text == "Save").PerformClick();
                    continue;
                }
                Button? choice = MainFormDriver.All<Button>(f).FirstOrDefault(b => b.Text == perPart || b.Text == csv);
                if (choice == null) { f.Close(); continue; } // the closing message
                // Every button of the question is whole and reached by a click on its middle.
                missed.AddRange(MainFormDriver.All<Button>(f).Where(b => !ReferenceEquals(HitAtMiddle(f, b), b)).Select(b => b.Text));
                // The choice is clicked only when a click at its middle reaches it; otherwise the
                // window is closed so the export ends, and the button is already listed in missed.
                if (ReferenceEquals(HitAtMiddle(f, choice), choice))
                    choice.PerformClick();
                else
                    f.Close();
            }
        };
        timer.Start();
        // ExportSelectedAsync runs the whole flow from its first question, unlike the tests above
        // that start below the dialogs.
        d.Await("ExportSelectedAsync");

        Assert.Empty(missed);
        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        // Only the selected subassembly's parts are listed.
        Assert.Equal(new[] { "Block", "Pin" }, lines.Skip(1).Select(l => l.Split(',')[2]).OrderBy(n => n));
    }

    [Fact]
    public void ExportWithNoModelOrNothingSelectedOnlySaysSo()
    {
        // A window with no model loaded must show only this one message and write nothing.
        using (var d = new MainFormDriver())
            Assert.Equal(new[] { "No parts found. Run Analyze first." }, ClosingDialogs(d, () => d.Await("ExportSelectedAsync")));

        using (var d = MainFormDriver.OpenBracket())
        {
            // Clearing the selection with a model loaded gives the other message.
            d.Get<TreeView>("_treeParts").SelectedNode = null;
            Assert.Equal(new[] { "No target parts selected in tree." }, ClosingDialogs(d, () => d.Await("ExportSelectedAsync")));
        }
    }
}
