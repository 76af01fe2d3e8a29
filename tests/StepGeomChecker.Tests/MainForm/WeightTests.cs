/*
 * Drives part weights and the exploded view on the bracket sample through the main window with its
 * language set to English, so status texts can be matched as literal strings. The mass button
 * opens a modal weight dialog, which WhileModal answers from a UI timer while the button's click
 * is still blocked. The weight profile is stored per model identity, so each test deletes it
 * before opening and again in finally, to start and end with no stored weights. Expected kilograms
 * come from volume in mm3 divided by 1000 (cm3), times specific gravity (grams), divided by 1000
 * again.
 */
using System.Reflection;
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// Part weights (the mass button, its dialog, the profile kept per model, the status and tree
/// texts) and the exploded view, on the bracket sample: BasePlate 0, Shaft 1, Block 2, Pin 3,
/// Block and Pin under BlockSub.
/// </summary>
public class WeightTests
{
    /// <summary>
    /// Part ids in the sample's order, used to index the window's part nodes.
    /// </summary>
    private const int Shaft = 1, Block = 2, Pin = 3;
    /// <summary>
    /// The Shaft as a cylinder of radius 6 and length 50: pi * 36 * 50, about 5654.87 mm3.
    /// </summary>
    private static readonly double ShaftMm3 = Math.PI * 6 * 6 * 50;

    [Fact]
    public void ShaftWeightFromCatalogueSteelShowsEverywhereHoldsAfterReopenAndClears()
    {
        using var d = OpenSample(out string path, out string identity);
        try
        {
            PartWeightMaterial steel = PartWeightMaterialCatalog.GetMaterials().First(m => m.Name == "SUS304");
            // Formatted as the window shows it, to three decimals. With a specific gravity of 8,
            // for example, 5654.87 / 1000 * 8 / 1000 = 0.0452 gives "0.045 kg".
            string kg = (ShaftMm3 / 1000 * steel.SpecificGravity / 1000).ToString("0.###") + " kg";

            Select(d, d.Get<TreeNode[]>("_partNodesById")[Shaft]);
            string volumeText = "", previewText = "";
            ClickMass(d, dlg =>
            {
                volumeText = Field<Label>(dlg, "_lblVolumeValue").Text;
                var combo = Field<ComboBox>(dlg, "_cmbMaterial");
                combo.SelectedIndex = combo.Items.IndexOf(steel.ToString());
                previewText = Field<Label>(dlg, "_lblPreviewValue").Text;
                dlg.AcceptButton.PerformClick();
            });

            // The volume label's first word is the number; it is compared to one decimal place.
            Assert.Equal(ShaftMm3, double.Parse(volumeText.Split(' ')[0]), 1);
            Assert.True(previewText.StartsWith(kg), previewText);
            Has("= " + kg, Status(d));
            Has("Configured total " + kg, Status(d));
            Has("Part weight " + kg, SelectAgain(d, Shaft));

            // Opening the file again reloads the stored profile, so the same weight must come
            // back.
            d.Open(path);
            Has("Configured total " + kg, Status(d));
            Has("Part weight " + kg, SelectAgain(d, Shaft));

            ClickMass(d, dlg => Buttons(dlg).First(b => b.Text == "Clear Setting").PerformClick());
            Has("Cleared weight setting", Status(d));
            Assert.False(Status(d).Contains("Configured total"), Status(d));
            // After Clear Setting, the store has no profile for this model at all.
            Assert.False(PartWeightJsonStore.TryLoad(identity, out _, out _));
        }
        finally
        {
            PartWeightJsonStore.TryDelete(identity, out _);
        }
    }

