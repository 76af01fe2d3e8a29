/*
 * Drives the main window's Analyze path through MainFormDriver: it puts a path in the path box,
 * awaits AnalyzeAsync while pumping messages, then reads private fields by reflection. Those
 * fields include the parts tree, the MeshParts, the shape handle and the log text. The tests check
 * what a STEP file and an STL file leave in those fields, and that bad input logs a reason while
 * leaving the loaded model as it was. They also check that a second open of one file hits the
 * transfer and mesh disk caches, and that Cancel leaves the window able to load again. The last
 * test calls the window's private static name helpers directly.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// Opening a model (Analyze) in the main window: the bracket's tree and part mesh, STL as a mesh
/// without shape, bad paths, the caches on a second open, and Cancel.
/// </summary>
public class AnalyzeTests
{
    /// <summary>
    /// The bracket sample holds four parts: BasePlate, Shaft, and BlockSub with Block and Pin under
    /// BracketAssy.
    /// </summary>
    private static string Bracket => MainFormDriver.DataPath("bracket-assembly.step");

    /// <summary>
    /// The check looks for a substring of the whole log box, so the text may sit anywhere among
    /// earlier lines; on failure the message prints the log to show what was written instead.
    /// </summary>
    private static void AssertLogged(MainFormDriver d, string text)
    {
        string log = d.Get<TextBox>("_txtLog").Text;
        Assert.True(log.Contains(text), $"'{text}' not in the log:\n{log}");
    }

    /// <summary>Node texts without the leaf's "  [0007]".</summary>
    private static string[] ChildNames(TreeNode node) =>
        node.Nodes.Cast<TreeNode>().Select(n => Regex.Replace(n.Text, @"\s+\[\d+\]$", "")).ToArray();

    /// <summary>
    /// Searches the whole tree depth-first for the first node whose text equals the string exactly.
    /// A part leaf only matches when its id suffix is included, as in "plain-box  [0000]".
    /// </summary>
    private static TreeNode? Find(TreeNodeCollection nodes, string text)
    {
        foreach (TreeNode n in nodes)
        {
            if (n.Text == text) return n;
            var found = Find(n.Nodes, text);
            if (found != null) return found;
        }
        return null;
    }

    [Fact]
    public void StepSampleGivesTreeAndMeshWithPartIds()
    {
        using var d = new MainFormDriver();
        d.Open(Bracket);

        var assy = Find(d.Get<TreeView>("_treeParts").Nodes, "BracketAssy");
        Assert.NotNull(assy);
        // Child names are compared in tree order; the third child is BlockSub, whose own children
        // are checked next.
        Assert.Equal(new[] { "BasePlate", "Shaft", "BlockSub" }, ChildNames(assy!));
        Assert.Equal(new[] { "Block", "Pin" }, ChildNames(assy!.Nodes[2]));

        // Indices holds three entries per triangle and TriPartIds one part id per triangle, so
        // their lengths agree at a third. The distinct ids 0 to 3 show that each of the four parts
        // owns at least one triangle.
        var mp = d.Get<StepBridgeNative.MeshParts>("_meshParts");
        Assert.Equal(4, mp.PartCount);
        Assert.Equal(mp.Indices.Length / 3, mp.TriPartIds!.Length);
        Assert.Equal(new[] { 0, 1, 2, 3 }, mp.TriPartIds.Distinct().OrderBy(i => i).ToArray());
        // A STEP load keeps a shape handle as well as the mesh, unlike the STL case below.
        Assert.NotNull(d.Get<StepBridgeNative.ShapeHandle>("_shape"));
        Assert.True(d.Get<bool>("_viewMeshApplied"));
        AssertLogged(d, "[Analyze] Analyze complete");
    }

    [Fact]
    public void StlSampleLoadsAsMeshWithoutShape()
    {
        using var d = new MainFormDriver();
        d.Open(MainFormDriver.DataPath("bracket-assembly.stl"));

        // The whole STL arrives as one mesh part, and no shape handle is set.
        Assert.Equal(1, d.Get<StepBridgeNative.MeshParts>("_meshParts").PartCount);
        Assert.Null(d.Get<StepBridgeNative.ShapeHandle>("_shape"));
        Assert.True(d.Get<bool>("_viewMeshApplied"));
    }

    [Fact]
    public void StlClickInTheLegacyViewSelectsAFlatPatchThatThePatchAngleGrows()
    {
        using var d = new MainFormDriver();
        d.Open(MainFormDriver.DataPath("bracket-assembly.stl"));
        MeshView view = d.ShowLegacyView();
        var picks = new List<MeshPickInfo?>();
        // Every pick is recorded; the asserts after each angle change read the last entry, so
        // changing the angle alone must raise Picked again with the new patch count.
        d.Get<IMeshView>("_meshView").Picked += p => picks.Add(p);
        var angle = d.Get<NumericUpDown>("_numAngle");
        angle.Value = 35;

        // The Block's flat top, looked at from above: its two triangles, not a whole face id's.
        d.Get<Button>("_btnFront").PerformClick();
        // Click calls OnMouseDown and OnMouseUp directly, so no real mouse or focus is needed, and
        // PixelOf aims it at the world point.
        MainFormDriver.Click(view, MainFormDriver.PixelOf(view, new Vector3(65, 20, 30)));
        MeshPickInfo top = picks.Last()!.Value;
        // FaceId -1 shows that the STL pick carries no face id, and the patch holds just the two
        // triangles of the flat top.
        Assert.Equal((-1, 2), (top.FaceId, top.PatchTriCount));

        // The Shaft's side from the front: one facet at 5 degrees, the whole round side at 35.
        d.Get<Button>("_btnTop").PerformClick();
        MainFormDriver.Click(view, MainFormDriver.PixelOf(view, new Vector3(30, 36, 40)));
        int side = picks.Last()!.Value.PatchTriCount;
        // At 5 degrees the patch stops at one flat facet of the round side, which is two
        // triangles.
        angle.Value = 5;
        Assert.Equal(2, picks.Last()!.Value.PatchTriCount);
        angle.Value = 35;
        // Returning to 35 must give the count first picked, so the patch depends on the angle
        // alone and not on earlier picks.
        Assert.Equal(side, picks.Last()!.Value.PatchTriCount);
        Assert.True(side > 2, $"side patch {side}");
    }

    [Fact]
    public void UnnamedPartTakesTheFileName()
    {
        // plain-box.step's one body carries OpenCascade's default product name.
        using var d = new MainFormDriver();
        d.Open(MainFormDriver.DataPath("plain-box.step"));

        // The node text is the file name without its extension, two spaces and the four-digit part
        // id.
        Assert.NotNull(Find(d.Get<TreeView>("_treeParts").Nodes, "plain-box  [0000]"));
    }

    [Fact]
    public void BadPathLoadsNothingAndKeepsThePreviousModel()
    {
        // The Guid gives each run its own folder, which the finally block removes with everything
        // in it.
        string dir = Path.Combine(Path.GetTempPath(), "sgc-analyze-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        string text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, "not a model");
        try
        {
            using var d = new MainFormDriver();
            d.Open(Bracket);
            var shape = d.Get<StepBridgeNative.ShapeHandle>("_shape");

            // The cases are an empty path, a path that does not exist, and an existing file with a
            // non-model extension.
            foreach (var (path, logged) in new[]
                     {
                         ("", "[Analyze] no file"),
                         (Path.Combine(dir, "missing.step"), "[Analyze] file not found"),
                         (text, "[Analyze] unsupported file type"),
                     })
            {
                d.Open(path);
                AssertLogged(d, logged);
                // Assert.Same requires the very same handle object, so a failed open must not
                // reload or replace the model.
                Assert.Same(shape, d.Get<StepBridgeNative.ShapeHandle>("_shape"));
                Assert.Equal(Bracket, d.Get<string>("_loadedPath"));
                Assert.Equal(4, d.Get<StepBridgeNative.MeshParts>("_meshParts").PartCount);
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SecondOpenUsesTheCaches()
    {
        // A fresh copy has fresh cache keys, so the first open misses and writes both caches.
        string dir = Path.Combine(Path.GetTempPath(), "sgc-analyze-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "bracket-assembly.step");
        File.Copy(Bracket, path);
        using var d = new MainFormDriver();
        // Both descriptors are built before the open from the copied file's path, and the mesh one
        // also uses the deflection shown in the window. Their CacheFilePath values name the files
        // that the open should write.
        var transfer = TransferShapeDiskCache.TryCreateDescriptor(path)!;
        var mesh = MeshPartsDiskCache.TryCreateDescriptor(path, (double)d.Get<NumericUpDown>("_numDeflection").Value, 10.0)!;
        try
        {
            d.Open(path);
            AssertLogged(d, "[TransferCache] miss");
            AssertLogged(d, "[MeshCache] miss");
            // The cache files may appear only after Analyze has returned, so messages are pumped
            // until both exist or 30 seconds pass; without this the second open could miss again.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!(File.Exists(transfer.CacheFilePath) && File.Exists(mesh.CacheFilePath)) && sw.ElapsedMilliseconds < 30000)
                MainFormDriver.Pump(50);

            // Clearing the log ensures the "hit" lines come from the second open alone.
            d.Get<TextBox>("_txtLog").Clear();
            d.Open(path);
            AssertLogged(d, "[TransferCache] hit");
            AssertLogged(d, "[MeshCache] hit");
            Assert.Equal(4, d.Get<StepBridgeNative.MeshParts>("_meshParts").PartCount);
        }
        finally
        {
            // The cache files lie outside the temporary folder, so they are deleted one by one.
            File.Delete(transfer.CacheFilePath);
            File.Delete(mesh.CacheFilePath);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void CancelStopsTheLoadAndLeavesTheWindowUsable()
    {
        using var d = new MainFormDriver();
        // AnalyzeAsync is called directly rather than through Open, which would wait for the end,
        // so Cancel can be clicked while the load runs.
        d.Get<TextBox>("_txtPath").Text = Bracket;
        var task = (Task)d.Call("AnalyzeAsync")!;
        d.Get<Button>("_btnCancel").PerformClick();
        MainFormDriver.Wait(task);

        AssertLogged(d, "[Analyze] canceled");
        // Nothing was loaded before, so a canceled load must leave no shape behind.
        Assert.Null(d.Get<StepBridgeNative.ShapeHandle>("_shape"));
        Assert.True(d.Get<Button>("_btnAnalyze").Enabled);

        // A full load right after the cancel shows that no state was left half set.
        d.Open(Bracket);
        Assert.Equal(4, d.Get<StepBridgeNative.MeshParts>("_meshParts").PartCount);
    }

    [Fact]
    public void NameHelpersReadTheBridgeNames()
    {
        // Invokes a private static MainForm method by name, with the arguments as given.
        static object? Call(string name, params object?[] args) =>
            typeof(MainForm).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

        // Splits on '/', trims white space and drops empty segments: "BracketAssy/ BlockSub
        // //Pin\n" gives three names.
        Assert.Equal(new[] { "BracketAssy", "BlockSub", "Pin" }, Call("SplitPartPathSegments", "BracketAssy/ BlockSub //Pin\n"));
        Assert.Equal("Pin", Call("LeafFromFullName", "BracketAssy/BlockSub/Pin"));
        // A translator banner with no '/' gives an empty leaf name.
        Assert.Equal("", Call("LeafFromFullName", "Open CASCADE STEP translator 7.6 2"));
        Assert.Equal(true, Call("IsPlaceholderPartNameForDisplay", "NAUO12"));
        Assert.Equal(false, Call("IsPlaceholderPartNameForDisplay", "Shaft"));
        Assert.Equal("bracket", Call("TrimCadExtensions", "bracket.STP"));
        // The suffixes "  [0002]" and " (4 parts)" are stripped, but a plain "(2)" stays as part
        // of the name.
        Assert.Equal("Block", Call("StripTreeDisplaySuffix", "Block  [0002]"));
        Assert.Equal("bracket", Call("StripTreeDisplaySuffix", "bracket (4 parts)"));
        Assert.Equal("model (2)", Call("StripTreeDisplaySuffix", "model (2)"));
    }
}
