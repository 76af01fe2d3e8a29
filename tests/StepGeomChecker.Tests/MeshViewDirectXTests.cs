using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// The DirectX view as the program builds it (MeshViewDirectXAdapter in a shown form), on the
/// Direct3D stand-in: it draws nothing, but the view's own CPU picking and the clip cap it builds
/// from the section are real.
/// </summary>
public class MeshViewDirectXTests
{
    // TestBox with face ids 10..15 for its sides -X, +X, -Y, +Y, -Z, +Z.
    private static readonly int[] BoxTriFaceIds = { 10, 10, 11, 11, 12, 12, 13, 13, 14, 14, 15, 15 };
    private static readonly int[] BoxTriPartIds = { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1 };

    [Fact]
    public void ClickAfterFitToViewPicksTheFrontFaceAndTheClipPlaneGivesACap()
    {
        WithView(new Size(400, 320), TestBox.Verts, TestBox.Indices, BoxTriFaceIds, (adapter, view) =>
        {
            var log = new List<string>();
            view.SetDebugLogSink(log.Add);
            view.SetTrianglePartIds(BoxTriPartIds);
            adapter.FitToView();
            view.Refresh();
            Assert.True(log.Exists(l => l.StartsWith("pass=base opaque")), "no pass=base opaque");

            MeshPickInfo? picked = null;
            adapter.Picked += info => picked = info;
            var p = new Point(view.ClientSize.Width / 2 + 25, view.ClientSize.Height / 2 - 20);
            RaiseMouse(view, "OnMouseDown", p);
            RaiseMouse(view, "OnMouseUp", p);
            Assert.True(picked.HasValue, "the click picked nothing");
            Assert.Equal(15, picked!.Value.FaceId); // the front view looks from +Z
            Assert.Equal(40f, picked.Value.HitWorld.Z, 0.05f);

            log.Clear();
            view.SetClipAxisPlane(MeshViewDirectX.ClipAxis.X, 10f);
            view.Refresh();
            Assert.True(log.Exists(l => l.StartsWith("pass=clip cap color pass")), "no pass=clip cap color pass");
        });
    }

    [Fact]
    public void OrthographicViewNarrowerThanTallShowsTheWholeWidth()
    {
        WithView(new Size(200, 400), TestBox.Verts, TestBox.Indices, BoxTriFaceIds, (adapter, view) =>
        {
            adapter.ToggleProjection();
            Assert.True(adapter.IsOrthographic);

            // From the front: the box's left and right sides.
            foreach (float x in new[] { -10f, 30f })
            {
                Assert.True(view.TryProjectWorldToClient(new Vector3(x, 20, 40), out PointF p));
                Assert.InRange(p.X, 0f, view.ClientSize.Width);
            }
        });
    }

    [Fact]
    public void NewMeshWhileTheOldOnesEdgesAreBuildingGetsItsOwnEdges()
    {
        // A flat grid of 2 x 400 x 400 triangles, whose edge build takes a while.
        const int n = 400;
        var verts = new float[(n + 1) * (n + 1) * 3];
        for (int i = 0; i < verts.Length / 3; i++)
            (verts[i * 3], verts[i * 3 + 1]) = (i % (n + 1), i / (n + 1));
        var indices = new List<int>(n * n * 6);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                int v = y * (n + 1) + x;
                indices.AddRange(new[] { v, v + 1, v + n + 2, v, v + n + 2, v + n + 1 });
            }
        WithView(new Size(400, 320), verts, indices.ToArray(), null, (adapter, view) =>
        {
            // The grid is in the view and its edges are being built.
            bool busy = true;
            view.BusyChanged += b => busy = b;
            adapter.SetMesh(TestBox.Verts, TestBox.Indices, BoxTriFaceIds);
            var sw = Stopwatch.StartNew();
            do { Thread.Sleep(5); Application.DoEvents(); } while (busy && sw.ElapsedMilliseconds < 20000);

            var edges = (int[])typeof(MeshViewDirectX).GetField("_edgeIndices", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(view)!;
            Assert.Equal(24, edges.Length); // the box's 12 edges
            Assert.All(edges, i => Assert.InRange(i, 0, 7));
        });
    }

