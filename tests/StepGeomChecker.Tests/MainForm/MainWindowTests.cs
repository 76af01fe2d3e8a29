/*
 * Checks the main window's state at start and two settings it keeps across runs: the renderer kind
 * picked in the combo and the UI language picked in the menu. Tests that change
 * AppSettings.Default remember the earlier value and restore and save it in a finally block, so
 * the test's choice is not left in the stored settings.
 */
using System.Windows.Forms;
using StepGeomChecker;

namespace StepGeomChecker.Tests;

/// <summary>
/// The main window as Program.Main starts it: its controls, the renderer combo and the language
/// menu.
/// </summary>
public class MainWindowTests
{
    [Fact]
    public void WindowStartsWithItsControlsTheDirectXViewAndCancelDisabled()
    {
        using var w = new MainFormDriver();

        Assert.True(w.Get<Button>("_btnAnalyze").Enabled);
        Assert.False(w.Get<Button>("_btnCancel").Enabled);
        Assert.NotNull(w.Get<TreeView>("_treeParts"));
        Assert.NotNull(w.Get<TextBox>("_txtLog"));
        Assert.Equal(RendererKind.DirectX, w.Get<ComboBox>("_cmbRenderer").SelectedItem);
        // The view sits in the view host, under the busy overlay.
        Control view = w.Get<IMeshView>("_meshView").ViewControl;
        Assert.IsType<MeshViewDirectX>(view);
        // The view and the busy overlay share _viewHost as their parent.
        Assert.Same(w.Get<Panel>("_viewHost"), view.Parent);
        Assert.Same(w.Get<Panel>("_viewHost"), w.Get<Panel>("_busyOverlay").Parent);
    }

    [Fact]
    public void RendererComboSwitchesTheViewToEachKindAndSavesIt()
    {
        // Remembered so the finally block can restore the renderer kind and save it.
        RendererKind saved = AppSettings.Default.RendererKind;
        try
        {
            using var w = new MainFormDriver();
            var combo = w.Get<ComboBox>("_cmbRenderer");
            // The list ends on DirectX, so the window finishes on the kind it starts with.
            foreach (var (kind, viewType) in new[]
            {
                (RendererKind.Legacy, typeof(MeshView)),
                (RendererKind.OpenGL, typeof(MeshViewGL)),
                (RendererKind.DirectX, typeof(MeshViewDirectX)),
            })
            {
                // Setting SelectedItem triggers the combo's change handling, and pumping lets the
                // new view be built and placed in the host.
                combo.SelectedItem = kind;
                MainFormDriver.Pump(100);
                Control view = w.Get<IMeshView>("_meshView").ViewControl;
                Assert.IsType(viewType, view);
                Assert.Same(w.Get<Panel>("_viewHost"), view.Parent);
                // The setting must already hold the new kind before the window closes.
                Assert.Equal(kind, AppSettings.Default.RendererKind);
            }
        }
        finally
        {
            AppSettings.Default.RendererKind = saved;
            AppSettings.Default.Save();
        }
    }

    [Fact]
    public void LanguageMenuSwitchesCaptionsAndTheChoiceHoldsAfterARestart()
    {
        UiLanguage saved = AppSettings.Default.UiLanguage;
        try
        {
            // Starting in Japanese makes the switch to English visible; the Japanese captions are
            // read from the buttons rather than written out.
            AppSettings.Default.UiLanguage = UiLanguage.Japanese;
            using (var w = new MainFormDriver())
            {
                var analyze = w.Get<Button>("_btnAnalyze");
                var measure = w.Get<Button>("_btnMeasure");
                string analyzeJa = analyze.Text;
                string measureJa = measure.Text;

                w.Get<ToolStripMenuItem>("_menuLangEn").PerformClick();
                MainFormDriver.Pump(50);

                // These are the same button objects read before the click, so their captions are
                // changed in place rather than rebuilt.
                Assert.Equal("Analyze", analyze.Text);
                Assert.NotEqual(analyzeJa, analyze.Text);
                Assert.Equal("Measure", measure.Text);
                Assert.NotEqual(measureJa, measure.Text);
                Assert.True(w.Get<ToolStripMenuItem>("_menuLangEn").Checked);
                Assert.False(w.Get<ToolStripMenuItem>("_menuLangJa").Checked);
            }

            // A restart reads the saved choice back.
            AppSettings.Default.Reload();
            Assert.Equal(UiLanguage.English, AppSettings.Default.UiLanguage);
            // A new window must start with English captions.
            using (var w = new MainFormDriver())
                Assert.Equal("Analyze", w.Get<Button>("_btnAnalyze").Text);
        }
        finally
        {
            AppSettings.Default.UiLanguage = saved;
            AppSettings.Default.Save();
        }
    }
}
