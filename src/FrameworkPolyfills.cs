using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;

// Framework members that the code calls and that Mono's 4.5 assemblies lack (newer .NET has
// them). Each is written once here, with the behaviour of its .NET counterpart, so that the
// calling lines stay as they are.
namespace StepGeomChecker
{
    internal static class FrameworkPolyfills
    {
        extension(Convert)
        {
            /// <summary>Upper-case hex of the bytes, two digits each, no separators.</summary>
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] source)
            {
                using SHA256 sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        extension(Environment)
        {
            /// <summary>Milliseconds of a monotonic clock, as a 64-bit count.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(OperatingSystem)
        {
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;

            public static bool IsWindowsVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0)
                => OperatingSystem.IsWindows() && Environment.OSVersion.Version >= new Version(major, minor, build, revision);
        }

        extension(Stream stream)
        {
            /// <summary>Fills the whole buffer, or throws EndOfStreamException at the end of the stream.</summary>
            public void ReadExactly(Span<byte> buffer)
            {
                while (buffer.Length > 0)
                {
                    int n = stream.Read(buffer);
                    if (n <= 0)
                        throw new EndOfStreamException();
                    buffer = buffer.Slice(n);
                }
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>Mono's folder dialog always shows its description inside; the title is its own.</summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }
    }

    internal static class ApplicationConfiguration
    {
        /// <summary>What the WinForms source generator writes on newer .NET, for net48.</summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}

namespace System.Windows.Forms
{
    internal enum TaskDialogIcon
    {
        None,
        Information
    }

    internal enum TaskDialogStartupLocation
    {
        CenterScreen,
        CenterOwner
    }

    internal sealed class TaskDialogButton
    {
        public TaskDialogButton(string? text, bool enabled = true, bool allowCloseDialog = true)
        {
            Text = text ?? "";
            Enabled = enabled;
            AllowCloseDialog = allowCloseDialog;
        }

        public string Text { get; }
        public bool Enabled { get; }
        public bool AllowCloseDialog { get; }
        public object? Tag { get; set; }
    }

    internal sealed class TaskDialogPage
    {
        public string? Caption { get; set; }
        public string? Heading { get; set; }
        public string? Text { get; set; }
        public bool AllowCancel { get; set; }
        public TaskDialogIcon? Icon { get; set; }
        public Collection<TaskDialogButton> Buttons { get; } = new();
        public TaskDialogButton? DefaultButton { get; set; }
    }

    /// <summary>
    /// A plain modal dialog with the page's heading, text and one button per TaskDialogButton.
    /// Closing it without a button (the close box) gives null, which callers treat as a cancel.
    /// </summary>
    internal static class TaskDialog
    {
        public static TaskDialogButton? ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
        {
            using var form = new Form
            {
                Text = page.Caption ?? "",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                StartPosition = startupLocation == TaskDialogStartupLocation.CenterOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
                Padding = new Padding(12)
            };
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(12, 12) };
            if (!string.IsNullOrEmpty(page.Heading))
                layout.Controls.Add(new Label { Text = page.Heading, AutoSize = true, Font = new Font(form.Font, FontStyle.Bold) });
            if (!string.IsNullOrEmpty(page.Text))
                layout.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(520, 0) });

            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
            TaskDialogButton? result = null;
            foreach (TaskDialogButton tb in page.Buttons)
            {
                var b = new Button { Text = tb.Text, AutoSize = true, Enabled = tb.Enabled };
                b.Click += (_, __) => { result = tb; if (tb.AllowCloseDialog) form.Close(); };
                row.Controls.Add(b);
                if (ReferenceEquals(tb, page.DefaultButton))
                    form.AcceptButton = b;
            }
            layout.Controls.Add(row);
            form.Controls.Add(layout);
            form.ShowDialog(owner);
            return result;
        }
    }
}