    [Fact]
    public void SubassemblySumsItsPartsAndItsManualWeightLocksThem()
    {
        using var d = OpenSample(out _, out string identity);
        try
        {
            TreeNode[] nodes = d.Get<TreeNode[]>("_partNodesById");
            // BlockSub is the Block's parent node in the tree.
            TreeNode blockSub = nodes[Block].Parent;
            Select(d, nodes[Block]);
            ClickMass(d, dlg =>
            {
                var combo = Field<ComboBox>(dlg, "_cmbMaterial");
                combo.SelectedIndex = combo.Items.IndexOf(PartWeightMaterialCatalog.GetMaterials().First(m => m.Name == "A5052").ToString());
                dlg.AcceptButton.PerformClick();
            });
            Select(d, nodes[Pin]);
            ClickMass(d, dlg => SetManual(dlg, 0.1m));
            // A5052 Block: 18000 / 1000 * 2.68 / 1000 = 0.04824 kg, plus the Pin's manual 0.1 kg,
            // is 0.14824, shown as "0.148 kg".
            string sum = (18000.0 / 1000 * 2.68 / 1000 + 0.1).ToString("0.###") + " kg";

            Select(d, blockSub);
            Has("Assembly weight " + sum, Status(d));
            string aggregateText = "";
            ClickMass(d, dlg =>
            {
                aggregateText = Field<Label>(dlg, "_lblPreviewValue").Text;
                // The dialog's preview shows the summed weight before the manual 2.5 kg replaces
                // it.
                SetManual(dlg, 2.5m);
            });
            Assert.True(aggregateText.StartsWith(sum), aggregateText);
            Has("Configured total 2.5 kg", Status(d));

            // Block is now locked by BlockSub's manual weight: the button is off, and the dialog
            // is refused with the lock message.
            Select(d, nodes[Block]);
            Assert.False(d.Get<Button>("_btnMass").Enabled);
            // Called directly because the button is disabled; it must open only the lock message,
            // which is closed unanswered.
            int dialogs = WhileModal(() => d.Call("MeasureMass"), f => f.Close());
            Assert.Equal(1, dialogs); // the message box, not the weight dialog
            Has("is locked because parent assembly", Status(d));
        }
        finally
        {
            PartWeightJsonStore.TryDelete(identity, out _);
        }
    }

    [Fact]
    public void MassButtonWithoutModelSaysThereIsNoModel()
    {
        using var d = new MainFormDriver();
        // Set before anything is opened, so even the no-model status is in English.
        d.Set("_uiLanguage", UiLanguage.English);
        Assert.False(d.Get<Button>("_btnMass").Enabled);
        // With no model, no modal window opens at all, only a status message.
        Assert.Equal(0, WhileModal(() => d.Call("MeasureMass"), f => f.Close()));
        Assert.Equal("Weight settings: no model.", Status(d));
    }

    [Fact]
    public void ExplodeMovesPartsFromTheAssemblyCentreAndZeroPutsThemBack()
    {
        using var d = OpenSample(out _, out _);
        var mp = d.Get<StepBridgeNative.MeshParts>("_meshParts");
        var chk = d.Get<CheckBox>("_chkExplode");
        var num = d.Get<NumericUpDown>("_numExplode");
        Assert.True(chk.Enabled);

        chk.Checked = true;
        num.Value = 100;
        MainFormDriver.Pump(100);
        float[] exploded = d.Get<ISharedMesh>("_sharedMesh").Verts;
        // At 100 % each part is pushed a quarter of the diagonal of the whole mesh's bounding box,
        // measured on the unexploded vertices.
        float push = (Max(mp.Verts) - Min(mp.Verts)).Length() * 0.25f;
        foreach (StepBridgeNative.PartRange pr in mp.Parts)
        {
            // Each part's first vertex must move by exactly push, away from the assembly centre
            // along the line to the part's centre.
            Vector3 move = At(exploded, pr.VertexStart) - At(mp.Verts, pr.VertexStart);
            Assert.Equal(push, move.Length(), 2);
            Assert.Equal(1f, Vector3.Dot(Vector3.Normalize(move), Vector3.Normalize(pr.Center - mp.AssemblyCenter)), 3);
            int last = pr.VertexStart + pr.VertexCount - 1;
            // The last vertex moves by the same vector, so each part is shifted as a whole, not
            // stretched.
            Assert.True((At(exploded, last) - At(mp.Verts, last) - move).Length() < 1e-3f);
        }

        num.Value = 0;
        MainFormDriver.Pump(100);
        // Zero gives back the original vertices exactly.
        Assert.Equal(mp.Verts, d.Get<ISharedMesh>("_sharedMesh").Verts);

        // One part gives nothing to explode.
        d.Open(MainFormDriver.DataPath("plain-box.step"));
        Assert.False(chk.Checked);
        Assert.False(chk.Enabled);
    }

