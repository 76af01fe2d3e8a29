using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// The OpenGL view as the program builds it (MeshViewOpenGLAdapter in a shown form): framing a
/// model and picking on it with the view's own camera maths.
/// </summary>
public class MeshViewOpenGLTests
{
    // TestBox with face ids 0..5 for its sides -X, +X, -Y, +Y, -Z, +Z.
    private static readonly int[] BoxTriFaceIds = { 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5 };
    private static readonly float BoxRadius = MathF.Sqrt(20 * 20 + 15 * 15 + 10 * 10);

    [Fact]
    public void ClickAfterFitToViewPicksTheFrontFaceWhereTheCameraLooks()
    {
        WithBoxView((adapter, view, pick) =>
        {
            adapter.FitToView();
            var (p, ndcX, ndcY, aspect) = PixelRightOfAndAboveCentre(view);
            MeshPickInfo hit = pick(p);

            // Front view from +Z at 2.2 x the bounds radius, 45° field of view: the +Z face (z = 40)
            // lies 2.2r - 10 in front of the eye.
            float halfHeight = (2.2f * BoxRadius - 10f) * MathF.Tan(MathF.PI / 8f);
            Assert.Equal(5, BoxTriFaceIds[hit.Tri]);
            Assert.Equal(2, hit.PatchTriCount); // the flat face, not its 90° neighbours
            // The tolerance allows for float unprojection with a far/near ratio of 10^7.
            Assert.Equal(10f + ndcX * aspect * halfHeight, hit.HitWorld.X, 0.05f);
            Assert.Equal(20f + ndcY * halfHeight, hit.HitWorld.Y, 0.05f);
            Assert.Equal(40f, hit.HitWorld.Z, 0.05f);
        });
    }

    [Fact]
    public void RightViewInOrthographicProjectionPicksTheRightFaceAtTheBoundsScale()
    {
        WithBoxView((adapter, view, pick) =>
        {
            adapter.ViewRight();
            adapter.ToggleProjection();
            Assert.True(adapter.IsOrthographic);
            var (p, ndcX, ndcY, aspect) = PixelRightOfAndAboveCentre(view);
            MeshPickInfo hit = pick(p);

            // Looking from +X, screen right is -Z; the orthographic half-height is 1.2 x radius.
            float halfHeight = 1.2f * BoxRadius;
            Assert.Equal(1, BoxTriFaceIds[hit.Tri]);
            Assert.Equal(30f, hit.HitWorld.X, 0.05f);
            Assert.Equal(20f + ndcY * halfHeight, hit.HitWorld.Y, 0.05f);
            Assert.Equal(30f - ndcX * aspect * halfHeight, hit.HitWorld.Z, 0.05f);

            // 15 wheel notches in scale the view by 0.9^15, and the eye stays outside the box,
            // though the camera distance is now short of the +X face.
            for (int i = 0; i < 15; i++)
                RaiseMouse(view, "OnMouseWheel", p, 120);
            hit = pick(p);
            Assert.Equal(30f, hit.HitWorld.X, 0.05f);
            Assert.Equal(20f + ndcY * halfHeight * MathF.Pow(0.9f, 15), hit.HitWorld.Y, 0.05f);
        });
    }

    [Fact]
    public void OrthographicViewNarrowerThanTallShowsTheWholeWidth()
    {
        WithBoxView((adapter, view, pick) =>
        {
            adapter.ToggleProjection();
            // From the front, the half-width is 1.2 x radius: a pixel 60% of the way from the centre
            // to the left edge lies on the +Z face, near its left side at x = -10.
            int w = view.ClientSize.Width, h = view.ClientSize.Height;
            MeshPickInfo hit = pick(new Point((int)(0.2f * w), h / 2));
            float ndcX = 2f * (int)(0.2f * w) / w - 1f;
            Assert.Equal(10f + ndcX * 1.2f * BoxRadius, hit.HitWorld.X, 0.05f);
        }, new Size(200, 400));
    }

    [Fact]
    public void NewMeshDropsThePickOfTheOldOne()
    {
        WithBoxView((adapter, view, pick) =>
        {
            adapter.FitToView();
            Assert.Equal(5, BoxTriFaceIds[pick(PixelRightOfAndAboveCentre(view).p).Tri]);

            // The box's -X side alone: the picked triangles 10 and 11 are gone.
            adapter.SetMesh(TestBox.Verts, TestBox.Indices.Take(6).ToArray(), BoxTriFaceIds.Take(2).ToArray());
            var picks = new List<MeshPickInfo?>();
            adapter.Picked += picks.Add;
            adapter.RebuildSelectionPatch(raiseEvent: true); // as a new patch angle does
            Assert.Empty(picks);
        });
    }

    /// <summary>
    /// Shows the adapter's view in a form with the box mesh, and gives the test a way to click a
    /// pixel (left press and release through the control's own mouse events) and get the pick.
    /// </summary>
    private static void WithBoxView(Action<MeshViewOpenGLAdapter, Control, Func<Point, MeshPickInfo>> body, Size? size = null)
    {
        using var form = new Form { ClientSize = size ?? new Size(400, 320) };
        using var adapter = new MeshViewOpenGLAdapter();
        form.Controls.Add(adapter.ViewControl);
        form.Show();
        Application.DoEvents();
        adapter.SetMesh(TestBox.Verts, TestBox.Indices, BoxTriFaceIds);
        Application.DoEvents();

        MeshPickInfo? last = null;
        adapter.Picked += info => last = info;
        MeshPickInfo Pick(Point p)
        {
            last = null;
            Control view = adapter.ViewControl;
            RaiseMouse(view, "OnMouseDown", p);
            RaiseMouse(view, "OnMouseUp", p);
            view.Refresh(); // paints through the renderer with the new selection
            Application.DoEvents();
            Assert.True(last.HasValue, "the click picked nothing");
            return last!.Value;
        }
        body(adapter, adapter.ViewControl, Pick);
        form.Close();
    }

    private static void RaiseMouse(Control c, string onMethod, Point p, int wheelDelta = 0)
    {
        MethodInfo m = typeof(Control).GetMethod(onMethod, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(MouseEventArgs) }, null)!;
        m.Invoke(c, new object[] { new MouseEventArgs(wheelDelta == 0 ? MouseButtons.Left : MouseButtons.None, 1, p.X, p.Y, wheelDelta) });
    }

    /// <summary>A pixel an eighth of the view right of and above its centre, with its NDC.</summary>
    private static (Point p, float ndcX, float ndcY, float aspect) PixelRightOfAndAboveCentre(Control view)
    {
        int w = view.ClientSize.Width, h = view.ClientSize.Height;
        var p = new Point(w / 2 + w / 16, h / 2 - h / 16);
        return (p, 2f * p.X / w - 1f, 1f - 2f * p.Y / h, (float)w / h);
    }
}
