/*
 * Builds a dialog where the user sets the weight of one part or one assembly group, either
 * calculated automatically or typed in by hand, and hands the result back through read-only
 * properties. The constructor lays out caption and value rows in a two-column table, attaches the
 * event handlers, and then calls InitializeState to load any saved entry. When a radio button
 * changes, UpdateModeState shows or hides the material row, enables the matching input and
 * refreshes the preview. Material and weight edits refresh only the preview. For a part, the
 * automatic weight is volume times specific gravity; for a group, it is a total supplied by the
 * caller.
 */
using System.Drawing;
using System.Windows.Forms;

namespace StepGeomChecker;

internal sealed class PartWeightDialog : Form
{
    /// <summary>
    /// Set once in the constructor and read by TextOf for every caption, so the language stays
    /// fixed while the dialog is open.
    /// </summary>
    private readonly bool _useJapanese;
    /// <summary>
    /// Switches the whole dialog between the part layout (volume, material) and the group layout
    /// (descendant count, aggregate total).
    /// </summary>
    private readonly bool _isGroupTarget;
    /// <summary>
    /// Part volume in cubic millimetres. A null or non-positive value is shown as unavailable in
    /// both the volume row and the preview.
    /// </summary>
    private readonly double? _volumeMm3;
    private readonly double? _aggregateWeightKg;
    /// <summary>
    /// Clamped to zero or more in the constructor, so a negative count acts like zero in
    /// UpdatePreview.
    /// </summary>
    private readonly int _aggregateUnresolvedCount;
    private readonly Label _lblPartValue;
    private readonly Label _lblVolumeValue;
    private readonly Label _lblPreviewValue;
    private readonly Label _lblMaterialCaption;
    private readonly RadioButton _rdoAuto;
    private readonly RadioButton _rdoManual;
    private readonly ComboBox _cmbMaterial;
    private readonly NumericUpDown _numManualKg;
    /// <summary>
    /// The dialog's own copy of the catalog, so a saved material the catalog lacks can be added
    /// without changing the shared array. Its order must match _cmbMaterial.Items, because
    /// GetSelectedMaterial uses the combo index directly as an index into this list.
    /// </summary>
    private readonly List<PartWeightMaterial> _materials;
    /// <summary>
    /// Wraps the combo box so the whole material cell can be hidden for groups.
    /// </summary>
    private readonly Panel _materialHost;
    /// <summary>
    /// Kept as a field because UpdateModeState changes the height of row 3 after construction.
    /// </summary>
    private readonly TableLayoutPanel _layout;

    internal PartWeightDialog(
        bool useJapanese,
        string targetName,
        bool isGroupTarget,
        int targetPartCount,
        double? volumeMm3,
        double? aggregateWeightKg,
        int aggregateUnresolvedCount,
        PartWeightEntry? existingEntry)
    {
        _useJapanese = useJapanese;
        _isGroupTarget = isGroupTarget;
        _volumeMm3 = volumeMm3;
        _aggregateWeightKg = aggregateWeightKg;
        _aggregateUnresolvedCount = Math.Max(0, aggregateUnresolvedCount);
        _materials = new List<PartWeightMaterial>(PartWeightMaterialCatalog.GetMaterials());

        Text = TextOf("重量設定", "Weight Settings");
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(520, 360);
        Size = new Size(560, 390);
        BackColor = UiTheme.AppBackground;
        Font = UiTheme.UiFont;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;

        // Applies only to a part whose saved entry was automatic and names a material the catalog
        // does not know. That name and its stored specific gravity become the first choice, so
        // reopening the dialog shows the same material. For example, a saved "X" with SG 4.5 gives
        // X first, then the six catalog materials.
        if (!_isGroupTarget &&
            existingEntry != null &&
            existingEntry.Mode == PartWeightMode.AutoMaterial &&
            !PartWeightMaterialCatalog.TryFindByName(existingEntry.MaterialName, out _))
        {
            // A blank stored name gets the localized custom label. InitializeState skips the name
            // lookup for a blank name and keeps index 0, which is this inserted material.
            string materialName = string.IsNullOrWhiteSpace(existingEntry.MaterialName)
                ? TextOf("カスタム素材", "Custom Material")
                : existingEntry.MaterialName;
            // This insert must come before the combo box is filled below; otherwise combo indexes
            // and list indexes would no longer line up.
            _materials.Insert(0, new PartWeightMaterial(materialName, existingEntry.SpecificGravity));
        }

        var panelHost = new UiCardPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            Margin = new Padding(0),
            FillColor = UiTheme.PanelBackground,
            BorderColor = UiTheme.Border,
            DrawShadow = false,
        };

