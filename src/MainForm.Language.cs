using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Controls and menu items whose caption is a fixed Japanese/English pair. BuildUi fills the
        /// list; ApplyUiCaptions sets their text for the current language.
        /// </summary>
        private readonly List<(object target, string ja, string en)> _uiCaptions = new();

        private bool IsUiJapanese() => _uiLanguage == UiLanguage.Japanese;

        private string UiText(string ja, string en) => IsUiJapanese() ? ja : en;

        /// <summary>
        /// Switches every caption to the given language at once. With save, the choice is stored in
        /// AppSettings, which the constructor reads at the next start.
        /// </summary>
        private void SetUiLanguage(UiLanguage lang, bool save)
        {
            _uiLanguage = lang;
            if (save)
            {
                AppSettings.Default.UiLanguage = lang;
                AppSettings.Default.Save();
            }

            ApplyUiCaptions();
            UpdateOrthoButtonText();
            UpdateModeButtonText();
            UpdateMeasureButtonVisual();
            UpdateLoopMeasureButtonVisual();
            UpdateStepColorUiText();
            UpdateHideOthersIndicator();
            Log($"[Language] {lang}");
        }

        /// <summary>
        /// Registers a fixed caption pair for a control or menu item and sets its text now.
        /// </summary>
        private T Caption<T>(T target, string ja, string en)
        {
            _uiCaptions.Add((target, ja, en));
            SetCaptionText(target, UiText(ja, en));
            return target;
        }

        private void ApplyUiCaptions()
        {
            foreach (var (target, ja, en) in _uiCaptions)
                SetCaptionText(target, UiText(ja, en));

            if (_menuLangJa != null) _menuLangJa.Checked = IsUiJapanese();
            if (_menuLangEn != null) _menuLangEn.Checked = !IsUiJapanese();
        }

        private static void SetCaptionText(object target, string text)
        {
            if (target is Control c) c.Text = text;
            else if (target is ToolStripItem item) item.Text = text;
        }
    }
}
