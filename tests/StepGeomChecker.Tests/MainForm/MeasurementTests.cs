/*
 * Drives measuring on the bracket sample through the main window's own pick handlers, without real
 * mouse input. PickAt finds the mesh triangle under a chosen world point and builds the pick a
 * view click would give, and Click passes it to the normal or loop pick handler with Shift set or
 * cleared. The results then show up in the window's session records, status label, view overlay,
 * results window and exported HTML report. The stored session for the sample is deleted before and
 * after each test, so records never carry from one test to the next; only the reopening test
 * relies on storage within a single test. The last two tests use MeasurementSession and
 * MeasurementResultsForm on their own, with no main window.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// Measuring the bracket sample in the main window (jobs 21 to 31): picks go to the window's own
/// pick handlers with the face and world point a click on the view would give.
/// </summary>
public sealed class MeasurementTests : IDisposable
{
    /// <summary>
    /// Resolved once for the class; ForgetSampleSession builds its storage key from this file's
    /// current size and write time.
    /// </summary>
    private static readonly string Sample = MainFormDriver.DataPath("bracket-assembly.step");
    /// <summary>
    /// Report files written by ReportSegments and the HTML export test, deleted in Dispose.
    /// </summary>
    private readonly List<string> _outputs = new();

    public MeasurementTests() => ForgetSampleSession();

    public void Dispose()
    {
        ForgetSampleSession();
        foreach (string path in _outputs)
            File.Delete(path);
    }

    /// <summary>
    /// Deletes the session stored for the sample under a key made of its full path, its length in
    /// bytes and its last write time in ticks, joined by '|'. If the sample file changes, the key
    /// changes with it. The out result is ignored, so a missing entry is not an error.
    /// </summary>
    private static void ForgetSampleSession()
    {
        var fi = new FileInfo(Sample);
        MeasurementSessionJsonStore.TryDelete(fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks, out _);
    }

    // ---- picking the sample ----

    private static MainFormDriver OpenSample(bool loopMode = false)
    {
        var d = new MainFormDriver();
        d.Open(Sample);
        d.Call(loopMode ? "ToggleLoopMeasureMode" : "ToggleMeasureMode");
        return d;
    }

    /// <summary>The pick info a click on the point gives: the face of the mesh triangle under it.</summary>
    private static MeshPickInfo PickAt(MainFormDriver d, Vector3 p)
    {
        // The window's shared mesh holds flat arrays: three floats per vertex, three indices per
        // triangle and one face id per triangle.
        var mesh = d.Get<ISharedMesh>("_sharedMesh");
        Vector3 V(int i) => new(mesh.Verts[i * 3], mesh.Verts[i * 3 + 1], mesh.Verts[i * 3 + 2]);
        // bestH starts at the allowed gap and shrinks to each accepted triangle's distance, so the
        // closest triangle within 0.3 mm wins.
        int best = -1;
        float bestH = 0.3f; // the gap between a curved face and its mesh
        for (int t = 0; t < mesh.TriFaceIds.Length; t++)
        {
            // Corner a and the two edge vectors from it; the triangle is then a + v*e1 + w*e2 with
            // v, w >= 0 and v + w <= 1.
            Vector3 a = V(mesh.Indices[t * 3]), e1 = V(mesh.Indices[t * 3 + 1]) - a, e2 = V(mesh.Indices[t * 3 + 2]) - a;
            Vector3 n = Vector3.Normalize(Vector3.Cross(e1, e2));
            // h is p's signed distance from the triangle's plane, and q is p dropped onto that
            // plane, relative to a.
            float h = Vector3.Dot(p - a, n);
            Vector3 q = p - h * n - a;
            float d00 = Vector3.Dot(e1, e1), d01 = Vector3.Dot(e1, e2), d11 = Vector3.Dot(e2, e2), d20 = Vector3.Dot(q, e1), d21 = Vector3.Dot(q, e2);
            // v and w solve q = v*e1 + w*e2 by the normal equations. For example, with a at the
            // origin, e1 = (1,0,0), e2 = (0,1,0) and p = (0.25,0.25,0.1): h = 0.1, den = 1, v = w
            // = 0.25, so the triangle is accepted at distance 0.1.
            float den = d00 * d11 - d01 * d01, v = (d11 * d20 - d01 * d21) / den, w = (d00 * d21 - d01 * d20) / den;
            // The small tolerances let a point lying on a shared edge still match one of its
            // triangles.
            if (v >= -1e-3f && w >= -1e-3f && v + w <= 1.001f && Math.Abs(h) < bestH) { best = t; bestH = Math.Abs(h); }
        }
        Assert.True(best >= 0, "no triangle there");
        // The pick carries the triangle's face id, its index and the point itself.
        return new MeshPickInfo(mesh.TriFaceIds[best], 0, best, 0, p, 100f);
    }

    /// <summary>
    /// World points in millimetres on the sample, each chosen to lie on the named surface.
    /// </summary>
    private static MeshPickInfo BlockNearFace(MainFormDriver d) => PickAt(d, new Vector3(60, 20, 20));
    private static MeshPickInfo ShaftSide(MainFormDriver d) => PickAt(d, new Vector3(36, 30, 25));
    private static MeshPickInfo HoleSide(MainFormDriver d) => PickAt(d, new Vector3(20, 30, 5));
    private static MeshPickInfo PinSide(MainFormDriver d) => PickAt(d, new Vector3(71, 30, 38));
    private static MeshPickInfo BlockTopNear(MainFormDriver d, float x) => PickAt(d, new Vector3(x, 30, 30));
    private static MeshPickInfo PlateTop(MainFormDriver d) => PickAt(d, new Vector3(10, 10, 10));

    /// <summary>A click as the view's Picked event hands it to the window, then the window's background work.</summary>
    private static void Click(MainFormDriver d, MeshPickInfo? pick, bool shift = false)
    {
        // Shift is set before the handler runs so it reads the key as held, and the finally block
        // clears it even when the handler throws, so later clicks are never shifted.
        ShiftKey(shift);
        // The handler follows the window's current mode, so a test opened in loop mode sends its
        // picks to the loop handler.
        try { d.Call(d.Get<bool>("_loopMeasureMode") ? "HandleLoopMeasurePick" : "HandleMeasurePick", pick); }
        finally { ShiftKey(false); }
        // Gives the window's background measurement time to finish and post its result before the
        // test reads records or status.
        MainFormDriver.Pump(400);
    }

    /// <summary>Holds Shift down as Mono's X11 keyboard state sees it.</summary>
    private static void ShiftKey(bool down)
    {
        // Reaches into Mono's X11 backend by reflection. On any other backend GetType returns null
        // and the next line throws.
        Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11")!;
        // Covers both static and instance members, and GetInstance also allows public.
        const BindingFlags any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic;
        object instance = x11.GetMethod("GetInstance", any | BindingFlags.Public)!.Invoke(null, null)!;
        object keyboard = x11.GetField("Keyboard", any)!.GetValue(instance)!;
        ((byte[])keyboard.GetType().GetField("key_state_table", any)!.GetValue(keyboard)!)[0x10] = (byte)(down ? 0x80 : 0);
    }

    /// <summary>
    /// The live record list of the window's current session, so it reflects every later change.
    /// </summary>
    private static List<MeasureRecord> Records(MainFormDriver d) => d.Get<MeasurementSession>("_measurementSession").Records;

    private static string Status(MainFormDriver d) => d.Get<Label>("_lblStatus").Text;

    /// <summary>
    /// Calls the window's own UiText, which returns the Japanese or English text for the window's
    /// language, so expected texts match in either language.
    /// </summary>
    private static string Text(MainFormDriver d, string ja, string en) => (string)d.Call("UiText", ja, en)!;

    private static void Has(string part, string text) => Assert.True(text.Contains(part), $"'{part}' not in: {text}");


    /// <summary>The exported report's overlay segments, each with its label, colour and two ends.</summary>
    private List<(string label, string color, Vector3 a, Vector3 b)> ReportSegments(MainFormDriver d)
    {
        // A fresh temporary name for each call; it is registered in _outputs so Dispose deletes
        // it.
        string path = Path.Combine(Path.GetTempPath(), "measure-" + Guid.NewGuid() + ".html");
        _outputs.Add(path);
        Assert.True((bool)d.Call("TryExportMeasurementHtml", path)!);
        string html = File.ReadAllText(path);
        const string open = "<script id=\"report-data\" type=\"application/json\">";
        // The report carries its data as JSON inside a script element; the JSON starts right after
        // the opening tag.
        int at = html.IndexOf(open, StringComparison.Ordinal) + open.Length;
        // The text runs to the next closing script tag. Any "<\/" in it is put back to "</" before
        // parsing, since the report writes it that way so the data cannot end the script element
        // early.
        using var json = JsonDocument.Parse(html.Substring(at, html.IndexOf("</script>", at, StringComparison.Ordinal) - at).Replace("<\\/", "</"));
        // Segments of all records are flattened in record order. The first three numbers of each
        // points array are one end and the next three are the other.
        return json.RootElement.GetProperty("records").EnumerateArray()
            .SelectMany(r => r.GetProperty("overlaySegments").EnumerateArray())
            .Select(g =>
            {
                float[] p = g.GetProperty("points").EnumerateArray().Select(v => v.GetSingle()).ToArray();
                return (g.GetProperty("labelText").GetString()!, g.GetProperty("color").GetString()!, new Vector3(p[0], p[1], p[2]), new Vector3(p[3], p[4], p[5]));
            }).ToList();
    }

    // ---- jobs ----

    [Fact]
    public void MeasureModeAsksForAFirstTargetAndStopsAgain()
    {
        // OpenSample has already switched measure mode on, so the status should already be asking
        // for a target and mention Shift.
        using var d = OpenSample();
        Assert.True(d.Get<bool>("_measureMode"));
        Has("Shift", Status(d));
        d.Call("ToggleMeasureMode");
        Assert.False(d.Get<bool>("_measureMode"));
    }

    [Fact]
    public void BlockFaceThenShaftSideRecordsTwentyFourMillimetresShownInViewAndStatus()
    {
        using var d = OpenSample();
        // Two face clicks make one record: the first sets the target and the second completes the
        // distance.
        Click(d, BlockNearFace(d));
        Click(d, ShaftSide(d));

        MeasureRecord record = Assert.Single(Records(d));
        Assert.Equal(MeasurementDistanceKind.Straight, record.Distance!.DistanceKind);
        Assert.Equal(24f, record.Distance.DistanceMm, 0.01f);
        Has("24", Status(d));
        var view = (Control)d.Get<IMeshView>("_meshView").ViewControl;
        Assert.True(MainFormDriver.All<MeasurementOverlayLabel>(view).Any(l => l.Visible && l.Text.Contains("24")));
        // The view must hold an overlay object of its own, besides showing the labels.
        Assert.NotNull(typeof(MeshViewDirectX).GetField("_measurementOverlay", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(view));

        // The same two faces again replace the record rather than add one.
        Click(d, BlockNearFace(d));
        Click(d, ShaftSide(d));
        // Keeping the first record's Id shows the record was replaced in place; Single shows no
        // second record was added.
        Assert.Equal(record.Id, Assert.Single(Records(d)).Id);

        // Escape takes the result off the view.
        Assert.True((bool)d.Call("ProcessCmdKey", new Message(), Keys.Escape)!);
        Assert.Null(d.Get<MeasurementOverlayData?>("_activeMeasurementOverlay"));
        Assert.False(MainFormDriver.All<MeasurementOverlayLabel>(view).Any(l => l.Visible));
    }

    [Fact]
    public void BlockTopToPlateTopDrawsTheTwentyMillimetresBetweenTheTwoFaces()
    {
        using var d = OpenSample();
        // x 65 picks the Block's top at z 30 rather than an edge; PlateTop sits at z 10, so the
        // expected gap is 30 - 10 = 20.
        Click(d, BlockTopNear(d, 65f));
        Click(d, PlateTop(d));

        DistanceDetail distance = Assert.Single(Records(d)).Distance!;
        Assert.Equal(20f, distance.DistanceMm, 0.01f);
        Assert.Equal(30f, distance.PointA.Z, 0.01f); // the Block's top
        Assert.Equal(10f, distance.PointB.Z, 0.01f); // the plate's top
        Line3D line = Assert.Single(d.Get<MeasurementOverlayData>("_activeMeasurementOverlay").Lines);
        Assert.Equal((distance.PointA, distance.PointB), (line.Start, line.End));
        // The exported report must draw exactly the same segment as the view overlay.
        var segment = Assert.Single(ReportSegments(d));
        Assert.Equal((distance.PointA, distance.PointB), (segment.a, segment.b));
    }

    [Fact]
    public void BlockFaceToShaftSideNamesTheStraightAndTheNormalFigureEachOnItsOwnSegment()
    {
        using var d = OpenSample();
        Click(d, BlockNearFace(d));
        Click(d, ShaftSide(d));

        DistanceDetail distance = Assert.Single(Records(d)).Distance!;
        Assert.True(distance.HasNormalDistance);
        // The straight figure is the gap between PointA and PointB; the normal figure has its own
        // pair of points and need not equal 24.
        Assert.Equal(24f, Vector3.Distance(distance.PointA, distance.PointB), 0.01f);
        Assert.Equal(distance.NormalDistanceMm, Vector3.Distance(distance.NormalPointA, distance.NormalPointB), 0.01f);
        // Formatted as the window formats it, with up to three decimals and trailing zeros
        // dropped, so 3.5 gives "3.5" and 24.0 gives "24".
        string normalMm = $"{distance.NormalDistanceMm:0.###}";
        Has(Text(d, $"直線 24 mm / 法線 {normalMm} mm", $"straight 24 mm / normal {normalMm} mm"), Status(d));

        string straight = Text(d, "直線 24", "Straight 24"), normal = Text(d, $"法線 {normalMm}", $"Normal {normalMm}");
        var expected = new[] { (straight, distance.PointA, distance.PointB), (normal, distance.NormalPointA, distance.NormalPointB) };
        // The overlay lists the straight line first and the normal line second, each with its own
        // label and ends; the report must match in the same order.
        Assert.Equal(expected, d.Get<MeasurementOverlayData>("_activeMeasurementOverlay").Lines.Select(l => (l.LabelText!, l.Start, l.End)));
        var segments = ReportSegments(d);
        Assert.Equal(expected, segments.Select(g => (g.label, g.a, g.b)));
        Assert.Equal(new[] { "#2f7af6", "#ff8a2a" }, segments.Select(g => g.color)); // the legend's straight and normal colours

        d.Call("OpenMeasurementResultsForm");
        // In the results list, column 1 shows the kind and column 2 the value or values.
        ListViewItem row = MainFormDriver.All<ListView>(d.Get<MeasurementResultsForm>("_measurementResultsForm")).Single().Items[0];
        Assert.Equal(Text(d, "直線 / 法線", "Straight / Normal"), row.SubItems[1].Text);
        Assert.Equal($"24 / {normalMm} mm", row.SubItems[2].Text);
    }

    [Fact]
    public void LegacyViewClicksAcrossThePinsSideAllPickThePin()
    {
        using var d = OpenSample();
        // The legacy view clicks go through a real view, so they test its own picking, not PickAt.
        MeshView view = d.ShowLegacyView();
        d.Call("ToggleMeasureMode"); // the new view starts outside measure mode, which picks on the mesh alone
        d.Get<Button>("_btnTop").PerformClick();
        MainFormDriver.Pump(100);
        var picks = new List<MeshPickInfo?>();
        d.Get<IMeshView>("_meshView").Picked += p => picks.Add(p);
        // Maps each triangle index to its part id, so each pick can be checked against the Pin.
        int[] triPartIds = d.Get<StepBridgeNative.MeshParts>("_meshParts").TriPartIds!;
        int pin = d.PartId("Pin");

        // The Pin's side seen from the front: x 71..79, z 30..45, kept half a millimetre inside.
        Point a = MainFormDriver.PixelOf(view, new Vector3(71.5f, 34f, 44.5f)), b = MainFormDriver.PixelOf(view, new Vector3(78.5f, 34f, 30.5f));
        var missed = new List<Point>();
        // Every pixel in the rectangle is clicked. A click that raises no pick, or a pick on
        // another part, counts as a miss, and every miss is listed when the test fails.
        for (int y = Math.Min(a.Y, b.Y); y <= Math.Max(a.Y, b.Y); y++)
        {
            for (int x = Math.Min(a.X, b.X); x <= Math.Max(a.X, b.X); x++)
            {
                picks.Clear();
                MainFormDriver.Click(view, new Point(x, y));
                if (picks.LastOrDefault() is not MeshPickInfo p || triPartIds[p.Tri] != pin)
                    missed.Add(new Point(x, y));
            }
        }
        // Lets the work queued by the many clicks finish before the driver is disposed.
        MainFormDriver.Pump(400);
        Assert.Empty(missed);
    }

    [Fact]
    public void ClickOnThePlatesHoleRecordsDiameterTwenty()
    {
        using var d = OpenSample();
        Click(d, HoleSide(d));
        MeasureRecord record = Assert.Single(Records(d));
        Assert.Equal(MeasurementKind.Diameter, record.Kind);
        // The hole is tessellated, so the diameter is allowed a 0.05 mm tolerance.
        Assert.Equal(20f, record.Diameter!.DiameterMm, 0.05f);
        Has("20", Status(d));

        // The same hole again is the same diameter, not a centre distance to itself.
        Click(d, HoleSide(d));
        Assert.Single(Records(d));
    }

    [Fact]
    public void HoleThenPinRecordsTheCentreDistance()
    {
        using var d = OpenSample();
        Click(d, HoleSide(d));
        Click(d, PinSide(d));
        // A hole and a pin each give a diameter record first; the centre distance is the only
        // record with a distance.
        MeasureRecord record = Assert.Single(Records(d), r => r.Distance != null);
        Assert.Equal(MeasurementDistanceKind.CenterToCenter, record.Distance!.DistanceKind);
        Assert.Equal(45f, record.Distance.DistanceMm, 0.05f);
        Assert.Equal(3, Records(d).Count); // both diameters too
    }

    [Fact]
    public void ShiftClickOnAnEdgeRecordsItsLengthAndASecondEdgeTheirDistance()
    {
        using var d = OpenSample();
        // Shift turns the click into an edge pick. x 89.8 and later 60.2 lie 0.2 mm inside the
        // Block top's ends, close enough for the nearest edge to be taken.
        Click(d, BlockTopNear(d, 89.8f), shift: true);
        MeasureRecord length = Assert.Single(Records(d));
        Assert.Equal(MeasurementKind.EdgeLength, length.Kind);
        Assert.Equal(30f, length.EdgeLength!.LengthMm, 0.01f);
        Has("30", Status(d));

        // The second click has no Shift, yet the result is compared as an edge-to-edge distance.
        Click(d, BlockTopNear(d, 60.2f));
        MeasureRecord distance = Assert.Single(Records(d), r => r.Distance != null);
        Assert.Equal(MeasurementDistanceKind.EdgeToEdge, distance.Distance!.DistanceKind);
        Assert.Equal(30f, distance.Distance.DistanceMm, 0.01f);
    }

    [Fact]
    public void LoopMeasureOnThePlatesTopGivesItsPerimeterAndArea()
    {
        using var d = OpenSample(loopMode: true);
        Click(d, PlateTop(d));
        LoopDimensionDetail loop = Assert.Single(Records(d)).LoopDimension!;
        Assert.Equal(320f, loop.PerimeterMm, 0.1f);
        // Expected area is the plate's 6000 mm2 minus a circle of radius 10 (about 314.16 mm2),
        // which is about 5685.84 mm2. A 1 % tolerance (60 mm2) allows for the tessellated hole.
        Assert.Equal(6000f - MathF.PI * 100f, loop.AreaMm2, 6000f * 0.01f);
        Has("320", Status(d));
    }

    [Fact]
    public void ResultsWindowListsKeepsAMemoDeletesAndShowsARecordAgain()
    {
        using var d = OpenSample();
        // Three clicks give two records: the hole's diameter, and one distance from the last two
        // clicks.
        Click(d, HoleSide(d));
        Click(d, BlockNearFace(d));
        Click(d, ShaftSide(d));
        d.Call("OpenMeasurementResultsForm");
        using var form = d.Get<MeasurementResultsForm>("_measurementResultsForm");
        ListView list = MainFormDriver.All<ListView>(form).Single();
        Assert.Equal(2, list.Items.Count);

        // Setting Selected from code here stands in for the user's choice; the view must then show
        // that record's 20 mm label.
        list.Items[0].Selected = true; // the diameter
        MainFormDriver.Pump(100);
        Assert.True(MainFormDriver.All<MeasurementOverlayLabel>((Control)d.Get<IMeshView>("_meshView").ViewControl).Any(l => l.Visible && l.Text.Contains("20")));
        MainFormDriver.All<TextBox>(form).Single().Text = "  check hole  ";
        // The memo saved is trimmed: "  check hole  " is stored and listed as "check hole", and
        // column 4 shows it.
        MainFormDriver.All<Button>(form).Single(b => b.Text == Text(d, "メモ保存", "Save Memo")).PerformClick();
        Assert.Equal("check hole", Records(d)[0].Memo);
        Assert.Equal("check hole", list.Items[0].SubItems[4].Text);

        // Selected again so that Delete acts on the diameter, leaving only the distance record.
        list.Items[0].Selected = true;
        MainFormDriver.All<Button>(form).Single(b => b.Text == Text(d, "削除", "Delete")).PerformClick();
        Assert.Equal(MeasurementKind.Distance, Assert.Single(Records(d)).Kind);
        Assert.Equal(1, list.Items.Count);
    }

    [Fact]
    public void HtmlReportHoldsTheRowsAndMarksTheSessionSaved()
    {
        using var d = OpenSample();
        Click(d, HoleSide(d));
        Click(d, BlockNearFace(d));
        Click(d, ShaftSide(d));
        string path = Path.Combine(Path.GetTempPath(), "measure-" + Guid.NewGuid() + ".html");
        _outputs.Add(path);

        Assert.True((bool)d.Call("TryExportMeasurementHtml", path)!);
        string html = File.ReadAllText(path);
        Has("\"kind\":\"Diameter\"", html);
        Has("\"valueText\":\"20 mm\"", html);
        Has("\"kind\":\"Distance\"", html);
        Has("bracket-assembly.step", html);
        // A successful export counts as saving the session.
        Assert.False(d.Get<MeasurementSession>("_measurementSession").HasUnsavedChanges);
        Assert.True((bool)d.Call("ConfirmMeasurementSessionClose")!); // nothing left to ask about
    }

    [Fact]
    public void ReopeningTheModelBringsTheRecordsBack()
    {
        // The first window is disposed after one click; its session must already be stored under
        // the sample's key for the second window to load it.
        using (var d = OpenSample())
            Click(d, HoleSide(d));

        using var again = new MainFormDriver();
        again.Open(Sample);
        again.Call("OpenMeasurementResultsForm");
        // Loading the stored session restores the 20 mm diameter with no new click.
        Assert.Equal(20f, Assert.Single(Records(again)).Diameter!.DiameterMm, 0.05f);
        Assert.Equal(1, MainFormDriver.All<ListView>(again.Get<MeasurementResultsForm>("_measurementResultsForm")).Single().Items.Count);
    }

    [Fact]
    public void ClosingWithUnsavedRecordsAsksFirst()
    {
        using var d = OpenSample();
        Click(d, HoleSide(d));
        // The question is answered by closing it, which is not a yes.
        using var timer = new System.Windows.Forms.Timer { Interval = 300 };
        bool asked = false;
        timer.Tick += (_, __) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (f is MainForm || f is MeasurementResultsForm) continue;
                asked = true;
                f.Close();
            }
        };
        timer.Start();
        // Returns only after the question has been closed; the closure counts as a refusal, so the
        // window must stay open and report the cancel.
        d.Form.Close();
        timer.Stop();
        Assert.True(asked);
        Assert.False(d.Form.IsDisposed);
        Has(Text(d, "終了をキャンセルしました。", "Close canceled."), Status(d));
    }

    // ---- the session alone ----

    [Fact]
    public void TheSameMeasurementWithItsScopeInAnotherOrderReplacesTheRecord()
    {
        // A bare session with no window, to test how records are matched.
        var session = new MeasurementSession("test", "a.step", "a.step");
        MeasureRecord Diameter(params int[] scope) => new() { Kind = MeasurementKind.Diameter, ScopePartIds = scope, Diameter = new DiameterDetail { SeedFaceId = 7, CylinderFaceIds = new[] { 7 } } };
        // Scope (5,2) and scope (2,5,5) both reduce to the sorted, unique set {2,5}, so the second
        // call matches the first record and replaces it.
        session.AddOrUpdate(Diameter(5, 2), out _);
        session.AddOrUpdate(Diameter(2, 5, 5), out bool replaced);
        Assert.True(replaced);
        Assert.Equal(new[] { 2, 5 }, Assert.Single(session.Records).ScopePartIds);
    }

    // ---- the results window alone ----

    [Fact]
    public void ResultsWindowReportsSelectionMemoAndDeleteOfTheChosenRecord()
    {
        var a = new MeasureRecord { Id = 1, Kind = MeasurementKind.EdgeLength, SummaryText = "L 30 mm", EdgeLength = new EdgeLengthDetail { LengthMm = 30 } };
        var b = new MeasureRecord { Id = 2, Kind = MeasurementKind.Diameter, SummaryText = "Ø 20 mm", Memo = "old", Diameter = new DiameterDetail { DiameterMm = 20 } };
        // Built in English so the button captions and kind names below can be matched as literal
        // text.
        using var form = new MeasurementResultsForm(useJapanese: false);
        var events = new List<string>();
        form.RecordSelected += r => events.Add("select " + r.Id);
        form.MemoEdited += (r, memo) => events.Add($"memo {r.Id} {memo}");
        form.DeleteRequested += r => events.Add("delete " + r.Id);
        form.Show();
        // The last argument preselects record 2. That selection comes from the program, so it
        // raises no event but still loads record 2's memo into the text box.
        form.SetRecords("bracket-assembly.step", new[] { a, b }, 2);
        Application.DoEvents();

        Assert.Empty(events); // a selection made by the program is not the user's
        Assert.Equal("old", MainFormDriver.All<TextBox>(form).Single().Text);
        ListView list = MainFormDriver.All<ListView>(form).Single();
        Assert.Equal(new[] { "Edge Length", "Diameter" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
        // Each later action is on record 1 and raises exactly one event, in the order select,
        // memo, delete.
        list.Items[0].Selected = true;
        MainFormDriver.All<TextBox>(form).Single().Text = "new";
        MainFormDriver.All<Button>(form).Single(x => x.Text == "Save Memo").PerformClick();
        MainFormDriver.All<Button>(form).Single(x => x.Text == "Delete").PerformClick();
        Assert.Equal(new[] { "select 1", "memo 1 new", "delete 1" }, events);
    }
}