    private static MainFormDriver OpenSample(out string path, out string identity)
    {
        var d = new MainFormDriver();
        d.Set("_uiLanguage", UiLanguage.English);
        path = MainFormDriver.DataPath("bracket-assembly.step");
        identity = (string)d.Call("GetMeasurementModelIdentity", path)!;
        // Deleted before opening, so the window never loads weights from an earlier run.
        PartWeightJsonStore.TryDelete(identity, out _);
        d.Open(path);
        return d;
    }

    private static void Has(string part, string text) => Assert.True(text.Contains(part), $"'{part}' not in '{text}'");

    private static string Status(MainFormDriver d) => d.Get<Label>("_lblStatus").Text;

    private static void Select(MainFormDriver d, TreeNode node)
    {
        d.Get<TreeView>("_treeParts").SelectedNode = node;
        MainFormDriver.Pump(50);
    }

    /// <summary>Selects the root, then the part again, and returns the status that shows.</summary>
    private static string SelectAgain(MainFormDriver d, int partId)
    {
        // The root is selected first so that selecting the part is a real change, and the status
        // is written again.
        Select(d, d.Get<TreeNode>("_partsRootNode"));
        Select(d, d.Get<TreeNode[]>("_partNodesById")[partId]);
        return Status(d);
    }

    /// <summary>Presses the mass button, and answers the weight dialog it opens.</summary>
    private static void ClickMass(MainFormDriver d, Action<PartWeightDialog> answer)
    {
        var button = d.Get<Button>("_btnMass");
        Assert.True(button.Enabled);
        // Exactly one modal window must open, and it must be the weight dialog.
        int dialogs = WhileModal(button.PerformClick, f => answer(Assert.IsType<PartWeightDialog>(f)));
        Assert.Equal(1, dialogs);
        MainFormDriver.Pump(50);
    }

    private static void SetManual(PartWeightDialog dlg, decimal kg)
    {
        // Manual mode is chosen before the value is set, then the dialog is accepted.
        Field<RadioButton>(dlg, "_rdoManual").Checked = true;
        Field<NumericUpDown>(dlg, "_numManualKg").Value = kg;
        dlg.AcceptButton.PerformClick();
    }

    /// <summary>
    /// Runs <paramref name="run"/>; each modal window it opens is handed to
    /// <paramref name="answer"/> from a timer on the UI thread, and closed if still open after.
    /// Returns how many modal windows were opened.
    /// </summary>
    private static int WhileModal(Action run, Action<Form> answer)
    {
        // The main window is skipped on every tick, so only windows opened by run are answered.
        Form main = Application.OpenForms.Cast<Form>().First(f => f is MainForm);
        var seen = new List<Form>();
        Exception? failure = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // Ticks run inside the modal loop that run blocks in. seen keeps each window from being
        // answered twice, and hidden windows are skipped until they show.
        timer.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (f == main || seen.Contains(f) || !f.Visible)
                    continue;
                seen.Add(f);
                // An exception thrown inside a tick would not reach the test, so the first one is
                // kept and rethrown once run returns.
                try { answer(f); }
                catch (Exception e) { failure ??= e; }
                // A window the answer left open is closed, so run cannot block for ever.
                if (!f.IsDisposed && f.Visible)
                    f.Close();
            }
        };
        timer.Start();
        run();
        timer.Stop();
        if (failure != null)
            throw failure;
        // The number of distinct modal windows that showed while run was going.
        return seen.Count;
    }

    private static T Field<T>(object o, string name)
        => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    /// <summary>
    /// Searches the whole control tree depth first, so buttons inside panels are found too.
    /// </summary>
    private static IEnumerable<Button> Buttons(Control c)
        => c.Controls.Cast<Control>().SelectMany(k => (k is Button b ? new[] { b } : Array.Empty<Button>()).Concat(Buttons(k)));

    private static Vector3 At(float[] v, int i) => new(v[i * 3], v[i * 3 + 1], v[i * 3 + 2]);

    /// <summary>
    /// Per-axis minimum over all vertices; with Max it gives the bounding box corners. An empty
    /// array makes Aggregate throw.
    /// </summary>
    private static Vector3 Min(float[] v) => Enumerable.Range(0, v.Length / 3).Select(i => At(v, i)).Aggregate(Vector3.Min);

    private static Vector3 Max(float[] v) => Enumerable.Range(0, v.Length / 3).Select(i => At(v, i)).Aggregate(Vector3.Max);
}
