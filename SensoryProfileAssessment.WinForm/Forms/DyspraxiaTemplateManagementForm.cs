/*
 * Lets a super administrator browse the versions of the dyspraxia assessment template, edit
 * per-dimension, per-age-group method text and score-rule text, and then save, copy or publish a
 * version through DyspraxiaTemplateService. The constructor checks the user, builds the controls
 * and calls LoadData. LoadData fills the version combo box, and each change of its selection makes
 * LoadVersionData rebind all three grids for that version. The grids are read-only, so text is
 * edited in a box under each grid and written back into the bound objects, which are only sent to
 * the service when the user saves. After every binding, sort or edit, HighlightMissingItems checks
 * those bound lists against the fixed matrix of dimensions, age groups and scores.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    /// <summary>
    /// WinForms screen whose working state is the List&lt;T&gt; instances bound to the method and
    /// rule grids. Sorting rebinds a new list that holds the same item objects, so edits made
    /// before or after a sort stay on the objects that Save sends.
    /// </summary>
    public class DyspraxiaTemplateManagementForm : Form
    {
        /// <summary>
        /// Expected dimension codes. HighlightMissingItems walks every code × age group, which is 5
        /// × 3 = 15 method slots.
        /// </summary>
        private static readonly string[] FixedDimensions = { "M1", "M2", "M3", "M4", "M5" };
        /// <summary>
        /// Age-group values the completeness check expects. GetAgeGroupSortRank gives the same
        /// three values their display order.
        /// </summary>
        private static readonly string[] FixedAgeGroups = { "3-4", "5-6", "7+" };
        /// <summary>
        /// Each dimension/age pair needs one rule for each of these scores, so 15 × 3 = 45 rule
        /// slots are checked.
        /// </summary>
        private static readonly int[] FixedScores = { 1, 3, 5 };

        /// <summary>
        /// One service instance for the lifetime of the form. Every call passes
        /// AppSession.CurrentUser along with the version number.
        /// </summary>
        private readonly DyspraxiaTemplateService _service = new DyspraxiaTemplateService();
        private ComboBox _cmbVersions;
        private Label _lblActiveVersion;

        private DataGridView _gridDimensions;
        private DataGridView _gridMethods;
        private DataGridView _gridRules;
        private SplitContainer _methodSplit;
        private SplitContainer _ruleSplit;
        private TextBox _txtMethodEditor;
        private TextBox _txtRuleEditor;
        private Label _lblMethodEditorHint;
        private Label _lblRuleEditorHint;
        private Button _btnApplyMethodEditor;
        private Button _btnApplyRuleEditor;
        private Button _btnRefresh;
        private Button _btnSave;
        private Button _btnCreateVersion;
        private Button _btnPublish;
        private TabControl _tabs;
        private Label _lblValidation;

        /// <summary>
        /// Last sorted key per grid, null until the first header click. Clicking the same key again
        /// flips the direction, and clicking a different key starts ascending.
        /// </summary>
        private string _methodSortColumn;
        private bool _methodSortAscending = true;
        private string _ruleSortColumn;
        private bool _ruleSortAscending = true;

        public DyspraxiaTemplateManagementForm()
        {
            // The check runs before any control is built, so for other users construction fails
            // with an exception and no form is shown.
            if (!AppSession.CurrentUser.IsSuperAdmin)
            {
                throw new InvalidOperationException("仅超级管理员可管理动作运用评估模板。");
            }

            BuildLayout();
            UiStyleHelper.ApplyComfortScale(this, 10.5f);
            // Splitter positions depend on the real container height, which is only known once the
            // form is shown. Earlier calls would hit the early return in
            // ApplySafeSplitterDistance.
            this.Shown += (s, e) => AdjustEditorSplitters();
            // Must follow BuildLayout because it fills _cmbVersions and _lblActiveVersion.
            LoadData();
        }

        private void BuildLayout()
        {
            this.Text = "动作运用障碍评估模板管理";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Width = 1420;
            this.Height = 900;
            this.BackColor = Color.FromArgb(243, 246, 250);
            this.Font = new Font("Microsoft YaHei UI", 9f);

            var topBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                Padding = new Padding(10, 10, 10, 6)
            };

            topBar.Controls.Add(new Label { Text = "版本", AutoSize = true, Location = new Point(8, 16) });
            _cmbVersions = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140, Location = new Point(48, 12) };
            // Every selection change, including those LoadData and CreateNewVersion make in code,
            // reloads all three grids from the service for the chosen version.
            _cmbVersions.SelectedIndexChanged += (s, e) => LoadVersionData();

            _lblActiveVersion = new Label
            {
                AutoSize = true,
                Location = new Point(210, 16),
                ForeColor = Color.FromArgb(55, 65, 81)
            };

            _btnRefresh = new Button { Text = "刷新", Width = 100, Height = 30, Location = new Point(360, 10) };
            _btnSave = new Button { Text = "保存修改", Width = 110, Height = 30, Location = new Point(470, 10) };
            _btnCreateVersion = new Button { Text = "另存新版本", Width = 120, Height = 30, Location = new Point(590, 10) };
            _btnPublish = new Button { Text = "发布版本", Width = 120, Height = 30, Location = new Point(720, 10) };

            _btnRefresh.Click += (s, e) => LoadData();
            _btnSave.Click += (s, e) => SaveCurrentTab();
            _btnCreateVersion.Click += (s, e) => CreateNewVersion();
            _btnPublish.Click += (s, e) => PublishVersion();

            topBar.Controls.Add(_cmbVersions);
            topBar.Controls.Add(_lblActiveVersion);
            topBar.Controls.Add(_btnRefresh);
            topBar.Controls.Add(_btnSave);
            topBar.Controls.Add(_btnCreateVersion);
            topBar.Controls.Add(_btnPublish);

            _tabs = new TabControl { Dock = DockStyle.Fill };
            // The dimension tab uses the plain grid with no editor panel. Its columns are made
            // read-only in ConfigureDimensionGridColumns, and SaveCurrentTab refuses to save it.
            _tabs.TabPages.Add(BuildTab("维度定义（固定5维）", out _gridDimensions));
            _tabs.TabPages.Add(BuildMethodTab());
            _tabs.TabPages.Add(BuildRuleTab());
            // Mono regenerates a grid's columns and rows when its handle is created, so each
            // binding is followed by the grid's column configuration and the missing-item marks.
            _gridDimensions.DataBindingComplete += (s, e) => ConfigureDimensionGridColumns();
            _gridMethods.DataBindingComplete += (s, e) => { ConfigureMethodGridColumns(); HighlightMissingItems(); };
            _gridRules.DataBindingComplete += (s, e) => { ConfigureRuleGridColumns(); HighlightMissingItems(); };

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 38,
                Padding = new Padding(10, 8, 10, 8)
            };
            bottom.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(107, 114, 128),
                Text = "固定5维：M1-M5。支持版本读取/复制/发布与规则编辑保存；评估方法/评分标准请在Tab页下方编辑区修改。"
            });
            _lblValidation = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(185, 28, 28),
                Location = new Point(10, 22),
                Text = string.Empty
            };
            bottom.Controls.Add(_lblValidation);
            // Docked controls are laid out in reverse order of adding, so the Fill tab control is
            // added first and takes the space left after the bottom panel, the top bar and the
            // title bar.
            this.Controls.Add(_tabs);
            this.Controls.Add(bottom);
            this.Controls.Add(topBar);
            // Added last, so it docks above topBar at the very top of the form.
            this.Controls.Add(CreatePageTitleBar("动作运用障碍评估模板管理"));
        }

        private static Panel CreatePageTitleBar(string title)
        {
            return new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = Color.White,
                Padding = new Padding(12, 12, 12, 8),
                Controls =
                {
                    new Label
                    {
                        Text = title,
                        Dock = DockStyle.Fill,
                        Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
                        ForeColor = Color.FromArgb(31, 41, 55),
                        TextAlign = ContentAlignment.MiddleLeft
                    }
                }
            };
        }

        /// <summary>
        /// Returns the tab page and hands back the created grid through the out parameter, so the
        /// caller can keep a field reference to it.
        /// </summary>
        private static TabPage BuildTab(string title, out DataGridView grid)
        {
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = false,
                AutoGenerateColumns = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                RowTemplate = { Height = 34 },
                ColumnHeadersHeight = 40,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };

            return new TabPage(title) { Controls = { grid } };
        }

        private TabPage BuildMethodTab()
        {
            var tab = new TabPage("评估方法（按年龄段）");
            _gridMethods = BuildReadonlyGrid();
            // Keeps the text editor in step with the current row. This handler is attached before
            // the editor fields are assigned, which is why LoadMethodEditorFromSelection
            // null-checks them.
            _gridMethods.SelectionChanged += (s, e) => LoadMethodEditorFromSelection();
            // A plain List<T> binding gives the grid no built-in sorting, so header clicks rebuild
            // the bound list in the requested order.
            _gridMethods.ColumnHeaderMouseClick += (s, e) => SortMethodGridByColumn(e.ColumnIndex);

            _lblMethodEditorHint = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                ForeColor = Color.FromArgb(75, 85, 99),
                Text = "请选择一行后在下方编辑评估方法。"
            };
            _txtMethodEditor = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                WordWrap = true,
                AcceptsReturn = true,
                AcceptsTab = true
            };
            _btnApplyMethodEditor = new Button { Text = "应用到当前行", Width = 120, Height = 30 };
            // Passing false makes a click with no current row show a prompt. The save path passes
            // true instead.
            _btnApplyMethodEditor.Click += (s, e) => ApplyMethodEditorToSelection(false);

            var editorActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 6, 0, 0)
            };
            editorActions.Controls.Add(_btnApplyMethodEditor);

            var editorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
            // The Fill text box is added first so that the bottom button strip and the top hint
            // label claim their edges before it fills the rest.
            editorPanel.Controls.Add(_txtMethodEditor);
            editorPanel.Controls.Add(editorActions);
            editorPanel.Controls.Add(_lblMethodEditorHint);

            // FixedPanel.Panel2 keeps the editor height unchanged when the window is resized, so
            // extra space goes to the grid. Panel2MinSize sets the lower bound that
            // ApplySafeSplitterDistance respects.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                FixedPanel = FixedPanel.Panel2,
                Panel2MinSize = 120
            };
            split.Panel1.Controls.Add(_gridMethods);
            split.Panel2.Controls.Add(editorPanel);
            _methodSplit = split;
            tab.Controls.Add(split);
            return tab;
        }

        private TabPage BuildRuleTab()
        {
            var tab = new TabPage("评分标准（按年龄段+1/3/5）");
            _gridRules = BuildReadonlyGrid();
            // Same role as the method tab's handler. The hint shown here also includes the score
            // value.
            _gridRules.SelectionChanged += (s, e) => LoadRuleEditorFromSelection();
            _gridRules.ColumnHeaderMouseClick += (s, e) => SortRuleGridByColumn(e.ColumnIndex);

            _lblRuleEditorHint = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                ForeColor = Color.FromArgb(75, 85, 99),
                Text = "请选择一行后在下方编辑评分标准。"
            };
            _txtRuleEditor = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                WordWrap = true,
                AcceptsReturn = true,
                AcceptsTab = true
            };
            _btnApplyRuleEditor = new Button { Text = "应用到当前行", Width = 120, Height = 30 };
            _btnApplyRuleEditor.Click += (s, e) => ApplyRuleEditorToSelection(false);

            var editorActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 6, 0, 0)
            };
            editorActions.Controls.Add(_btnApplyRuleEditor);

            var editorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
            editorPanel.Controls.Add(_txtRuleEditor);
            editorPanel.Controls.Add(editorActions);
            editorPanel.Controls.Add(_lblRuleEditorHint);

            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                FixedPanel = FixedPanel.Panel2,
                Panel2MinSize = 120
            };
            split.Panel1.Controls.Add(_gridRules);
            split.Panel2.Controls.Add(editorPanel);
            _ruleSplit = split;
            tab.Controls.Add(split);
            return tab;
        }

        private void AdjustEditorSplitters()
        {
            // Keep grid visible while reserving practical space for long-text editing.
            ApplySafeSplitterDistance(_methodSplit, 300);
            ApplySafeSplitterDistance(_ruleSplit, 300);
        }

        /// <summary>
        /// Clamps the desired grid height into the range SplitContainer accepts. For example, with
        /// Height 600, Panel2MinSize 120 and SplitterWidth 4, maxAllowed is 476 and 300 is used as
        /// is. With Height 400, maxAllowed is 276, so the splitter is set to 276.
        /// </summary>
        private static void ApplySafeSplitterDistance(SplitContainer split, int desiredTopHeight)
        {
            if (split == null)
            {
                return;
            }

            // Math.Max guards against a negative minimum, so the lower bound of the clamp is never
            // below zero.
            var min = Math.Max(0, split.Panel1MinSize);
            var maxAllowed = split.Height - split.Panel2MinSize - split.SplitterWidth;
            if (maxAllowed < min)
            {
                // Not enough height yet (initial layout pass / small window):
                // keep the current splitter distance to avoid an out-of-range exception.
                return;
            }

            split.SplitterDistance = Math.Max(min, Math.Min(desiredTopHeight, maxAllowed));
        }

        private static DataGridView BuildReadonlyGrid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AutoGenerateColumns = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                RowTemplate = { Height = 34 },
                ColumnHeadersHeight = 40,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
        }

        /// <summary>
        /// Reads the active version first and then the version list. A failure at either step shows
        /// the service message and leaves the combo box as it was.
        /// </summary>
        private void LoadData()
        {
            var activeResp = _service.GetActiveVersion(AppSession.CurrentUser);
            if (!activeResp.Success)
            {
                MessageBox.Show(activeResp.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // activeResp.Data is the active version number and is shown with a "V" prefix.
            _lblActiveVersion.Text = "当前生效版本：V" + activeResp.Data;

            var versionsResp = _service.GetVersions(AppSession.CurrentUser);
            if (!versionsResp.Success)
            {
                MessageBox.Show(versionsResp.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _cmbVersions.DataSource = versionsResp.Data;
            if (versionsResp.Data.Count > 0)
            {
                var active = activeResp.Data;
                // Preselects the active version when it is in the list, otherwise the first entry.
                // For example, versions [1, 2, 3] with active 2 give index 1, and active 4 gives
                // index 0.
                var idx = versionsResp.Data.FindIndex(v => v == active);
                // Setting SelectedIndex raises SelectedIndexChanged, which is what loads the
                // grids. With an empty list no grid is reloaded.
                _cmbVersions.SelectedIndex = idx >= 0 ? idx : 0;
            }
        }

        private void LoadVersionData()
        {
            if (_cmbVersions.SelectedItem == null)
            {
                return;
            }

            // The combo box items are version numbers stored as ints, as CreateNewVersion's
            // Cast<int> also relies on.
            var version = Convert.ToInt32(_cmbVersions.SelectedItem);
            var dims = _service.GetDimensions(AppSession.CurrentUser, version);
            // Each part loads independently. A failed call empties that grid and shows the
            // service's message, so no row of another version is left to be saved.
            if (dims.Success)
            {
                _gridDimensions.DataSource = dims.Data;
            }
            else
            {
                _gridDimensions.DataSource = null;
                MessageBox.Show(dims.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            var methods = _service.GetEvalMethods(AppSession.CurrentUser, version);
            if (methods.Success)
            {
                _gridMethods.DataSource = methods.Data;
            }
            else
            {
                _gridMethods.DataSource = null;
                MessageBox.Show(methods.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            var rules = _service.GetScoreRules(AppSession.CurrentUser, version);
            if (rules.Success)
            {
                _gridRules.DataSource = rules.Data;
            }
            else
            {
                _gridRules.DataSource = null;
                MessageBox.Show(rules.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Column setup and highlighting also run here directly, on top of the
            // DataBindingComplete handlers, so the grids are configured right after each reload.
            ConfigureGridColumns();
            HighlightMissingItems();
        }

        private void ConfigureGridColumns()
        {
            ConfigureDimensionGridColumns();
            ConfigureMethodGridColumns();
            ConfigureRuleGridColumns();
        }

        private void ConfigureDimensionGridColumns()
        {
            foreach (DataGridViewColumn col in _gridDimensions.Columns)
            {
                col.ReadOnly = true;
            }

            SetHeader(_gridDimensions, "DimensionCode", "维度编码", width: 100);
            SetHeader(_gridDimensions, "DimensionName", "维度名称", width: 160);
            SetHeader(_gridDimensions, "SortOrder", "排序", width: 80);
            SetHeader(_gridDimensions, "VersionNo", "版本号", width: 85);
            SetHeader(_gridDimensions, "IsActive", "生效中", width: 85);
            SetHeader(_gridDimensions, "CreatedAt", "创建时间", width: 150);
            SetHeader(_gridDimensions, "UpdatedAt", "更新时间", width: 150);
            // The key column stays in the grid but is hidden. SetHeader silently skips any name
            // the entity does not have.
            SetHeader(_gridDimensions, "Id", "主键", width: 70, visible: false);
        }

        private void ConfigureMethodGridColumns()
        {
            // Same pattern as the dimension grid. EvalMethod gets the widest column because it
            // holds the long text.
            foreach (DataGridViewColumn col in _gridMethods.Columns)
            {
                col.ReadOnly = true;
            }

            SetHeader(_gridMethods, "DimensionCode", "维度编码", width: 90);
            SetHeader(_gridMethods, "AgeGroup", "年龄段", width: 85);
            SetHeader(_gridMethods, "EvalMethod", "评估方法", width: 760);
            SetHeader(_gridMethods, "VersionNo", "版本号", width: 75);
            SetHeader(_gridMethods, "IsActive", "生效中", width: 80);
            SetHeader(_gridMethods, "CreatedAt", "创建时间", width: 140);
            SetHeader(_gridMethods, "UpdatedAt", "更新时间", width: 140);
            SetHeader(_gridMethods, "Id", "主键", width: 70, visible: false);
        }

        private void ConfigureRuleGridColumns()
        {
            foreach (DataGridViewColumn col in _gridRules.Columns)
            {
                col.ReadOnly = true;
            }

            SetHeader(_gridRules, "DimensionCode", "维度编码", width: 90);
            SetHeader(_gridRules, "AgeGroup", "年龄段", width: 85);
            SetHeader(_gridRules, "ScoreValue", "分值", width: 70);
            SetHeader(_gridRules, "RuleText", "评分标准", width: 640);
            SetHeader(_gridRules, "VersionNo", "版本号", width: 75);
            SetHeader(_gridRules, "IsActive", "生效中", width: 80);
            SetHeader(_gridRules, "CreatedAt", "创建时间", width: 140);
            SetHeader(_gridRules, "UpdatedAt", "更新时间", width: 140);
            SetHeader(_gridRules, "Id", "主键", width: 70, visible: false);
        }

        /// <summary>
        /// Finds the column by DataPropertyName or by Name, ignoring case, then sets its header,
        /// width and visibility. When no column matches, nothing is changed and no error is raised.
        /// </summary>
        private static void SetHeader(DataGridView grid, string propertyName, string headerText, int width, bool visible = true)
        {
            var column = grid.Columns
                .Cast<DataGridViewColumn>()
                .FirstOrDefault(c => string.Equals(c.DataPropertyName, propertyName, StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(c.Name, propertyName, StringComparison.OrdinalIgnoreCase));
            if (column == null)
            {
                return;
            }

            column.HeaderText = headerText;
            column.Width = width;
            column.Visible = visible;
        }

        /// <summary>
        /// Rejects header clicks outside the column range and empty or unbound lists before
        /// sorting.
        /// </summary>
        private void SortMethodGridByColumn(int columnIndex)
        {
            if (_gridMethods == null || columnIndex < 0 || columnIndex >= _gridMethods.Columns.Count)
            {
                return;
            }

            var list = _gridMethods.DataSource as List<DyspraxiaEvalMethodTemplate>;
            if (list == null || list.Count == 0)
            {
                return;
            }

            var column = _gridMethods.Columns[columnIndex];
            var key = string.IsNullOrWhiteSpace(column.DataPropertyName) ? column.Name : column.DataPropertyName;
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // For example, the first click on EvalMethod sorts ascending, a second click sorts
            // descending, and a later click on AgeGroup starts ascending again.
            var ascending = string.Equals(_methodSortColumn, key, StringComparison.OrdinalIgnoreCase) ? !_methodSortAscending : true;
            // ToList materializes the order into a new list that holds the same item objects, so
            // edits applied earlier remain on the rebound rows.
            var sorted = SortMethods(list, key, ascending).ToList();

            // Rebinding moves the current row, so SelectionChanged reloads the editor from
            // whichever row is now current.
            _gridMethods.DataSource = sorted;
            _methodSortColumn = key;
            _methodSortAscending = ascending;
            ApplySortGlyph(_gridMethods, key, ascending);
            ConfigureMethodGridColumns();
            ApplySortGlyph(_gridMethods, key, ascending);
            HighlightMissingItems();
        }

        /// <summary>
        /// Mirrors SortMethodGridByColumn for the rule grid, with its own sort-state fields.
        /// </summary>
        private void SortRuleGridByColumn(int columnIndex)
        {
            if (_gridRules == null || columnIndex < 0 || columnIndex >= _gridRules.Columns.Count)
            {
                return;
            }

            var list = _gridRules.DataSource as List<DyspraxiaScoreRuleTemplate>;
            if (list == null || list.Count == 0)
            {
                return;
            }

            var column = _gridRules.Columns[columnIndex];
            var key = string.IsNullOrWhiteSpace(column.DataPropertyName) ? column.Name : column.DataPropertyName;
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            var ascending = string.Equals(_ruleSortColumn, key, StringComparison.OrdinalIgnoreCase) ? !_ruleSortAscending : true;
            var sorted = SortRules(list, key, ascending).ToList();

            _gridRules.DataSource = sorted;
            _ruleSortColumn = key;
            _ruleSortAscending = ascending;
            ApplySortGlyph(_gridRules, key, ascending);
            ConfigureRuleGridColumns();
            ApplySortGlyph(_gridRules, key, ascending);
            HighlightMissingItems();
        }

        /// <summary>
        /// Keys are matched exactly, including case, against entity property names. Any other key
        /// returns the list in its current order. LINQ OrderBy is stable, so rows with equal keys
        /// keep their relative order.
        /// </summary>
        private static IEnumerable<DyspraxiaEvalMethodTemplate> SortMethods(IEnumerable<DyspraxiaEvalMethodTemplate> source, string key, bool ascending)
        {
            switch (key)
            {
                case "DimensionCode":
                    return ascending ? source.OrderBy(x => x.DimensionCode) : source.OrderByDescending(x => x.DimensionCode);
                case "AgeGroup":
                    // Sorts by rank instead of by text, so the three known groups follow their age
                    // order. Unknown values get int.MaxValue and land last when ascending and
                    // first when descending.
                    return ascending ? source.OrderBy(x => GetAgeGroupSortRank(x.AgeGroup)) : source.OrderByDescending(x => GetAgeGroupSortRank(x.AgeGroup));
                case "EvalMethod":
                    return ascending ? source.OrderBy(x => x.EvalMethod) : source.OrderByDescending(x => x.EvalMethod);
                case "VersionNo":
                    return ascending ? source.OrderBy(x => x.VersionNo) : source.OrderByDescending(x => x.VersionNo);
                case "IsActive":
                    // For bool keys, ascending puts false before true.
                    return ascending ? source.OrderBy(x => x.IsActive) : source.OrderByDescending(x => x.IsActive);
                case "CreatedAt":
                    return ascending ? source.OrderBy(x => x.CreatedAt) : source.OrderByDescending(x => x.CreatedAt);
                case "UpdatedAt":
                    return ascending ? source.OrderBy(x => x.UpdatedAt) : source.OrderByDescending(x => x.UpdatedAt);
                case "Id":
                    return ascending ? source.OrderBy(x => x.Id) : source.OrderByDescending(x => x.Id);
                default:
                    return source;
            }
        }

        /// <summary>
        /// Same scheme as SortMethods, plus ScoreValue and RuleText. ScoreValue sorts numerically.
        /// </summary>
        private static IEnumerable<DyspraxiaScoreRuleTemplate> SortRules(IEnumerable<DyspraxiaScoreRuleTemplate> source, string key, bool ascending)
        {
            switch (key)
            {
                case "DimensionCode":
                    return ascending ? source.OrderBy(x => x.DimensionCode) : source.OrderByDescending(x => x.DimensionCode);
                case "AgeGroup":
                    return ascending ? source.OrderBy(x => GetAgeGroupSortRank(x.AgeGroup)) : source.OrderByDescending(x => GetAgeGroupSortRank(x.AgeGroup));
                case "ScoreValue":
                    return ascending ? source.OrderBy(x => x.ScoreValue) : source.OrderByDescending(x => x.ScoreValue);
                case "RuleText":
                    return ascending ? source.OrderBy(x => x.RuleText) : source.OrderByDescending(x => x.RuleText);
                case "VersionNo":
                    return ascending ? source.OrderBy(x => x.VersionNo) : source.OrderByDescending(x => x.VersionNo);
                case "IsActive":
                    return ascending ? source.OrderBy(x => x.IsActive) : source.OrderByDescending(x => x.IsActive);
                case "CreatedAt":
                    return ascending ? source.OrderBy(x => x.CreatedAt) : source.OrderByDescending(x => x.CreatedAt);
                case "UpdatedAt":
                    return ascending ? source.OrderBy(x => x.UpdatedAt) : source.OrderByDescending(x => x.UpdatedAt);
                case "Id":
                    return ascending ? source.OrderBy(x => x.Id) : source.OrderByDescending(x => x.Id);
                default:
                    return source;
            }
        }

        /// <summary>
        /// Maps the fixed age groups to 1, 2 and 3. null or any other text maps to int.MaxValue.
        /// </summary>
        private static int GetAgeGroupSortRank(string ageGroup)
        {
            switch (ageGroup)
            {
                case "3-4":
                    return 1;
                case "5-6":
                    return 2;
                case "7+":
                    return 3;
                default:
                    return int.MaxValue;
            }
        }

        /// <summary>
        /// Marks only the column whose key matches, ignoring case and using the same
        /// DataPropertyName-or-Name fallback as the sort handlers, and clears the glyph on every
        /// other column.
        /// </summary>
        private static void ApplySortGlyph(DataGridView grid, string key, bool ascending)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                var colKey = string.IsNullOrWhiteSpace(column.DataPropertyName) ? column.Name : column.DataPropertyName;
                column.HeaderCell.SortGlyphDirection =
                    string.Equals(colKey, key, StringComparison.OrdinalIgnoreCase)
                        ? (ascending ? SortOrder.Ascending : SortOrder.Descending)
                        : SortOrder.None;
            }
        }

        /// <summary>
        /// Copies the selected version into a new one through the service. On success resp.Data
        /// holds the new version number.
        /// </summary>
        private void CreateNewVersion()
        {
            if (_cmbVersions.SelectedItem == null)
            {
                MessageBox.Show("请先选择源版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var version = Convert.ToInt32(_cmbVersions.SelectedItem);
            var resp = _service.CreateNewVersion(AppSession.CurrentUser, version);
            MessageBox.Show(resp.Message, resp.Success ? "提示" : "错误", MessageBoxButtons.OK,
                resp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            if (resp.Success)
            {
                // LoadData reselects the active version first, and the lookup below then switches
                // to the new version. Both selection changes reload the grids.
                LoadData();
                // If the new number is not in the reloaded list, the selection stays on the active
                // version.
                var index = _cmbVersions.Items.Cast<int>().ToList().FindIndex(v => v == resp.Data);
                if (index >= 0)
                {
                    _cmbVersions.SelectedIndex = index;
                }
            }
        }

        private void PublishVersion()
        {
            if (_cmbVersions.SelectedItem == null)
            {
                MessageBox.Show("请先选择要发布的版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var version = Convert.ToInt32(_cmbVersions.SelectedItem);
            // Publishing needs an explicit Yes. Any other answer returns without calling the
            // service.
            if (MessageBox.Show("发布后将切换生效版本到 V" + version + "，是否继续？", "确认", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            var resp = _service.PublishVersion(AppSession.CurrentUser, version);
            MessageBox.Show(resp.Message, resp.Success ? "提示" : "错误", MessageBoxButtons.OK,
                resp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (resp.Success)
            {
                // Reloading refreshes the active-version label and resets the selection to the
                // now-active version.
                LoadData();
            }
        }

        /// <summary>
        /// Saves only the tab that is showing, picked by the start of its title. The titles set in
        /// BuildMethodTab and BuildRuleTab must keep these prefixes or the save falls through to
        /// the dimension message.
        /// </summary>
        private void SaveCurrentTab()
        {
            if (_cmbVersions.SelectedItem == null)
            {
                MessageBox.Show("请先选择版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var version = Convert.ToInt32(_cmbVersions.SelectedItem);
            var tabTitle = _tabs.SelectedTab == null ? string.Empty : _tabs.SelectedTab.Text;

            try
            {
                if (tabTitle.StartsWith("评估方法", StringComparison.Ordinal))
                {
                    // Applies any unapplied editor text to the current row first, silently when no
                    // row is selected, so the pending text is included in the save.
                    ApplyMethodEditorToSelection(true);
                    SaveMethods(version);
                }
                else if (tabTitle.StartsWith("评分标准", StringComparison.Ordinal))
                {
                    ApplyRuleEditorToSelection(true);
                    SaveRules(version);
                }
                else
                {
                    // The dimension tab returns here, before the success message and the reload.
                    MessageBox.Show("维度定义为固定项，不支持编辑。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                MessageBox.Show("保存成功。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads the version from the service, which replaces the in-memory lists with
                // stored data.
                LoadVersionData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sends every row of the bound list, changed or not, keyed by dimension code and age
        /// group. If the grid has no bound list, nothing is sent.
        /// </summary>
        private void SaveMethods(int versionNo)
        {
            var list = _gridMethods.DataSource as List<DyspraxiaEvalMethodTemplate>;
            if (list == null)
            {
                return;
            }

            foreach (var item in list)
            {
                var resp = _service.UpdateEvalMethod(AppSession.CurrentUser, versionNo, item.DimensionCode, item.AgeGroup, item.EvalMethod);
                // The loop stops at the first failed row. Calls already made for earlier rows are
                // not undone here.
                if (!resp.Success)
                {
                    throw new InvalidOperationException(resp.Message);
                }
            }
        }

        /// <summary>
        /// Same as SaveMethods, but each rule is keyed by dimension code, age group and score
        /// value.
        /// </summary>
        private void SaveRules(int versionNo)
        {
            var list = _gridRules.DataSource as List<DyspraxiaScoreRuleTemplate>;
            if (list == null)
            {
                return;
            }

            foreach (var item in list)
            {
                var resp = _service.UpdateScoreRule(AppSession.CurrentUser, versionNo, item.DimensionCode, item.AgeGroup, item.ScoreValue, item.RuleText);
                if (!resp.Success)
                {
                    throw new InvalidOperationException(resp.Message);
                }
            }
        }

        /// <summary>
        /// Does two things: shades the text cell of every bound row whose text is empty or
        /// whitespace, and lists every expected slot that has no row with non-blank text.
        /// </summary>
        private void HighlightMissingItems()
        {
            // Clears earlier shading first, so cells filled since the last run lose their mark.
            ResetGridHighlight(_gridMethods);
            ResetGridHighlight(_gridRules);

            // An unbound grid counts as an empty list, so after a failed load every slot of that
            // kind is reported missing.
            var methods = _gridMethods.DataSource as List<DyspraxiaEvalMethodTemplate> ?? new List<DyspraxiaEvalMethodTemplate>();
            var rules = _gridRules.DataSource as List<DyspraxiaScoreRuleTemplate> ?? new List<DyspraxiaScoreRuleTemplate>();

            foreach (DataGridViewRow row in _gridMethods.Rows)
            {
                // Skips rows not bound to the entity type, which is also what happens when
                // DataSource is null.
                if (!(row.DataBoundItem is DyspraxiaEvalMethodTemplate m))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(m.EvalMethod))
                {
                    PaintMissingCell(row, nameof(DyspraxiaEvalMethodTemplate.EvalMethod));
                }
            }

            foreach (DataGridViewRow row in _gridRules.Rows)
            {
                if (!(row.DataBoundItem is DyspraxiaScoreRuleTemplate r))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(r.RuleText))
                {
                    PaintMissingCell(row, nameof(DyspraxiaScoreRuleTemplate.RuleText));
                }
            }

            var missing = new List<string>();
            foreach (var code in FixedDimensions)
            {
                foreach (var age in FixedAgeGroups)
                {
                    // Codes and age groups match ignoring case. A row whose text is only
                    // whitespace does not count, and duplicate rows do no harm because Any only
                    // needs one match.
                    var methodExists = methods.Any(m =>
                        string.Equals(m.DimensionCode, code, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(m.AgeGroup, age, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(m.EvalMethod));

                    if (!methodExists)
                    {
                        missing.Add(code + "/" + age + " 缺少评估方法");
                    }

                    // For example, a dimension/age pair with rules for scores 1 and 3 but not 5
                    // adds one entry for score 5.
                    foreach (var score in FixedScores)
                    {
                        var ruleExists = rules.Any(r =>
                            string.Equals(r.DimensionCode, code, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(r.AgeGroup, age, StringComparison.OrdinalIgnoreCase)
                            && r.ScoreValue == score
                            && !string.IsNullOrWhiteSpace(r.RuleText));

                        if (!ruleExists)
                        {
                            missing.Add(code + "/" + age + " 缺少 " + score + " 分评分标准");
                        }
                    }
                }
            }

            // Shows at most the first six entries, followed by an ellipsis marker. With both lists
            // empty, all 60 slots are missing, and the label lists M1/3-4 method, its three
            // scores, M1/5-6 method and its score 1.
            _lblValidation.Text = missing.Count == 0
                ? string.Empty
                : "缺失项：" + string.Join("；", missing.Take(6)) + (missing.Count > 6 ? "；..." : string.Empty);
        }

        /// <summary>
        /// Runs on every selection change. With no current row it clears the editor and restores
        /// the prompt, and the null checks cover handlers firing before the editor controls exist.
        /// </summary>
        private void LoadMethodEditorFromSelection()
        {
            if (_gridMethods == null || _gridMethods.CurrentRow == null)
            {
                if (_txtMethodEditor != null)
                {
                    _txtMethodEditor.Text = string.Empty;
                }

                if (_lblMethodEditorHint != null)
                {
                    _lblMethodEditorHint.Text = "请选择一行后在下方编辑评估方法。";
                }

                return;
            }

            var row = _gridMethods.CurrentRow.DataBoundItem as DyspraxiaEvalMethodTemplate;
            // A current row not bound to the entity leaves the editor text as it was.
            if (row == null)
            {
                return;
            }

            if (_txtMethodEditor != null)
            {
                // A null EvalMethod is shown as empty text.
                _txtMethodEditor.Text = row.EvalMethod ?? string.Empty;
            }

            if (_lblMethodEditorHint != null)
            {
                _lblMethodEditorHint.Text = "当前编辑：" + row.DimensionCode + "/" + row.AgeGroup;
            }
        }

        /// <summary>
        /// Copies the editor text into the current row's bound object only. Nothing reaches the
        /// service until SaveMethods runs.
        /// </summary>
        private void ApplyMethodEditorToSelection(bool silentWhenNoSelection)
        {
            if (_gridMethods == null || _gridMethods.CurrentRow == null)
            {
                if (!silentWhenNoSelection)
                {
                    MessageBox.Show("请先选择一条评估方法记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // With silentWhenNoSelection true, as on the save path, a missing row is skipped
                // without a prompt.
                return;
            }

            var row = _gridMethods.CurrentRow.DataBoundItem as DyspraxiaEvalMethodTemplate;
            if (row == null)
            {
                return;
            }

            row.EvalMethod = _txtMethodEditor == null ? string.Empty : _txtMethodEditor.Text;
            // Repaints the grid so the changed text shows in the row, then recomputes highlights
            // because the text may now be empty or filled.
            _gridMethods.Refresh();
            HighlightMissingItems();
        }

        /// <summary>
        /// Rule counterpart of LoadMethodEditorFromSelection. The hint names dimension, age group
        /// and score, for example "M2/5-6/3分".
        /// </summary>
        private void LoadRuleEditorFromSelection()
        {
            if (_gridRules == null || _gridRules.CurrentRow == null)
            {
                if (_txtRuleEditor != null)
                {
                    _txtRuleEditor.Text = string.Empty;
                }

                if (_lblRuleEditorHint != null)
                {
                    _lblRuleEditorHint.Text = "请选择一行后在下方编辑评分标准。";
                }

                return;
            }

            var row = _gridRules.CurrentRow.DataBoundItem as DyspraxiaScoreRuleTemplate;
            if (row == null)
            {
                return;
            }

            if (_txtRuleEditor != null)
            {
                _txtRuleEditor.Text = row.RuleText ?? string.Empty;
            }

            if (_lblRuleEditorHint != null)
            {
                _lblRuleEditorHint.Text = "当前编辑：" + row.DimensionCode + "/" + row.AgeGroup + "/" + row.ScoreValue + "分";
            }
        }

        /// <summary>
        /// Rule counterpart of ApplyMethodEditorToSelection. It writes RuleText on the current
        /// row's bound object and leaves ScoreValue unchanged.
        /// </summary>
        private void ApplyRuleEditorToSelection(bool silentWhenNoSelection)
        {
            if (_gridRules == null || _gridRules.CurrentRow == null)
            {
                if (!silentWhenNoSelection)
                {
                    MessageBox.Show("请先选择一条评分标准记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            var row = _gridRules.CurrentRow.DataBoundItem as DyspraxiaScoreRuleTemplate;
            if (row == null)
            {
                return;
            }

            row.RuleText = _txtRuleEditor == null ? string.Empty : _txtRuleEditor.Text;
            _gridRules.Refresh();
            HighlightMissingItems();
        }

        /// <summary>
        /// Resets the row-level styles and drops the cell styles that PaintMissingCell set.
        /// </summary>
        private static void ResetGridHighlight(DataGridView grid)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                // The selection colours are reset per row as well, so every row returns to the
                // same light-blue selection look.
                row.DefaultCellStyle.BackColor = Color.White;
                row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
                row.DefaultCellStyle.SelectionForeColor = Color.Black;
                foreach (DataGridViewCell cell in row.Cells)
                {
                    cell.Style = null;
                }
            }
        }

        /// <summary>
        /// Shades only the first cell whose column matches the property by DataPropertyName or
        /// Name, ignoring case. If the grid has no such column, nothing is painted.
        /// </summary>
        private static void PaintMissingCell(DataGridViewRow row, string propertyName)
        {
            foreach (DataGridViewCell cell in row.Cells)
            {
                var column = cell.OwningColumn;
                if (column == null)
                {
                    continue;
                }

                if (string.Equals(column.DataPropertyName, propertyName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(column.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    // Writing through cell.Style gives the cell its own style, which
                    // ResetGridHighlight removes on the next run.
                    cell.Style.BackColor = Color.FromArgb(254, 226, 226);
                    cell.Style.SelectionBackColor = Color.FromArgb(252, 165, 165);
                    cell.Style.SelectionForeColor = Color.Black;
                    return;
                }
            }
        }
    }
}