    [Fact]
    public void CapOfABoxCutThroughItsMiddleCoversTheSection()
    {
        using var renderer = NewRendererWithMesh(TestBox.Verts, TestBox.Indices);
        renderer.SetClipPlaneFromPointNormal(Vector3.UnitX, new Vector3(10, 20, 30));

        Assert.True(renderer.TryBuildClipCap(out float[] packed, out int[] indices));
        float area = 0f;
        for (int t = 0; t < indices.Length; t += 3)
        {
            Vector3 a = At(packed, indices[t]), b = At(packed, indices[t + 1]), c = At(packed, indices[t + 2]);
            Assert.Equal(10f, a.X, 0.001f);
            area += 0.5f * Vector3.Cross(b - a, c - a).Length();
        }
        Assert.Equal(30f * 20f, area, 0.01f); // the 30 x 20 section in y and z
    }

    [Fact]
    public void HoleInTheSectionIsALoopOfItsOwnThatTheStencilParityCancels()
    {
        // The four outer and four inner walls of a square tube along Z (outer half-width 2, inner
        // 1), cut across at z = 5; its ends are left out, since the plane does not reach them.
        var verts = new List<float>();
        var indices = new List<int>();
        foreach (float h in new[] { 2f, 1f })
        {
            var c = new[] { new Vector2(-h, -h), new Vector2(h, -h), new Vector2(h, h), new Vector2(-h, h) };
            for (int i = 0; i < 4; i++)
            {
                Vector2 p = c[i], q = c[(i + 1) % 4];
                int b = verts.Count / 3;
                verts.AddRange(new[] { p.X, p.Y, 0f, q.X, q.Y, 0f, q.X, q.Y, 10f, p.X, p.Y, 10f });
                indices.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
        }
        using var renderer = NewRendererWithMesh(verts.ToArray(), indices.ToArray());
        renderer.SetClipPlaneFromPointNormal(Vector3.UnitZ, new Vector3(0, 0, 5));

        Assert.True(renderer.TryBuildClipCap(out float[] packed, out int[] capIndices));
        // The cap is drawn where its triangles cover a pixel an odd number of times.
        int Cover(float x, float y)
        {
            int n = 0;
            for (int t = 0; t < capIndices.Length; t += 3)
                if (InTriangle(new Vector2(x, y), At(packed, capIndices[t]), At(packed, capIndices[t + 1]), At(packed, capIndices[t + 2])))
                    n++;
            return n;
        }
        Assert.Equal(1, Cover(1.5f, 0.3f));  // in the wall
        Assert.Equal(2, Cover(0.3f, 0.2f));  // in the hole: outer and inner loop
        Assert.Equal(0, Cover(2.5f, 0.3f));  // outside
    }

    /// <summary>
    /// Shows the adapter's view in a form of the size with the mesh, once the view has published
    /// it: the bounds are built in the background and published on the UI thread.
    /// </summary>
    private static void WithView(Size size, float[] verts, int[] indices, int[]? triFaceIds, Action<MeshViewDirectXAdapter, MeshViewDirectX> body)
    {
        using var form = new Form { ClientSize = size };
        using var adapter = new MeshViewDirectXAdapter();
        var view = (MeshViewDirectX)adapter.ViewControl;
        form.Controls.Add(view);
        form.Show();
        Application.DoEvents();
        adapter.SetMesh(verts, indices, triFaceIds);
        var sw = Stopwatch.StartNew();
        while (view.GetDebugSnapshot().WorldBoundsDiagonal <= 0f && sw.ElapsedMilliseconds < 20000)
            Application.DoEvents();
        body(adapter, view);
        form.Close();
    }

    /// <summary>A renderer on the stand-in device with the mesh uploaded as the view packs it.</summary>
    private static MeshViewDXRenderer NewRendererWithMesh(float[] verts, int[] indices)
    {
        var renderer = new MeshViewDXRenderer();
        renderer.Initialize(IntPtr.Zero, 64, 64);
        var packed = new float[verts.Length * 2];
        for (int i = 0; i < verts.Length / 3; i++)
            Array.Copy(verts, i * 3, packed, i * 6, 3);
        renderer.UploadMesh(packed, indices);
        return renderer;
    }

    private static Vector3 At(float[] packed, int i) => new Vector3(packed[i * 6], packed[i * 6 + 1], packed[i * 6 + 2]);

    private static bool InTriangle(Vector2 p, Vector3 a, Vector3 b, Vector3 c)
    {
        static float Side(Vector2 p, Vector3 a, Vector3 b) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
        float d1 = Side(p, a, b), d2 = Side(p, b, c), d3 = Side(p, c, a);
        return (d1 > 0 && d2 > 0 && d3 > 0) || (d1 < 0 && d2 < 0 && d3 < 0);
    }

    private static void RaiseMouse(Control c, string onMethod, Point p)
    {
        MethodInfo m = typeof(Control).GetMethod(onMethod, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(MouseEventArgs) }, null)!;
        m.Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
    }
}