        _layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 8,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.Transparent,
        };
        // Column 0 is fixed at 132 pixels for captions, and column 1 takes the remaining width.
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132f));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Rows by index: 0 target, 1 volume or descendants, 2 mode, 3 material (fixed 36,
        // collapsed to 0 for groups), 4 manual weight (fixed 36), 5 preview, 6 hint, and 7 a
        // percent row that absorbs spare height.
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        Label lblPartCaption = CreateCaption(
            _isGroupTarget
                ? TextOf("対象アセンブリ", "Target Assembly")
                : TextOf("対象部品", "Target Part"));
        _lblPartValue = CreateValue(targetName);

        Label lblVolumeCaption = CreateCaption(
            _isGroupTarget
                ? TextOf("配下部品", "Descendants")
                : TextOf("体積", "Volume"));
        // For a group, this row shows the descendant count passed in instead of a volume, so
        // volumeMm3 is not displayed.
        _lblVolumeValue = CreateValue(_isGroupTarget
            ? TextOf($"{targetPartCount} 部品", $"{targetPartCount} parts")
            : FormatVolumeText(volumeMm3));

        Label lblModeCaption = CreateCaption(TextOf("算出方法", "Mode"));
        var modePanel = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.Transparent,
        };

        _rdoAuto = new RadioButton
        {
            AutoSize = true,
            Margin = new Padding(0, 2, 12, 0),
            Text = _isGroupTarget
                ? TextOf("配下合算", "Aggregate descendants")
                : TextOf("素材から自動", "Auto from material"),
        };
        _rdoAuto.Font = UiTheme.UiFont;
        _rdoAuto.ForeColor = UiTheme.Text;
        _rdoAuto.BackColor = Color.Transparent;

        _rdoManual = new RadioButton
        {
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 0),
            Text = TextOf("手動重量", "Manual weight"),
        };
        _rdoManual.Font = UiTheme.UiFont;
        _rdoManual.ForeColor = UiTheme.Text;
        _rdoManual.BackColor = Color.Transparent;

        modePanel.Controls.Add(_rdoAuto);
        modePanel.Controls.Add(_rdoManual);

        _lblMaterialCaption = CreateCaption(TextOf("素材", "Material"));
        _cmbMaterial = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0),
            IntegralHeight = false,
            MaxDropDownItems = 12,
            Height = 30,
        };
        UiTheme.ApplyInput(_cmbMaterial);
        _cmbMaterial.FlatStyle = FlatStyle.Standard;
        // Items are display strings built by ToString, such as "SUS304  (SG 7.93)"; the material
        // objects themselves stay in _materials at the same index.
        for (int i = 0; i < _materials.Count; i++)
            _cmbMaterial.Items.Add(_materials[i].ToString());

        _materialHost = new Panel
        {
            Dock = DockStyle.Top,
            Height = 32,
            Margin = new Padding(0, 2, 0, 2),
            Padding = new Padding(0),
            BackColor = Color.Transparent,
        };
        _materialHost.Controls.Add(_cmbMaterial);

        Label lblManualCaption = CreateCaption(TextOf("手動重量", "Manual Weight"));
        var manualPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.Transparent,
        };

        // Three decimals with a 0.001 step give gram resolution. The 0 to 1,000,000 kg range is
        // also the clamp range used when a saved value is loaded.
        _numManualKg = new NumericUpDown
        {
            DecimalPlaces = 3,
            Minimum = 0,
            Maximum = 1_000_000,
            Increment = 0.001m,
            Width = 140,
            Margin = new Padding(0),
        };
        UiTheme.ApplyInput(_numManualKg);

        Label lblUnit = CreateCaption("kg");
        lblUnit.Margin = new Padding(8, 6, 0, 0);

        manualPanel.Controls.Add(_numManualKg);
        manualPanel.Controls.Add(lblUnit);

        Label lblPreviewCaption = CreateCaption(
            _isGroupTarget
                ? TextOf("配下重量", "Aggregate Weight")
                : TextOf("推定重量", "Estimated Weight"));
        _lblPreviewValue = new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 0),
            Font = UiTheme.UiFontTitle,
            ForeColor = UiTheme.Text,
            BackColor = Color.Transparent,
        };

        var hintLabel = new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 14, 0, 0),
            Text = _isGroupTarget
                ? TextOf("中間アセンブリは配下合算か、手動重量で上書きできます。", "Subassemblies can use descendant totals or a manual override.")
                : TextOf("モーターや購入品は手動重量で入力してください。", "Use manual weight for motors and purchased components."),
        };
        UiTheme.ApplyLabel(hintLabel, secondary: true);

        // A right-to-left flow puts the first added control at the right edge, so the buttons read
        // Save, Clear Setting, Cancel from left to right.
        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 16, 0, 0),
            Padding = new Padding(0),
            BackColor = Color.Transparent,
        };
        var okButton = new UiButton
        {
            AutoSize = true,
            MinimumSize = new Size(96, 34),
            Margin = new Padding(8, 0, 0, 0),
            Padding = new Padding(14, 8, 14, 8),
            DialogResult = DialogResult.OK,
            Text = TextOf("保存", "Save"),
        };
        UiTheme.ApplyButtonVisual(okButton, UiButtonKind.Primary);

        var cancelButton = new UiButton
        {
            AutoSize = true,
            MinimumSize = new Size(96, 34),
            Margin = new Padding(8, 0, 0, 0),
            Padding = new Padding(14, 8, 14, 8),
            DialogResult = DialogResult.Cancel,
            Text = TextOf("キャンセル", "Cancel"),
        };
        UiTheme.ApplyButtonVisual(cancelButton, UiButtonKind.Secondary);

        var clearButton = new UiButton
        {
            AutoSize = true,
            MinimumSize = new Size(110, 34),
            Margin = new Padding(8, 0, 0, 0),
            Padding = new Padding(14, 8, 14, 8),
            Text = TextOf("設定クリア", "Clear Setting"),
        };
        UiTheme.ApplyButtonVisual(clearButton, UiButtonKind.Secondary);
        // Clear closes with DialogResult.OK just like Save, so the caller must check
        // ClearRequested to tell a clear from a save.
        clearButton.Click += (_, _) =>
        {
            ClearRequested = true;
            DialogResult = DialogResult.OK;
            Close();
        };

        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(clearButton);
        buttonPanel.Controls.Add(okButton);

        _layout.Controls.Add(lblPartCaption, 0, 0);
        _layout.Controls.Add(_lblPartValue, 1, 0);
        _layout.Controls.Add(lblVolumeCaption, 0, 1);
        _layout.Controls.Add(_lblVolumeValue, 1, 1);
        _layout.Controls.Add(lblModeCaption, 0, 2);
        _layout.Controls.Add(modePanel, 1, 2);
        _layout.Controls.Add(_lblMaterialCaption, 0, 3);
        _layout.Controls.Add(_materialHost, 1, 3);
        _layout.Controls.Add(lblManualCaption, 0, 4);
        _layout.Controls.Add(manualPanel, 1, 4);
        _layout.Controls.Add(lblPreviewCaption, 0, 5);
        _layout.Controls.Add(_lblPreviewValue, 1, 5);
        _layout.Controls.Add(hintLabel, 1, 6);

        panelHost.Controls.Add(_layout);
        panelHost.Controls.Add(buttonPanel);
        Controls.Add(panelHost);

        // Handlers are attached before InitializeState, so the value changes made during
        // initialization also update the layout and preview.
        _rdoAuto.CheckedChanged += (_, _) => UpdateModeState();
        _rdoManual.CheckedChanged += (_, _) => UpdateModeState();
        _cmbMaterial.SelectedIndexChanged += (_, _) => UpdatePreview();
        _numManualKg.ValueChanged += (_, _) => UpdatePreview();

        // Enter triggers Save and Escape triggers Cancel.
        AcceptButton = okButton;
        CancelButton = cancelButton;

        InitializeState(existingEntry);
    }

    /// <summary>
    /// Set only by the clear button; it stays false after Save or Cancel.
    /// </summary>
    internal bool ClearRequested { get; private set; }
    /// <summary>
    /// For a group, AutoMaterial stands for the aggregate-descendants option, because the same
    /// radio button is reused.
    /// </summary>
    internal PartWeightMode SelectedMode => _rdoManual.Checked ? PartWeightMode.Manual : PartWeightMode.AutoMaterial;
    /// <summary>
    /// Groups have no material, so this returns an empty name and SG 0 whatever the combo holds.
    /// The same happens when no combo item is selected.
    /// </summary>
    internal string SelectedMaterialName => _isGroupTarget ? string.Empty : GetSelectedMaterial()?.Name ?? string.Empty;
    internal double SelectedSpecificGravity => _isGroupTarget ? 0d : GetSelectedMaterial()?.SpecificGravity ?? 0d;
    internal double SelectedManualWeightKg => (double)_numManualKg.Value;

    /// <summary>
    /// Starts from index 0, so when there is no entry or no name match, the first combo item is
    /// selected. That is either the inserted custom material or the first catalog material.
    /// </summary>
    private void InitializeState(PartWeightEntry? existingEntry)
    {
        int selectedMaterialIndex = 0;
        // Only a Manual entry checks the manual option and loads its weight; a null entry or any
        // other mode falls back to automatic.
        if (existingEntry != null && existingEntry.Mode == PartWeightMode.Manual)
        {
            _rdoManual.Checked = true;
            // Assigning a Value outside Minimum..Maximum throws, so the saved weight is clamped
            // first: 2,000,000 becomes 1,000,000 and -1 becomes 0.
            _numManualKg.Value = Math.Clamp((decimal)existingEntry.ManualWeightKg, _numManualKg.Minimum, _numManualKg.Maximum);
        }
        else
        {
            _rdoAuto.Checked = true;
        }

        // The material name is restored even for Manual entries, so switching back to automatic
        // shows the earlier choice. The match ignores case and the first match wins.
        if (!_isGroupTarget && existingEntry != null && !string.IsNullOrWhiteSpace(existingEntry.MaterialName))
        {
            for (int i = 0; i < _materials.Count; i++)
            {
                if (string.Equals(_materials[i].Name, existingEntry.MaterialName, StringComparison.OrdinalIgnoreCase))
                {
                    selectedMaterialIndex = i;
                    break;
                }
            }
        }

        // Skipped when there are no materials; the clamp keeps the index within the item range.
        if (_cmbMaterial.Items.Count > 0)
            _cmbMaterial.SelectedIndex = Math.Clamp(selectedMaterialIndex, 0, _cmbMaterial.Items.Count - 1);

        // Runs after the combo selection is set, so visibility, enabled state and preview reflect
        // the final values whichever change events already fired.
        UpdateModeState();
    }

    /// <summary>
    /// In group mode the material caption and host are hidden and row 3 is collapsed to zero
    /// height, so no gap remains. The combo is enabled only for a part in automatic mode, and the
    /// weight box only in manual mode.
    /// </summary>
    private void UpdateModeState()
    {
        bool autoMode = _rdoAuto.Checked;
        _lblMaterialCaption.Visible = !_isGroupTarget;
        _materialHost.Visible = !_isGroupTarget;
        _layout.RowStyles[3].Height = _isGroupTarget ? 0f : 36f;
        _cmbMaterial.Enabled = autoMode && !_isGroupTarget;
        _numManualKg.Enabled = !autoMode;
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Manual mode takes precedence for both parts and groups and just echoes the entered
        // weight.
        if (_rdoManual.Checked)
        {
            _lblPreviewValue.Text = FormatWeightText((double)_numManualKg.Value);
            return;
        }

        // Example: a 2.5 kg total with 3 unresolved descendants shows "2.5 kg  (2500 g) /
        // unresolved 3". With no total, it shows only the unresolved count, or a no-weight message
        // when that count is zero.
        if (_isGroupTarget)
        {
            if (_aggregateWeightKg.HasValue)
            {
                string text = FormatWeightText(_aggregateWeightKg.Value);
                if (_aggregateUnresolvedCount > 0)
                    text += TextOf($" / 未算出 {_aggregateUnresolvedCount}", $" / unresolved {_aggregateUnresolvedCount}");
                _lblPreviewValue.Text = text;
            }
            else
            {
                _lblPreviewValue.Text = _aggregateUnresolvedCount > 0
                    ? TextOf($"未算出 {_aggregateUnresolvedCount}", $"unresolved {_aggregateUnresolvedCount}")
                    : TextOf("配下に重量設定なし", "No configured descendant weight");
            }
            return;
        }

        PartWeightMaterial? material = GetSelectedMaterial();
        // A part estimate needs both a selected material and a positive volume.
        if (material == null || !_volumeMm3.HasValue || _volumeMm3.Value <= 0)
        {
            _lblPreviewValue.Text = TextOf("体積未取得", "Volume unavailable");
            return;
        }

        // Dividing mm³ by 1000 gives cm³, multiplying by specific gravity gives grams, and
        // dividing by 1000 gives kg. For example, 12,000 mm³ at SG 7.85 becomes 12 cm³, then 94.2
        // g, then 0.0942 kg.
        double kg = (_volumeMm3.Value / 1000.0) * material.SpecificGravity / 1000.0;
        _lblPreviewValue.Text = FormatWeightText(kg);
    }

    /// <summary>
    /// Returns null for -1 (nothing selected) or for any index beyond the material list.
    /// </summary>
    private PartWeightMaterial? GetSelectedMaterial()
    {
        int index = _cmbMaterial.SelectedIndex;
        if (index < 0 || index >= _materials.Count)
            return null;
        return _materials[index];
    }

    /// <summary>
    /// The "0.###" format rounds to three decimals and drops trailing zeros, so 0.0942 kg shows as
    /// "0.094 kg  (94.2 g)".
    /// </summary>
    private string FormatWeightText(double kg)
    {
        double grams = kg * 1000.0;
        return $"{kg:0.###} kg  ({grams:0.###} g)";
    }

    /// <summary>
    /// For example, 12000 shows as "12000 mm^3  (12 cm^3)". A null or non-positive volume shows the
    /// unavailable text.
    /// </summary>
    private string FormatVolumeText(double? volumeMm3)
    {
        if (!volumeMm3.HasValue || volumeMm3.Value <= 0)
            return TextOf("未取得", "Unavailable");

        double cm3 = volumeMm3.Value / 1000.0;
        return $"{volumeMm3.Value:0.###} mm^3  ({cm3:0.###} cm^3)";
    }

    private Label CreateCaption(string text)
    {
        var label = new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 6, 12, 6),
            Text = text,
        };
        UiTheme.ApplyLabel(label, secondary: true);
        return label;
    }

    /// <summary>
    /// A maximum width of 360 with height 0 makes long names wrap onto more lines instead of
    /// widening the dialog.
    /// </summary>
    private Label CreateValue(string text)
    {
        var label = new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 6),
            MaximumSize = new Size(360, 0),
            Text = text,
        };
        UiTheme.ApplyLabel(label);
        return label;
    }

    private string TextOf(string ja, string en) => _useJapanese ? ja : en;
}
