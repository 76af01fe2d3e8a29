using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// The Legacy view as the program builds it (MeshViewLegacyAdapter in a shown form), in its default
/// orthographic projection: framing, zooming and the shaded view's wire overlay.
/// </summary>
public class MeshViewLegacyTests
{
    [Fact]
    public void WheelZoomInFarPastTheFrontFaceStillPicksIt()
    {
        WithBoxView(new Size(400, 320), (adapter, view) =>
        {
            adapter.ViewFront();
            // 20 notches scale the view by 0.9^20: the fitted eye distance of 2.9 × radius shrinks
            // to less than the 10 between the box's centre and its front face at z = 40.
            for (int i = 0; i < 20; i++)
                Raise(view, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 200, 160, 120));
            MeshPickInfo? picked = null;
            adapter.Picked += p => picked = p;
            MainFormDriver.Click(view, new Point(view.ClientSize.Width / 2, view.ClientSize.Height / 2));
            Assert.True(picked.HasValue, "the click picked nothing");
            Assert.Equal(40f, picked!.Value.HitWorld.Z, 0.01f);
        });
    }

    [Fact]
    public void FitInAViewNarrowerThanTallKeepsTheWholeWidthInside()
    {
        WithBoxView(new Size(200, 400), (adapter, view) =>
        {
            adapter.ViewFront(); // the fit came with the mesh
            int left = MainFormDriver.PixelOf(view, new Vector3(-10, 20, 40)).X, right = MainFormDriver.PixelOf(view, new Vector3(30, 20, 40)).X;
            Assert.InRange(left, 0, view.ClientSize.Width - 1);
            Assert.InRange(right, 0, view.ClientSize.Width - 1);
        });
    }

    [Fact]
    public void EdgesInTheShadedViewDrawItsTriangles()
    {
        WithBoxView(new Size(400, 320), (adapter, view) =>
        {
            Assert.Equal(MeshRenderMode.Shaded, adapter.Mode);
            adapter.ShowEdges = false;
            Bitmap plain = Paint(view);
            adapter.ShowEdges = true;
            Bitmap edged = Paint(view);
            int changed = 0;
            for (int y = 0; y < plain.Height; y++)
                for (int x = 0; x < plain.Width; x++)
                    if (plain.GetPixel(x, y) != edged.GetPixel(x, y)) changed++;
            Assert.True(changed > 50, $"{changed} pixels changed");
        });
    }

    /// <summary>The view as one paint draws it.</summary>
    private static Bitmap Paint(MeshView view)
    {
        var bmp = new Bitmap(view.ClientSize.Width, view.ClientSize.Height);
        using (Graphics g = Graphics.FromImage(bmp))
            Raise(view, "OnPaint", new PaintEventArgs(g, view.ClientRectangle));
        return bmp;
    }

    private static void WithBoxView(Size size, Action<MeshViewLegacyAdapter, MeshView> body)
    {
        using var form = new Form { ClientSize = size };
        using var adapter = new MeshViewLegacyAdapter();
        form.Controls.Add(adapter.ViewControl);
        form.Show();
        Application.DoEvents();
        adapter.SetMesh(TestBox.Verts, TestBox.Indices);
        Application.DoEvents();
        body(adapter, (MeshView)adapter.ViewControl);
        form.Close();
    }

    private static void Raise<T>(Control c, string onMethod, T e)
        => typeof(Control).GetMethod(onMethod, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(T) }, null)!.Invoke(c, new object[] { e! });
}
