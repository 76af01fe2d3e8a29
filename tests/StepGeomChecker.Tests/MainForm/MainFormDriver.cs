using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// Starts the program's main window as Program.Main does (a shown MainForm) and reaches its
/// private members by name, pumping the message loop while its async work runs.
/// </summary>
internal sealed class MainFormDriver : IDisposable
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public MainForm Form { get; }

    public MainFormDriver()
    {
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Mono's file dialogs open on the Desktop folder and stop on a message box where it is missing.
        Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "Desktop"));
        Form = new MainForm();
        Form.Show();
        Pump(300);
    }

    public static string DataPath(string fileName) => Path.Combine(AppContext.BaseDirectory, "Data", fileName);

    /// <summary>Runs the message loop for about the given time.</summary>
    public static void Pump(int milliseconds)
    {
        var sw = Stopwatch.StartNew();
        do { Application.DoEvents(); Thread.Sleep(5); } while (sw.ElapsedMilliseconds < milliseconds);
    }

    public T Get<T>(string field) => (T)Field(field).GetValue(Form)!;

    public void Set(string field, object? value) => Field(field).SetValue(Form, value);

    public object? Call(string method, params object?[] args)
    {
        MethodInfo[] candidates = typeof(MainForm).GetMethods(Any)
            .Where(m => m.Name == method && m.GetParameters().Length >= args.Length &&
                        m.GetParameters().Skip(args.Length).All(p => p.IsOptional))
            .ToArray();
        if (candidates.Length == 0)
            throw new MissingMethodException(nameof(MainForm), method);
        MethodInfo mi = candidates.OrderBy(m => m.GetParameters().Length).First();
        object?[] full = args.Concat(mi.GetParameters().Skip(args.Length).Select(p => p.DefaultValue)).ToArray();
        try { return mi.Invoke(mi.IsStatic ? null : Form, full); }
        catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
    }

    /// <summary>Calls an async method and pumps the message loop until its task ends.</summary>
    public void Await(string method, params object?[] args) => Wait((Task)Call(method, args)!);

    public static void Wait(Task task, int timeoutMs = 120000)
    {
        var sw = Stopwatch.StartNew();
        while (!task.IsCompleted)
        {
            if (sw.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("the window's task did not end");
            Application.DoEvents();
            Thread.Sleep(5);
        }
        task.GetAwaiter().GetResult();
    }

    /// <summary>Opens a model as a user does: the path in the path box, then Analyze.</summary>
    public void Open(string path)
    {
        Get<TextBox>("_txtPath").Text = path;
        Await("AnalyzeAsync");
        Pump(200);
    }

    /// <summary>A window with the bracket sample opened.</summary>
    public static MainFormDriver OpenBracket()
    {
        var d = new MainFormDriver();
        d.Open(DataPath("bracket-assembly.step"));
        return d;
    }

    /// <summary>The parts tree's node of a folder ("BlockSub") or a part ("Shaft  [0001]").</summary>
    public TreeNode Node(string name)
    {
        static IEnumerable<TreeNode> All(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));
        return All(Get<TreeView>("_treeParts").Nodes).First(n => n.Text == name || n.Text.StartsWith(name + "  ["));
    }

    public int PartId(string name) => (int)Node(name).Tag;

    /// <summary>Every control of the type below the root, at any depth.</summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control
        => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(All<T>(c)));

    /// <summary>The Legacy view, chosen in the renderer combo as a user does.</summary>
    public MeshView ShowLegacyView()
    {
        Get<ComboBox>("_cmbRenderer").SelectedItem = RendererKind.Legacy;
        Pump(100);
        return (MeshView)Get<IMeshView>("_meshView").ViewControl;
    }

    /// <summary>The pixel of an orthographic view whose ray runs through the world point.</summary>
    public static Point PixelOf(MeshView view, Vector3 world)
    {
        Vector3 Origin(int x, int y) { view.MakeWorldRay(new Point(x, y), out Vector3 o, out _); return o; }
        Vector3 o0 = Origin(0, 0), ox = Origin(1, 0) - o0, oy = Origin(0, 1) - o0;
        return new Point((int)Math.Round(Vector3.Dot(world - o0, ox) / ox.LengthSquared()), (int)Math.Round(Vector3.Dot(world - o0, oy) / oy.LengthSquared()));
    }

    /// <summary>A left click at the pixel, as the mouse hands it to the view.</summary>
    public static void Click(Control view, Point p)
    {
        var e = new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0);
        typeof(Control).GetMethod("OnMouseDown", Any)!.Invoke(view, new object[] { e });
        typeof(Control).GetMethod("OnMouseUp", Any)!.Invoke(view, new object[] { e });
    }

    private static FieldInfo Field(string name)
        => typeof(MainForm).GetField(name, Any) ?? throw new MissingFieldException(nameof(MainForm), name);

    public void Dispose()
    {
        // Closing asks before losing unsaved measurements; a test's window is simply disposed,
        // with the windows it opened (the results window, a detail window), so none is left to
        // the next test.
        foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
            open.Dispose();
        Form.Dispose();
        Pump(50);
    }
}
