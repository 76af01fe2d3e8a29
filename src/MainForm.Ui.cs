/*
 * Builds the main window's controls in code and docks them into place, then handles the few layout
 * jobs that must wait for real sizes. BuildUi makes every control, hands the menu, tab and
 * hide-others handlers to one LayoutContext object, and adds the docked controls in an order that
 * decides which edge each one takes. ConfigureSplitAfterLayout sets the split's minimums and
 * right-pane width once the window has its final size. RepositionBusyOverlay centres the busy box
 * whenever the view host is resized. The helpers at the end make the labels, toggles, sliders,
 * number boxes and pages used throughout.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace StepGeomChecker
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The manual that ships beside the program (copied to the output by the project file).
        /// </summary>
        private const string UserManualFileName = "manual.html";

        #region Window layout

        /// <summary>
        /// Makes every control of the window and lays it out: the menu, the top card (file row,
        /// action row, view options), the split with the view rail and view host on the left and
        /// the parts/log pane on the right, and the status line. WireEvents wires the controls'
        /// own events; the menus, pane tabs, parts-tree context menu and toggle visuals are wired
        /// here. The view itself is made later by SwitchRenderer.
        /// </summary>
        private void BuildUi()
        {
            // Paired with ResumeLayout(true) at the end, so the many Add calls below do not each
            // trigger a layout pass; the true argument forces one full pass once everything is in
            // place.
            SuspendLayout();
            BackColor = UiTheme.AppBackground;
            // The same context object serves the language, help, pane-tab and hide-others
            // handlers; it gets its owner here, and its page and tab-button fields further down.
            var layout = new LayoutContext { owner = this };

            // ---- Menu: STEP colours, language, help ----
            var menu = new MenuStrip { Dock = DockStyle.Top, BackColor = UiTheme.PanelBackground };
            // This runs before Language and Help are added, so any items it puts on the strip come
            // before them.
            InitializeStepColorMenu(menu);

            // Caption takes a Japanese and an English text and returns the control it was given,
            // so items can be built inline; the two language items below are plain names that read
            // the same in either language.
            var menuLanguage = Caption(new ToolStripMenuItem(), "言語", "Language");
            _menuLangJa = new ToolStripMenuItem("日本語");
            _menuLangEn = new ToolStripMenuItem("English");
            _menuLangJa.Click += layout.OnJapaneseClick;
            _menuLangEn.Click += layout.OnEnglishClick;
            menuLanguage.DropDownItems.AddRange(new ToolStripItem[] { _menuLangJa, _menuLangEn });

            var menuHelp = Caption(new ToolStripMenuItem(), "ヘルプ", "Help");
            var miManual = Caption(new ToolStripMenuItem(), "取扱説明書", "User Manual");
            var miAbout = Caption(new ToolStripMenuItem(), "バージョン情報", "About");
            miManual.Click += layout.OnManualClick;
            miAbout.Click += layout.OnAboutClick;
            menuHelp.DropDownItems.AddRange(new ToolStripItem[] { miManual, miAbout });

            menu.Items.Add(menuLanguage);
            menu.Items.Add(menuHelp);
            // Makes the form treat this strip as its main menu.
            MainMenuStrip = menu;

            // ---- Top card: file row ----
            _lblPathCaption = MakeCaptionLabel("ファイル", "File");
            // Anchored left and right in the one percent-sized column, so the path box stretches
            // as the window widens.
            _txtPath = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 0, 8, 0) };
            UiTheme.ApplyInput(_txtPath);
            _btnBrowse = Caption(MakeModernButton(""), "参照...", "Browse...");
            ConfigureMainActionButton(_btnBrowse, 96);
            _btnAnalyze = Caption(MakeModernButton("", UiButtonKind.Primary), "解析", "Analyze");
            ConfigureMainActionButton(_btnAnalyze, 96);
            _btnCancel = Caption(MakeModernButton(""), "キャンセル", "Cancel");
            ConfigureMainActionButton(_btnCancel, 96, 16);
            // Starts disabled because no analysis is running while the window is being built.
            _btnCancel.Enabled = false;
            _lblDeflection = MakeCaptionLabel("偏差 (mm)", "Deflection (mm)");
            // Range 0.001 to 5 mm in steps of 0.01 with three decimals, starting at 0.1.
            _numDeflection = new NumericUpDown
            {
                DecimalPlaces = 3,
                Increment = 0.01m,
                Minimum = 0.001m,
                Maximum = 5.000m,
                Value = 0.100m,
                Width = 80,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0)
            };
            UiTheme.ApplyInput(_numDeflection);

            var fileRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 7,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0, 0, 0, 10),
                BackColor = UiTheme.PanelBackground
            };
            // Column 1 (the path box) takes 100% of the width left over; the other six size to
            // their content. Widening the window by 200 px grows only the path box, by 200 px.
            for (int i = 0; i < 7; i++)
                fileRow.ColumnStyles.Add(i == 1 ? new ColumnStyle(SizeType.Percent, 100f) : new ColumnStyle(SizeType.AutoSize));
            fileRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _lblPathCaption.Margin = new Padding(0, 0, 8, 0);
            _lblDeflection.Margin = new Padding(0, 0, 8, 0);
            fileRow.Controls.Add(_lblPathCaption, 0, 0);
            fileRow.Controls.Add(_txtPath, 1, 0);
            fileRow.Controls.Add(_btnBrowse, 2, 0);
            fileRow.Controls.Add(_btnAnalyze, 3, 0);
            fileRow.Controls.Add(_btnCancel, 4, 0);
            fileRow.Controls.Add(_lblDeflection, 5, 0);
            fileRow.Controls.Add(_numDeflection, 6, 0);

            // ---- Top card: actions (measure, results, exports, weight) ----
            _btnMeasure = MakeModernButton("");
            ConfigureSecondaryActionButton(_btnMeasure, 96);
            _btnLoop = MakeModernButton("");
            ConfigureSecondaryActionButton(_btnLoop, 96);
            _btnMeasureResults = Caption(MakeModernButton(""), "計測結果", "Results");
            ConfigureSecondaryActionButton(_btnMeasureResults, 96);
            _btnMeasureHtmlExport = Caption(MakeModernButton(""), "HTML出力", "HTML Report");
            ConfigureSecondaryActionButton(_btnMeasureHtmlExport, 96, 24);
            _btnExportSelected = Caption(MakeModernButton(""), "3D出力", "3D Export");
            ConfigureSecondaryActionButton(_btnExportSelected, 96);
            _btnMass = Caption(MakeModernButton(""), "重量", "Weight");
            ConfigureSecondaryActionButton(_btnMass, 96);
            // The measure and loop buttons get no Caption pair; their text and look are left to
            // these two update calls.
            UpdateMeasureButtonVisual();
            UpdateLoopMeasureButtonVisual();

            var actionRow = MakeModernFlowRow(true);
            actionRow.Controls.AddRange(new Control[]
            {
                _btnMeasure, _btnLoop, _btnMeasureResults, _btnMeasureHtmlExport, _btnExportSelected, _btnMass
            });

            // ---- Top card: view options ----
            _cmbRenderer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 96, Margin = new Padding(0, 5, 0, 0) };
            UiTheme.ApplyInput(_cmbRenderer);
            // The items are the RendererKind values themselves, so SelectedItem is the enum value
            // and the list shows each value's name.
            _cmbRenderer.Items.AddRange(new object[] { RendererKind.Legacy, RendererKind.OpenGL, RendererKind.DirectX });

            _chkTwoSided = MakeToggleCheckBox("両面", "Two-sided");
            // Two-sided and Edges start switched on; setting Checked here also fires the toggle
            // refresh wired in MakeToggleCheckBox.
            _chkTwoSided.Checked = true;
            _chkEdges = MakeToggleCheckBox("エッジ", "Edges");
            _chkEdges.Checked = true;

            // The angle slider and number box share the same minimum, maximum and default, and the
            // angle label is filled from that default straight away.
            _trkAngle = MakeTrackBar(AngleMin, AngleMax, AngleDefault);
            _numAngle = MakeNumeric(AngleMin, AngleMax, AngleDefault, 52);
            _lblAngle = new Label { AutoSize = true, Margin = new Padding(4, 9, 0, 0) };
            UiTheme.ApplyLabel(_lblAngle, secondary: true);
            UpdateAngleLabel(AngleDefault);

            _trkOpacity = MakeTrackBar(OpacityMin, OpacityMax, OpacityDefault);
            _numOpacity = MakeNumeric(OpacityMin, OpacityMax, OpacityDefault, 56);

            _chkClip = MakeToggleCheckBox("断面", "Clip");
            _cmbClipAxis = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 48, Margin = new Padding(0, 5, 6, 0) };
            UiTheme.ApplyInput(_cmbClipAxis);
            // The axis list holds MeshViewDirectX.ClipAxis values; index 0 selects X.
            _cmbClipAxis.Items.AddRange(new object[] { MeshViewDirectX.ClipAxis.X, MeshViewDirectX.ClipAxis.Y, MeshViewDirectX.ClipAxis.Z });
            _cmbClipAxis.SelectedIndex = 0;
            _chkClipKeepPos = MakeToggleCheckBox("+側を残す", "Keep +");
            _chkClipKeepPos.Checked = true;
            // The clip slider starts at its own minimum, while the number box spans -1000 to 1000
            // with two decimals and starts at 0, so the two do not share one range.
            _trkClip = MakeTrackBar(ClipTrackMin, ClipTrackMax, ClipTrackMin);
            _numClip = MakeNumeric(-1000, 1000, 0, 80);
            _numClip.DecimalPlaces = 2;

            _chkExplode = MakeToggleCheckBox("分解", "Explode");
            _trkExplode = MakeTrackBar(ExplodeMin, ExplodeMax, ExplodeDefault);
            _numExplode = MakeNumeric(ExplodeMin, ExplodeMax, ExplodeDefault, 56);

            var optionRow = MakeModernFlowRow(true);
            optionRow.Controls.AddRange(new Control[]
            {
                MakeOptionGroup(MakeCaptionLabel("表示方式", "Renderer"), _cmbRenderer),
                MakeOptionGroup(_chkTwoSided, _chkEdges),
                MakeOptionGroup(MakeCaptionLabel("パッチ角", "Patch angle"), _trkAngle, _numAngle, _lblAngle),
                MakeOptionGroup(MakeCaptionLabel("不透明度 %", "Opacity %"), _trkOpacity, _numOpacity),
                MakeOptionGroup(_chkClip, _cmbClipAxis, _chkClipKeepPos, _trkClip, _numClip),
                MakeOptionGroup(_chkExplode, _trkExplode, _numExplode)
            });

            var topCard = MakeModernCardPanel(new Padding(12, 10, 12, 4), new Padding(0));
            // Docked rows stack from the edge in reverse order of adding.
            topCard.Controls.Add(optionRow);
            topCard.Controls.Add(actionRow);
            topCard.Controls.Add(fileRow);

            // ---- Left of the split: view rail and view host ----
            var rail = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = ViewRailWidth,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(9, 12, 9, 12),
                BackColor = UiTheme.AppBackground
            };
            _btnOrtho = new UiButton();
            _btnFront = Caption(new UiButton(), "正面", "Front");
            _btnRight = Caption(new UiButton(), "右面", "Right");
            _btnTop = Caption(new UiButton(), "上面", "Top");
            _btnIso = Caption(new UiButton(), "等角", "Iso");
            _btnMode = new UiButton();
            // All six rail buttons get the same styling and stack top-down in the rail in this
            // order; Ortho and Mode get no Caption pair here.
            foreach (Button b in new[] { _btnOrtho, _btnFront, _btnRight, _btnTop, _btnIso, _btnMode })
            {
                ConfigureModernRailButton(b);
                rail.Controls.Add(b);
            }

            _viewHost = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.ViewChromeBackground };
            // Keeps the busy box centred whenever the view host changes size.
            _viewHost.Resize += (_, __) => RepositionBusyOverlay();
            _measurementOverlayCanvas = new MeasurementOverlayCanvas { Dock = DockStyle.Fill, Visible = false };
            _busyOverlayLabel = new Label
            {
                AutoSize = true,
                Text = "Ready.",
                Font = UiTheme.UiFontTitle,
                ForeColor = Color.White,
                BackColor = Color.Transparent
            };
            _busyOverlay = new Panel
            {
                Name = "busyOverlay",
                Visible = false,
                Size = new Size(360, 72),
                BackColor = Color.FromArgb(52, 60, 70)
            };
            _busyOverlay.Controls.Add(_busyOverlayLabel);
            // Re-lays out the label inside the box whenever the box itself changes size.
            _busyOverlay.Resize += (_, __) => LayoutBusyOverlay();

            // Measurement legend under the view.
            _lblMeasureLegendCaption = MakeCaptionLabel("計測凡例", "Measure legend");
            _lblMeasureLegendStraight = MakeCaptionLabel("━ 直線距離", "━ Straight distance", true);
            _lblMeasureLegendNormal = MakeCaptionLabel("┅ 法線距離", "┅ Normal distance", true);
            _lblMeasureLegendItemsCaption = MakeCaptionLabel("計測項目", "Measures");
            _lblMeasureLegendItems = MakeCaptionLabel(
                "距離 / 直径・R / エッジ長 (Shift) / 外周・面積",
                "Distance / Diameter, R / Edge length (Shift) / Perimeter, area",
                true);
            var legendRow = MakeModernFlowRow(true);
            legendRow.Dock = DockStyle.Bottom;
            legendRow.Padding = new Padding(8, 4, 8, 4);
            legendRow.Controls.AddRange(new Control[]
            {
                _lblMeasureLegendCaption, _lblMeasureLegendStraight, _lblMeasureLegendNormal,
                _lblMeasureLegendItemsCaption, _lblMeasureLegendItems
            });

            var viewColumn = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0), BackColor = UiTheme.AppBackground };
            // As with the form's own controls below, the host fills whatever the bottom-docked
            // legend row leaves.
            viewColumn.Controls.Add(_viewHost);
            viewColumn.Controls.Add(legendRow);

            // ---- Right of the split: parts tree and log, switched by two tab buttons ----
            var btnPartsTab = Caption(MakeModernButton(""), "部品", "Parts");
            var btnLogTab = Caption(MakeModernButton(""), "ログ", "Log");
            ConfigurePaneTabButton(btnPartsTab, 88);
            ConfigurePaneTabButton(btnLogTab, 88);
            btnPartsTab.Click += layout.OnPartsTabClick;
            btnLogTab.Click += layout.OnLogTabClick;
            var tabRow = MakeModernFlowRow(false);
            tabRow.BackColor = UiTheme.AppBackground;
            tabRow.Padding = new Padding(0, 0, 0, 8);
            tabRow.Controls.Add(btnPartsTab);
            tabRow.Controls.Add(btnLogTab);

            // OwnerDrawText makes the tree raise DrawNode for each node's text. HideSelection
            // false keeps the selected part highlighted after the tree loses focus, and
            // ShowNodeToolTips shows the ToolTipText that part leaves carry.
            _treeParts = new TreeView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                HideSelection = false,
                ShowNodeToolTips = true,
                DrawMode = TreeViewDrawMode.OwnerDrawText,
                Font = UiTheme.UiFont,
                ForeColor = UiTheme.Text
            };

            _partsTreeContextMenu = new ContextMenuStrip();
            _miPartsHideOthers = Caption(new ToolStripMenuItem(), "他の部品を隠す", "Hide Others");
            _miPartsShowAll = Caption(new ToolStripMenuItem(), "すべて表示", "Show All");
            _miPartsExportSelected = Caption(new ToolStripMenuItem(), "選択を3D出力", "3D Export Selection");
            // Acts on the tree's current selection and does nothing when no node is selected.
            _miPartsHideOthers.Click += (_, __) =>
            {
                var node = _treeParts.SelectedNode;
                if (node != null) ActivateHideOthersForNode(node);
            };
            _miPartsShowAll.Click += (_, __) => DeactivateHideOthers(true);
            // An async event handler: the menu closes at once and the export goes on after each
            // await.
            _miPartsExportSelected.Click += async (_, __) => await ExportSelectedAsync();
            _partsTreeContextMenu.Items.AddRange(new ToolStripItem[] { _miPartsHideOthers, _miPartsShowAll, new ToolStripSeparator(), _miPartsExportSelected });
            // Each time the menu opens, the STEP-colour items are brought up to date for the node
            // that is selected at that moment.
            _partsTreeContextMenu.Opening += (_, __) => UpdateStepColorContextMenuState(_treeParts.SelectedNode);
            _treeParts.ContextMenuStrip = _partsTreeContextMenu;
            // Runs after the menu is attached to the tree and after the hide and export items have
            // been added.
            EnsureStepColorContextMenuItemsAdded();

            // Hide-others indicator above the tree; the hide-others code shows it while others are hidden.
            _lblHideOthersState = MakeCaptionLabel("他の部品を非表示中", "Other parts hidden");
            // The indicator and its Show All button both start hidden.
            _lblHideOthersState.Visible = false;
            _btnHideOthersShowAll = Caption(MakeModernButton(""), "すべて表示", "Show All");
            ConfigureSecondaryActionButton(_btnHideOthersShowAll, 88);
            _btnHideOthersShowAll.Visible = false;
            _btnHideOthersShowAll.Click += layout.OnHideOthersClick;
            var hideOthersRow = MakeModernFlowRow(true);
            hideOthersRow.Padding = new Padding(8, 8, 8, 0);
            hideOthersRow.Controls.Add(_lblHideOthersState);
            hideOthersRow.Controls.Add(_btnHideOthersShowAll);

            var partsPage = MakePanePage();
            // The tree goes in first so that it fills what the hide-others row, added after it,
            // leaves.
            partsPage.Controls.Add(_treeParts);
            partsPage.Controls.Add(hideOthersRow);

            _txtLog = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                BorderStyle = BorderStyle.None,
                Font = new Font(FontFamily.GenericMonospace, 8.5f),
                BackColor = UiTheme.PanelBackground,
                ForeColor = UiTheme.Text
            };
            var logPage = MakePanePage();
            logPage.Controls.Add(_txtLog);

            var rightTabs = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 12, 0), BackColor = UiTheme.AppBackground };
            // Both pages fill the same panel and the tab row, added last, takes the top edge.
            rightTabs.Controls.Add(partsPage);
            rightTabs.Controls.Add(logPage);
            rightTabs.Controls.Add(tabRow);
            _rightTabs = rightTabs;
            layout.partsPage = partsPage;
            layout.logPage = logPage;
            layout.btnPartsTab = btnPartsTab;
            layout.btnLogTab = btnLogTab;
            // Needs the four context fields set just above, so this call must stay after them.
            layout.ShowPage(true);

            // ---- Split: the right pane keeps its width when the window is resized ----
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel2,
                SplitterWidth = 6,
                BackColor = UiTheme.AppBackground
            };
            // The rail, added after the view column, docks to the left and the column fills the
            // rest.
            _split.Panel1.Controls.Add(viewColumn);
            _split.Panel1.Controls.Add(rail);
            _split.Panel2.Controls.Add(_rightTabs);

            // ---- Status line ----
            _lblStatus = new Label
            {
                Dock = DockStyle.Bottom,
                AutoSize = false,
                AutoEllipsis = true,
                Height = 28,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 12, 0)
            };
            // BackColor is set after ApplyLabel so that the status line keeps the panel colour
            // whatever ApplyLabel sets.
            UiTheme.ApplyLabel(_lblStatus, secondary: true);
            _lblStatus.BackColor = UiTheme.PanelBackground;

            // The fill control goes in first; the edges added after it dock outside it.
            Controls.Add(_split);
            Controls.Add(topCard);
            Controls.Add(_lblStatus);
            // Added last, the menu takes the very top edge and the top card docks below it; the
            // status line takes the bottom and the split fills the middle.
            Controls.Add(menu);

            // Captions are applied only after every captioned control exists.
            ApplyUiCaptions();
            ResumeLayout(true);
        }

        /// <summary>
        /// Sets the split's minimum pane sizes and the right pane's width once the window has its
        /// final size (the minimums cannot be set while the split is still narrow).
        /// </summary>
        private void ConfigureSplitAfterLayout()
        {
            // Returns early if the split has not been made yet or has already been disposed.
            if (_split == null || _split.IsDisposed)
                return;

            // Minimums are set only if both panes fit beside the splitter. For example, with a 6
            // px splitter the client width must be at least SplitPanel1Min + SplitPanel2Min + 6.
            if (_split.ClientSize.Width - _split.SplitterWidth >= SplitPanel1Min + SplitPanel2Min)
            {
                _split.Panel1MinSize = SplitPanel1Min;
                _split.Panel2MinSize = SplitPanel2Min;
            }
            // The right pane's width is applied even when the minimums were skipped.
            ApplyLogWidth(DesiredLogWidth);
        }

        /// <summary>
        /// Centres the busy overlay box in the view host (at most 420 px wide, 16 px clear of each
        /// side) and its label in the box.
        /// </summary>
        private void RepositionBusyOverlay()
        {
            if (_busyOverlay == null || _viewHost == null || _busyOverlay.IsDisposed)
                return;

            Size host = _viewHost.ClientSize;
            // For a 1000×600 host, w = min(420, 968) = 420 and h = min(72, 568) = 72, so the box
            // lands at (290, 264). A host narrower than 32 px gives w = 0 rather than a negative
            // width.
            int w = Math.Max(0, Math.Min(420, host.Width - 32));
            int h = Math.Max(0, Math.Min(72, host.Height - 32));
            _busyOverlay.Bounds = new Rectangle((host.Width - w) / 2, (host.Height - h) / 2, w, h);
            // Called directly because setting Bounds raises Resize only when the size actually
            // changes.
            LayoutBusyOverlay();
        }

        /// <summary>
        /// Opens the manual that ships beside the program with the system's opener.
        /// </summary>
        private void OpenUserManual()
        {
            // AppContext.BaseDirectory is the folder the program runs from.
            string path = Path.Combine(AppContext.BaseDirectory, UserManualFileName);
            try
            {
                // An explicit check, so a missing manual goes through the same log-and-message
                // path as any other failure and reports the path.
                if (!File.Exists(path))
                    throw new FileNotFoundException(path);
                // UseShellExecute must be true for an HTML file to open with the program the
                // system has registered for it.
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                Log("[Manual] " + path);
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown as a warning and is not rethrown.
                Log("[Manual] open failed: " + ex.Message);
                MessageBox.Show(this,
                    UiText("取扱説明書を開けませんでした。\n", "Could not open the user manual.\n") + path + "\n" + ex.Message,
                    UiText("取扱説明書", "User Manual"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion

        #region Layout helpers

        private Label MakeCaptionLabel(string ja, string en, bool secondary = false)
        {
            var label = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 9, 8, 0) };
            // secondary picks ApplyLabel's secondary style, as the legend texts use.
            UiTheme.ApplyLabel(label, secondary);
            return Caption(label, ja, en);
        }

        /// <summary>
        /// A check box drawn as a toggle button, its look refreshed when it is checked or enabled.
        /// </summary>
        private CheckBox MakeToggleCheckBox(string ja, string en)
        {
            var box = new CheckBox
            {
                AutoSize = true,
                MinimumSize = new Size(0, 32),
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 0, 6, 0),
                Padding = new Padding(8, 0, 8, 0)
            };
            // The context holds the box so that its handlers can refresh the look when it is
            // checked or enabled; calling RefreshVisual now gives the right starting look before
            // any change.
            var toggle = new ToggleCheckBoxContext { box = box };
            box.CheckedChanged += toggle.OnCheckedChanged;
            box.EnabledChanged += toggle.OnEnabledChanged;
            toggle.RefreshVisual();
            WireModernToggleState(box);
            return Caption(box, ja, en);
        }

        private static TrackBar MakeTrackBar(int min, int max, int value)
        {
            // AutoSize false lets the 32 px height hold; otherwise the TrackBar sets its own
            // height.
            return new TrackBar
            {
                Minimum = min,
                Maximum = max,
                Value = value,
                AutoSize = false,
                Width = 110,
                Height = 32,
                TickStyle = TickStyle.None,
                Margin = new Padding(0),
                BackColor = UiTheme.PanelBackground
            };
        }

        private static NumericUpDown MakeNumeric(int min, int max, int value, int width)
        {
            // The int arguments become decimals. Minimum and Maximum are set before Value, so
            // Value is checked against the new range and must lie inside it.
            var num = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = value,
                Width = width,
                Margin = new Padding(0, 5, 0, 0)
            };
            UiTheme.ApplyInput(num);
            return num;
        }

        /// <summary>
        /// One labelled group of the view-option row; groups wrap as a whole.
        /// </summary>
        private static FlowLayoutPanel MakeOptionGroup(params Control[] controls)
        {
            var group = MakeModernFlowRow(false);
            // Dock is cleared so each group keeps its own size and the option row wraps it as one
            // unit; the 18 px right margin spaces the groups apart.
            group.Dock = DockStyle.None;
            group.Margin = new Padding(0, 0, 18, 8);
            group.Controls.AddRange(controls);
            return group;
        }

        private static UiCardPanel MakePanePage()
        {
            var page = MakeModernCardPanel(new Padding(1), new Padding(0));
            // Fill with AutoSize off, so the page takes the whole pane instead of shrinking to its
            // content.
            page.Dock = DockStyle.Fill;
            page.AutoSize = false;
            return page;
        }

        #endregion
    }
}
