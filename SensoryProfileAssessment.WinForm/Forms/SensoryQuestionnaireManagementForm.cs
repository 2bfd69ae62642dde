/*
 * Lets a super administrator browse and edit three separate question banks, one per tab, each held
 * in memory as a list fetched from SensoryQuestionnaireService. Every tab follows the same path. A
 * Load method fetches the list and rebuilds the version filter. A Bind method filters that list by
 * the chosen version, sorts it by the remembered column and assigns it to the grid. Clicking a row
 * copies that record into the editor and remembers its id. Save, new-version, publish and validate
 * buttons send the remembered id or the selected version to the service with the current user,
 * show its message, and on success reload from the service. Shared static helpers build the
 * controls and do the version filtering, reflection-based sorting, sort glyphs and greying of
 * inactive rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    /// <summary>
    /// 感觉问卷题库管理（超级管理员专用）。
    /// 三个 Tab 对应 AlertnessQuestion、SensoryRegulationQuestion、SensoryDiscriminationQuestion。
    /// </summary>
    public class SensoryQuestionnaireManagementForm : Form
    {
        /// <summary>
        /// Label of the filter entry whose version number is null. GetSelectedVersion returns null
        /// for it, which ApplyVersionFilter treats as showing every row and which the publish and
        /// validate handlers reject.
        /// </summary>
        private const string AllVersionsText = "全部版本";

        // 第一个 Tab：警醒度评估
        private DataGridView _gridAlertness;
        /// <summary>
        /// Version filter for the first tab. Its SelectedIndexChanged rebinds the grid, so it can
        /// also fire while PopulateVersionComboBox replaces its items or selection.
        /// </summary>
        private ComboBox _cmbAlertnessVersion;
        private TextBox _txtAlertnessContent;
        /// <summary>
        /// Display order sent with Save; the control limits it to 1 through 999.
        /// </summary>
        private NumericUpDown _numAlertnessSortOrder;
        private Label _lblAlertnessMeta;
        private Button _btnAlertnessSave;
        private Button _btnAlertnessValidateVersion;
        private Button _btnAlertnessPublishVersion;
        private Button _btnAlertnessNewVersion;
        private Button _btnAlertnessRefresh;
        /// <summary>
        /// Id of the record last copied into the editor. It is 0 until a row is clicked, and the
        /// Save and new-version handlers refuse to run while it is 0 or less. Reloading the list
        /// does not clear it.
        /// </summary>
        private int _currentAlertnessId;

        // 第二个 Tab：感觉调节障碍评估
        private DataGridView _gridRegulation;
        private ComboBox _cmbRegulationVersion;
        private TextBox _txtRegulationContent;
        /// <summary>
        /// Holds EvalAngle, a field that only this tab edits and passes to
        /// UpdateRegulationQuestion.
        /// </summary>
        private TextBox _txtRegulationEvalAngle;
        private NumericUpDown _numRegulationSortOrder;
        private Label _lblRegulationMeta;
        private Button _btnRegulationSave;
        private Button _btnRegulationValidateVersion;
        private Button _btnRegulationPublishVersion;
        private Button _btnRegulationNewVersion;
        private Button _btnRegulationRefresh;
        /// <summary>
        /// Filled from QuestionId, not from Id as on the first tab.
        /// </summary>
        private int _currentRegulationId;

        // 第三个 Tab：感觉区辨障碍评估
        private DataGridView _gridDiscrimination;
        private ComboBox _cmbDiscriminationVersion;
        private TextBox _txtDiscriminationContent;
        /// <summary>
        /// Holds ItemName, a field that only this tab edits and passes to
        /// UpdateDiscriminationQuestion.
        /// </summary>
        private TextBox _txtDiscriminationItemName;
        private NumericUpDown _numDiscriminationSortOrder;
        private Label _lblDiscriminationMeta;
        private Button _btnDiscriminationSave;
        private Button _btnDiscriminationValidateVersion;
        private Button _btnDiscriminationPublishVersion;
        private Button _btnDiscriminationNewVersion;
        private Button _btnDiscriminationRefresh;
        /// <summary>
        /// Filled from QuestionId, as on the second tab.
        /// </summary>
        private int _currentDiscriminationId;

        /// <summary>
        /// One service instance is shared by all three tabs. Every call passes
        /// AppSession.CurrentUser, and the handlers read Success, Message and, for loads and new
        /// versions, Data from the result.
        /// </summary>
        private readonly SensoryQuestionnaireService _service = new SensoryQuestionnaireService();

        /// <summary>
        /// Last list returned by the service for this tab. The grid shows a filtered and sorted
        /// copy of it, so changing the filter or the sort column does not call the service again.
        /// </summary>
        private List<AlertnessQuestion> _alertnessQuestions = new List<AlertnessQuestion>();
        /// <summary>
        /// Entity property currently sorted on, matched case-insensitively against column
        /// DataPropertyName values. It starts on QuestionCode ascending, and QuestionCode is also
        /// the tie-breaker in BindAlertnessGrid.
        /// </summary>
        private string _alertnessSortProperty = "QuestionCode";
        private SortOrder _alertnessSortOrder = SortOrder.Ascending;

        private List<SensoryRegulationQuestion> _regulationQuestions = new List<SensoryRegulationQuestion>();
        private string _regulationSortProperty = "QuestionCode";
        private SortOrder _regulationSortOrder = SortOrder.Ascending;

        private List<SensoryDiscriminationQuestion> _discriminationQuestions = new List<SensoryDiscriminationQuestion>();
        /// <summary>
        /// Starts on ItemCode, because this entity's code property is ItemCode rather than
        /// QuestionCode.
        /// </summary>
        private string _discriminationSortProperty = "ItemCode";
        private SortOrder _discriminationSortOrder = SortOrder.Ascending;

        /// <summary>创建管理窗体并加载三类题库数据。</summary>
        public SensoryQuestionnaireManagementForm()
        {
            // The check runs before any control is built, so a user who is not a super admin gets
            // an exception from the constructor and no window is laid out.
            if (!AppSession.CurrentUser.IsSuperAdmin)
                throw new InvalidOperationException("仅超级管理员可打开问卷题目管理。");

            // Layout must come first, because the three Load calls write to the grids and version
            // combo boxes that InitializeLayout creates. Each load fetches its own list, so a
            // failed fetch shows a warning for that tab only and leaves the other tabs loaded.
            InitializeLayout();
            UiStyleHelper.ApplyComfortScale(this, 10.5F);
            LoadAlertnessData();
            LoadRegulationData();
            LoadDiscriminationData();
        }

        #region Layout

        /// <summary>
        /// Sets the window's size, font and background, then builds the three tabs. Each Build*Tab
        /// call also assigns that tab's control fields, which the Load methods use afterwards.
        /// </summary>
        private void InitializeLayout()
        {
            Text = "感觉输入问卷模板管理";
            Width = 1380;
            Height = 860;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.FromArgb(243, 246, 250);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(BuildAlertnessTab());
            tabs.TabPages.Add(BuildRegulationTab());
            tabs.TabPages.Add(BuildDiscriminationTab());

            // Docked controls are laid out from the last added to the first. The title bar, added
            // second, therefore takes the top 52 pixels, and the filled TabControl gets the
            // remaining space.
            Controls.Add(tabs);
            Controls.Add(CreatePageTitleBar("感觉输入问卷模板管理"));
        }

        /// <summary>
        /// Builds the white 52-pixel header strip holding one bold, left-aligned title label.
        /// </summary>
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
                        Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
                        ForeColor = Color.FromArgb(31, 41, 55),
                        TextAlign = ContentAlignment.MiddleLeft
                    }
                }
            };
        }

        // ======================== Tab 1：警醒度评估（AlertnessQuestion） ========================

        private TabPage BuildAlertnessTab()
        {
            var page = new TabPage("警醒度评估（AlertnessQuestion）");
            // Columns are added by hand because CreateGrid turns off AutoGenerateColumns. Each
            // DataPropertyName must match an AlertnessQuestion property name, because the same
            // names drive sorting and the sort glyph.
            _gridAlertness = CreateGrid();
            _gridAlertness.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Id", HeaderText = "ID", Width = 60 });
            _gridAlertness.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "DimensionCode", HeaderText = "维度", Width = 70 });
            _gridAlertness.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "DimensionName", HeaderText = "维度名称", Width = 100 });
            _gridAlertness.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "QuestionCode", HeaderText = "题目编码", Width = 90 });
            _gridAlertness.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Content", HeaderText = "题干（截断）", Width = 340, DefaultCellStyle = { WrapMode = DataGridViewTriState.True } });
            _gridAlertness.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SortOrder", HeaderText = "序号", Width = 55 });
            _gridAlertness.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "VersionNo", HeaderText = "版本", Width = 55 });
            // GridCellFormatting finds this column by its DataPropertyName of IsActive to grey out
            // inactive rows, so renaming it would stop the greying.
            _gridAlertness.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsActive", HeaderText = "活跃", Width = 55 });
            // A click on the header row gives RowIndex -1, which LoadAlertnessEditor ignores.
            _gridAlertness.CellClick += (s, e) => LoadAlertnessEditor(e.RowIndex);
            _gridAlertness.ColumnHeaderMouseClick += (s, e) => SortAlertnessGrid(e.ColumnIndex);
            _gridAlertness.CellFormatting += GridCellFormatting;
            _gridAlertness.RowPrePaint += GridRowPrePaint;

            _cmbAlertnessVersion = CreateVersionComboBox();
            // Changing the filter only rebinds from the cached list; nothing is refetched.
            _cmbAlertnessVersion.SelectedIndexChanged += (s, e) => BindAlertnessGrid();

            _lblAlertnessMeta = new Label { Dock = DockStyle.Top, Height = 48, ForeColor = Color.FromArgb(75, 85, 99), Text = "（请在左侧列表点选一行）", AutoSize = false };

            _txtAlertnessContent = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };

            _numAlertnessSortOrder = new NumericUpDown { Dock = DockStyle.Top, Height = 28, Minimum = 1, Maximum = 999 };

            _btnAlertnessSave = CreateButton("保存修改");
            _btnAlertnessValidateVersion = CreateButton("校验版本完整性");
            _btnAlertnessPublishVersion = CreateButton("发布为当前版本");
            _btnAlertnessNewVersion = CreateButton("另存为新版本");
            _btnAlertnessRefresh = CreateButton("刷新");

            _btnAlertnessSave.Click += (s, e) => SaveAlertnessQuestion();
            _btnAlertnessValidateVersion.Click += (s, e) => ValidateAlertnessVersion();
            _btnAlertnessPublishVersion.Click += (s, e) => PublishAlertnessVersion();
            _btnAlertnessNewVersion.Click += (s, e) => CreateAlertnessNewVersion();
            // Refresh passes no preferred version, so the filter keeps its current version as long
            // as that version still exists after the reload.
            _btnAlertnessRefresh.Click += (s, e) => LoadAlertnessData();

            // The grid panel and the editor are each docked to fill their cell of the split
            // layout.
            page.Controls.Add(BuildSplitLayout(BuildGridPanel(_gridAlertness, _cmbAlertnessVersion), BuildAlertnessEditor()));
            return page;
        }

        /// <summary>
        /// Arranges controls that BuildAlertnessTab has already created, so it has to run after
        /// those fields are assigned.
        /// </summary>
        private Panel BuildAlertnessEditor()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            var metaPanel = new GroupBox { Dock = DockStyle.Top, Height = 80, Text = "当前选中" };
            // Switched from Top to Fill so the label occupies the whole group box.
            _lblAlertnessMeta.Dock = DockStyle.Fill;
            metaPanel.Controls.Add(_lblAlertnessMeta);

            var orderPanel = new GroupBox { Dock = DockStyle.Top, Height = 60, Text = "显示序号" };
            _numAlertnessSortOrder.Dock = DockStyle.Fill;
            orderPanel.Controls.Add(_numAlertnessSortOrder);

            var contentPanel = new GroupBox { Dock = DockStyle.Fill, Text = "题干内容" };
            contentPanel.Controls.Add(_txtAlertnessContent);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 126, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
            buttons.Controls.Add(_btnAlertnessSave);
            buttons.Controls.Add(_btnAlertnessValidateVersion);
            buttons.Controls.Add(_btnAlertnessPublishVersion);
            buttons.Controls.Add(_btnAlertnessNewVersion);
            buttons.Controls.Add(_btnAlertnessRefresh);

            // The controls are added in reverse of their visual order, because the last added
            // docks first. The buttons take the bottom. From the top come the note label, then the
            // selected-record box, then the order box. contentPanel was added first, so it fills
            // what is left.
            panel.Controls.Add(contentPanel);
            panel.Controls.Add(orderPanel);
            panel.Controls.Add(metaPanel);
            panel.Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = 52,
                Text = "※ 保存修改：就地修改现有行（适合纠错）。另存为新版本：创建新版本，旧版本自动停用，历史报告题干不变。",
                ForeColor = Color.FromArgb(107, 114, 128),
                AutoSize = false
            });
            panel.Controls.Add(buttons);
            return panel;
        }

        private void LoadAlertnessData(int? preferredVersion = null)
        {
            // On failure the cached list, the filter and the grid are left as they were. On
            // success a null Data becomes an empty list, so the filter offers only the
            // all-versions entry and the grid is empty.
            var result = _service.GetAlertnessQuestions(AppSession.CurrentUser);
            if (!result.Success) { MessageBox.Show(result.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            _alertnessQuestions = result.Data ?? new List<AlertnessQuestion>();
            // The versions offered are the distinct VersionNo values of the fetched rows.
            // preferredVersion, when given, overrides the current filter choice.
            PopulateVersionComboBox(_cmbAlertnessVersion, _alertnessQuestions.Select(q => q.VersionNo), preferredVersion);
            // Rebinds explicitly so the grid reflects the new list even if no selection-change
            // event fires while the combo box is repopulated.
            BindAlertnessGrid();
        }

        private void LoadAlertnessEditor(int rowIndex)
        {
            // The row index is -1 for header clicks. The DataBoundItem test then skips any row not
            // backed by an AlertnessQuestion.
            if (rowIndex < 0 || rowIndex >= _gridAlertness.Rows.Count) return;
            if (!(_gridAlertness.Rows[rowIndex].DataBoundItem is AlertnessQuestion item)) return;

            _currentAlertnessId = item.Id;
            _lblAlertnessMeta.Text = $"ID={item.Id}  编码={item.QuestionCode}  维度={item.DimensionCode}（{item.DimensionName}）  版本={item.VersionNo}  活跃={(item.IsActive ? "是" : "否")}";
            _txtAlertnessContent.Text = item.Content;
            // The control's Minimum is 1, and NumericUpDown throws for values below its minimum. A
            // stored order of 0 or less is therefore shown as 1, and saving then writes 1.
            _numAlertnessSortOrder.Value = Math.Max(1, item.SortOrder);
        }

        private void SaveAlertnessQuestion()
        {
            // 0 means no row has been clicked since the form opened.
            if (_currentAlertnessId <= 0) { MessageBox.Show("请先选择一条记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Sends the editor's current text and order, not the row's stored values. On success
            // the list is refetched, while the editor keeps its text and _currentAlertnessId still
            // points at the same record.
            var result = _service.UpdateAlertnessQuestion(AppSession.CurrentUser, _currentAlertnessId, _txtAlertnessContent.Text, (int)_numAlertnessSortOrder.Value);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.Success) LoadAlertnessData();
        }

        private void CreateAlertnessNewVersion()
        {
            if (_currentAlertnessId <= 0) { MessageBox.Show("请先选择一条记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (MessageBox.Show("将基于当前题目创建新版本，旧版本自动停用。是否继续？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Only the id is passed, so the service works from the stored record; unsaved text in
            // the editor is not sent.
            var result = _service.CreateAlertnessNewVersion(AppSession.CurrentUser, _currentAlertnessId);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.Success)
            {
                // result.Data is taken as the id of the newly created record, so a following Save
                // or new-version call targets it rather than the row it was made from.
                _currentAlertnessId = result.Data;
                LoadAlertnessData();
            }
        }

        private void PublishAlertnessVersion()
        {
            // Null means the all-versions entry or no selection. Publishing needs one concrete
            // version number.
            var versionNo = GetSelectedVersion(_cmbAlertnessVersion);
            if (!versionNo.HasValue)
            {
                MessageBox.Show("请先在版本下拉框选择一个具体版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show($"将版本 {versionNo.Value} 设为当前活跃版本，是否继续？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var result = _service.PublishAlertnessVersion(AppSession.CurrentUser, versionNo.Value);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Passing versionNo keeps the filter on the version just published once the list is
            // rebuilt.
            if (result.Success) LoadAlertnessData(versionNo);
        }

        private void ValidateAlertnessVersion()
        {
            var versionNo = GetSelectedVersion(_cmbAlertnessVersion);
            if (!versionNo.HasValue)
            {
                MessageBox.Show("请先在版本下拉框选择一个具体版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only reports the service's verdict; nothing is reloaded afterwards.
            var result = _service.ValidateAlertnessVersion(AppSession.CurrentUser, versionNo.Value);
            MessageBox.Show(result.Message, result.Success ? "校验通过" : "校验失败", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void BindAlertnessGrid()
        {
            // Filters first, then sorts the remaining rows, with QuestionCode breaking ties. For
            // example, with the filter on version 2 and sorting by SortOrder descending, two rows
            // that both have order 5 appear by QuestionCode ascending. ToList materialises the
            // query so the grid binds to a fixed list.
            var source = SortItems(
                ApplyVersionFilter(_alertnessQuestions, GetSelectedVersion(_cmbAlertnessVersion)),
                _alertnessSortProperty,
                _alertnessSortOrder,
                item => item.QuestionCode).ToList();

            // Replacing DataSource rebuilds the rows but does not change _currentAlertnessId. The
            // editor still refers to the last clicked record even if that row is now filtered out.
            _gridAlertness.DataSource = source;
            // The glyph is reapplied after each bind, because the arrow is set on each header cell
            // and has to follow the stored sort state.
            ApplySortGlyph(_gridAlertness, _alertnessSortProperty, _alertnessSortOrder);
        }

        private void SortAlertnessGrid(int columnIndex)
        {
            // The sort fields are passed by ref so ApplyGridSort can update them before it calls
            // BindAlertnessGrid.
            ApplyGridSort(_gridAlertness, columnIndex, ref _alertnessSortProperty, ref _alertnessSortOrder, BindAlertnessGrid);
        }

        // ======================== Tab 2：感觉调节障碍评估（SensoryRegulationQuestion） ========================

        private TabPage BuildRegulationTab()
        {
            var page = new TabPage("感觉调节障碍评估（SensoryRegulationQuestion）");
            _gridRegulation = CreateGrid();
            // The ID column shows QuestionId here. That is the property LoadRegulationEditor
            // stores and the one a click on this header sorts by.
            _gridRegulation.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "QuestionId", HeaderText = "ID", Width = 60 });
            _gridRegulation.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TypeCode", HeaderText = "类型码", Width = 60 });
            _gridRegulation.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TypeName", HeaderText = "类型名称", Width = 120 });
            _gridRegulation.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "QuestionCode", HeaderText = "题目编码", Width = 90 });
            _gridRegulation.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Content", HeaderText = "题干（截断）", Width = 280 });
            _gridRegulation.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "EvalAngle", HeaderText = "评估角度", Width = 90 });
            _gridRegulation.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SortOrder", HeaderText = "序号", Width = 55 });
            _gridRegulation.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "VersionNo", HeaderText = "版本", Width = 55 });
            _gridRegulation.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsActive", HeaderText = "活跃", Width = 55 });
            _gridRegulation.CellClick += (s, e) => LoadRegulationEditor(e.RowIndex);
            _gridRegulation.ColumnHeaderMouseClick += (s, e) => SortRegulationGrid(e.ColumnIndex);
            _gridRegulation.CellFormatting += GridCellFormatting;
            _gridRegulation.RowPrePaint += GridRowPrePaint;

            _cmbRegulationVersion = CreateVersionComboBox();
            _cmbRegulationVersion.SelectedIndexChanged += (s, e) => BindRegulationGrid();

            _lblRegulationMeta = new Label { Dock = DockStyle.Top, Height = 48, ForeColor = Color.FromArgb(75, 85, 99), Text = "（请在左侧列表点选一行）", AutoSize = false };

            _txtRegulationContent = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
            // Single-line box for EvalAngle, placed in its own group box by BuildRegulationEditor.
            _txtRegulationEvalAngle = new TextBox { Dock = DockStyle.Top, Height = 28 };
            _numRegulationSortOrder = new NumericUpDown { Dock = DockStyle.Top, Height = 28, Minimum = 1, Maximum = 999 };

            _btnRegulationSave = CreateButton("保存修改");
            _btnRegulationValidateVersion = CreateButton("校验版本完整性");
            _btnRegulationPublishVersion = CreateButton("发布为当前版本");
            _btnRegulationNewVersion = CreateButton("另存为新版本");
            _btnRegulationRefresh = CreateButton("刷新");

            _btnRegulationSave.Click += (s, e) => SaveRegulationQuestion();
            _btnRegulationValidateVersion.Click += (s, e) => ValidateRegulationVersion();
            _btnRegulationPublishVersion.Click += (s, e) => PublishRegulationVersion();
            _btnRegulationNewVersion.Click += (s, e) => CreateRegulationNewVersion();
            _btnRegulationRefresh.Click += (s, e) => LoadRegulationData();

            page.Controls.Add(BuildSplitLayout(BuildGridPanel(_gridRegulation, _cmbRegulationVersion), BuildRegulationEditor()));
            return page;
        }

        private Panel BuildRegulationEditor()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            var metaPanel = new GroupBox { Dock = DockStyle.Top, Height = 80, Text = "当前选中" };
            _lblRegulationMeta.Dock = DockStyle.Fill;
            metaPanel.Controls.Add(_lblRegulationMeta);

            var anglePanel = new GroupBox { Dock = DockStyle.Top, Height = 60, Text = "评估角度（EvalAngle）" };
            _txtRegulationEvalAngle.Dock = DockStyle.Fill;
            anglePanel.Controls.Add(_txtRegulationEvalAngle);

            var orderPanel = new GroupBox { Dock = DockStyle.Top, Height = 60, Text = "显示序号" };
            _numRegulationSortOrder.Dock = DockStyle.Fill;
            orderPanel.Controls.Add(_numRegulationSortOrder);

            var contentPanel = new GroupBox { Dock = DockStyle.Fill, Text = "题干内容" };
            contentPanel.Controls.Add(_txtRegulationContent);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 126, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
            buttons.Controls.Add(_btnRegulationSave);
            buttons.Controls.Add(_btnRegulationValidateVersion);
            buttons.Controls.Add(_btnRegulationPublishVersion);
            buttons.Controls.Add(_btnRegulationNewVersion);
            buttons.Controls.Add(_btnRegulationRefresh);

            panel.Controls.Add(contentPanel);
            panel.Controls.Add(orderPanel);
            // anglePanel is added after orderPanel, so it sits above it, just below the
            // selected-record box.
            panel.Controls.Add(anglePanel);
            panel.Controls.Add(metaPanel);
            panel.Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = 52,
                Text = "※ 保存修改：就地更新（纠错用）。另存为新版本：创建新版本，旧版本停用。",
                ForeColor = Color.FromArgb(107, 114, 128),
                AutoSize = false
            });
            panel.Controls.Add(buttons);
            return panel;
        }

        private void LoadRegulationData(int? preferredVersion = null)
        {
            var result = _service.GetRegulationQuestions(AppSession.CurrentUser);
            if (!result.Success) { MessageBox.Show(result.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Follows the same flow as LoadAlertnessData: a failed fetch leaves this tab
            // unchanged, and a null Data becomes an empty list.
            _regulationQuestions = result.Data ?? new List<SensoryRegulationQuestion>();
            PopulateVersionComboBox(_cmbRegulationVersion, _regulationQuestions.Select(q => q.VersionNo), preferredVersion);
            BindRegulationGrid();
        }

        private void LoadRegulationEditor(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _gridRegulation.Rows.Count) return;
            if (!(_gridRegulation.Rows[rowIndex].DataBoundItem is SensoryRegulationQuestion item)) return;

            _currentRegulationId = item.QuestionId;
            _lblRegulationMeta.Text = $"ID={item.QuestionId}  编码={item.QuestionCode}  类型={item.TypeCode}（{item.TypeName}）  版本={item.VersionNo}  活跃={(item.IsActive ? "是" : "否")}";
            _txtRegulationContent.Text = item.Content;
            // A null EvalAngle is shown as empty text, so a save made after selecting such a row
            // sends an empty string for it.
            _txtRegulationEvalAngle.Text = item.EvalAngle ?? string.Empty;
            _numRegulationSortOrder.Value = Math.Max(1, item.SortOrder);
        }

        private void SaveRegulationQuestion()
        {
            if (_currentRegulationId <= 0) { MessageBox.Show("请先选择一条记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Unlike the first tab, also sends the edited EvalAngle.
            var result = _service.UpdateRegulationQuestion(AppSession.CurrentUser, _currentRegulationId, _txtRegulationContent.Text, _txtRegulationEvalAngle.Text, (int)_numRegulationSortOrder.Value);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.Success) LoadRegulationData();
        }

        private void CreateRegulationNewVersion()
        {
            if (_currentRegulationId <= 0) { MessageBox.Show("请先选择一条记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (MessageBox.Show("将基于当前题目创建新版本，旧版本自动停用。是否继续？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var result = _service.CreateRegulationNewVersion(AppSession.CurrentUser, _currentRegulationId);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.Success)
            {
                // The returned id becomes the selected record, as on the first tab.
                _currentRegulationId = result.Data;
                LoadRegulationData();
            }
        }

        private void PublishRegulationVersion()
        {
            var versionNo = GetSelectedVersion(_cmbRegulationVersion);
            if (!versionNo.HasValue)
            {
                MessageBox.Show("请先在版本下拉框选择一个具体版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show($"将版本 {versionNo.Value} 设为当前活跃版本，是否继续？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var result = _service.PublishRegulationVersion(AppSession.CurrentUser, versionNo.Value);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Keeps the filter on the version just published.
            if (result.Success) LoadRegulationData(versionNo);
        }

        private void ValidateRegulationVersion()
        {
            var versionNo = GetSelectedVersion(_cmbRegulationVersion);
            if (!versionNo.HasValue)
            {
                MessageBox.Show("请先在版本下拉框选择一个具体版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var result = _service.ValidateRegulationVersion(AppSession.CurrentUser, versionNo.Value);
            MessageBox.Show(result.Message, result.Success ? "校验通过" : "校验失败", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void BindRegulationGrid()
        {
            // QuestionCode breaks ties, as on the first tab.
            var source = SortItems(
                ApplyVersionFilter(_regulationQuestions, GetSelectedVersion(_cmbRegulationVersion)),
                _regulationSortProperty,
                _regulationSortOrder,
                item => item.QuestionCode).ToList();

            _gridRegulation.DataSource = source;
            ApplySortGlyph(_gridRegulation, _regulationSortProperty, _regulationSortOrder);
        }

        private void SortRegulationGrid(int columnIndex)
        {
            ApplyGridSort(_gridRegulation, columnIndex, ref _regulationSortProperty, ref _regulationSortOrder, BindRegulationGrid);
        }

        // ======================== Tab 3：感觉区辨障碍评估（SensoryDiscriminationQuestion） ========================

        private TabPage BuildDiscriminationTab()
        {
            var page = new TabPage("感觉区辨障碍评估（SensoryDiscriminationQuestion）");
            _gridDiscrimination = CreateGrid();
            _gridDiscrimination.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "QuestionId", HeaderText = "ID", Width = 60 });
            _gridDiscrimination.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "DimensionCode", HeaderText = "维度", Width = 60 });
            // This entity's code is ItemCode, which is also the default sort property and
            // tie-breaker for this tab.
            _gridDiscrimination.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ItemCode", HeaderText = "题目编码", Width = 70 });
            _gridDiscrimination.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ItemName", HeaderText = "简短标签", Width = 90 });
            _gridDiscrimination.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Content", HeaderText = "题干（截断）", Width = 300 });
            _gridDiscrimination.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SortOrder", HeaderText = "序号", Width = 55 });
            _gridDiscrimination.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "VersionNo", HeaderText = "版本", Width = 55 });
            _gridDiscrimination.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsActive", HeaderText = "活跃", Width = 55 });
            _gridDiscrimination.CellClick += (s, e) => LoadDiscriminationEditor(e.RowIndex);
            _gridDiscrimination.ColumnHeaderMouseClick += (s, e) => SortDiscriminationGrid(e.ColumnIndex);
            _gridDiscrimination.CellFormatting += GridCellFormatting;
            _gridDiscrimination.RowPrePaint += GridRowPrePaint;

            _cmbDiscriminationVersion = CreateVersionComboBox();
            _cmbDiscriminationVersion.SelectedIndexChanged += (s, e) => BindDiscriminationGrid();

            _lblDiscriminationMeta = new Label { Dock = DockStyle.Top, Height = 48, ForeColor = Color.FromArgb(75, 85, 99), Text = "（请在左侧列表点选一行）", AutoSize = false };

            _txtDiscriminationContent = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
            _txtDiscriminationItemName = new TextBox { Dock = DockStyle.Top, Height = 28 };
            _numDiscriminationSortOrder = new NumericUpDown { Dock = DockStyle.Top, Height = 28, Minimum = 1, Maximum = 999 };

            _btnDiscriminationSave = CreateButton("保存修改");
            _btnDiscriminationValidateVersion = CreateButton("校验版本完整性");
            _btnDiscriminationPublishVersion = CreateButton("发布为当前版本");
            _btnDiscriminationNewVersion = CreateButton("另存为新版本");
            _btnDiscriminationRefresh = CreateButton("刷新");

            _btnDiscriminationSave.Click += (s, e) => SaveDiscriminationQuestion();
            _btnDiscriminationValidateVersion.Click += (s, e) => ValidateDiscriminationVersion();
            _btnDiscriminationPublishVersion.Click += (s, e) => PublishDiscriminationVersion();
            _btnDiscriminationNewVersion.Click += (s, e) => CreateDiscriminationNewVersion();
            _btnDiscriminationRefresh.Click += (s, e) => LoadDiscriminationData();

            page.Controls.Add(BuildSplitLayout(BuildGridPanel(_gridDiscrimination, _cmbDiscriminationVersion), BuildDiscriminationEditor()));
            return page;
        }

        private Panel BuildDiscriminationEditor()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            var metaPanel = new GroupBox { Dock = DockStyle.Top, Height = 80, Text = "当前选中" };
            _lblDiscriminationMeta.Dock = DockStyle.Fill;
            metaPanel.Controls.Add(_lblDiscriminationMeta);

            var itemNamePanel = new GroupBox { Dock = DockStyle.Top, Height = 60, Text = "简短标签（ItemName）" };
            _txtDiscriminationItemName.Dock = DockStyle.Fill;
            itemNamePanel.Controls.Add(_txtDiscriminationItemName);

            var orderPanel = new GroupBox { Dock = DockStyle.Top, Height = 60, Text = "显示序号" };
            _numDiscriminationSortOrder.Dock = DockStyle.Fill;
            orderPanel.Controls.Add(_numDiscriminationSortOrder);

            var contentPanel = new GroupBox { Dock = DockStyle.Fill, Text = "题干内容" };
            contentPanel.Controls.Add(_txtDiscriminationContent);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 126, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
            buttons.Controls.Add(_btnDiscriminationSave);
            buttons.Controls.Add(_btnDiscriminationValidateVersion);
            buttons.Controls.Add(_btnDiscriminationPublishVersion);
            buttons.Controls.Add(_btnDiscriminationNewVersion);
            buttons.Controls.Add(_btnDiscriminationRefresh);

            panel.Controls.Add(contentPanel);
            panel.Controls.Add(orderPanel);
            // itemNamePanel is added after orderPanel, so it sits above it, just below the
            // selected-record box.
            panel.Controls.Add(itemNamePanel);
            panel.Controls.Add(metaPanel);
            panel.Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = 52,
                Text = "※ 保存修改：就地更新（纠错用）。另存为新版本：创建新版本，旧版本停用。",
                ForeColor = Color.FromArgb(107, 114, 128),
                AutoSize = false
            });
            panel.Controls.Add(buttons);
            return panel;
        }

        private void LoadDiscriminationData(int? preferredVersion = null)
        {
            var result = _service.GetDiscriminationQuestions(AppSession.CurrentUser);
            if (!result.Success) { MessageBox.Show(result.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // A failed fetch leaves this tab unchanged, and a null Data becomes an empty list.
            _discriminationQuestions = result.Data ?? new List<SensoryDiscriminationQuestion>();
            PopulateVersionComboBox(_cmbDiscriminationVersion, _discriminationQuestions.Select(q => q.VersionNo), preferredVersion);
            BindDiscriminationGrid();
        }

        private void LoadDiscriminationEditor(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _gridDiscrimination.Rows.Count) return;
            if (!(_gridDiscrimination.Rows[rowIndex].DataBoundItem is SensoryDiscriminationQuestion item)) return;

            _currentDiscriminationId = item.QuestionId;
            // Only DimensionCode is shown here; this tab's grid has no dimension name column.
            _lblDiscriminationMeta.Text = $"ID={item.QuestionId}  编码={item.ItemCode}  维度={item.DimensionCode}  版本={item.VersionNo}  活跃={(item.IsActive ? "是" : "否")}";
            _txtDiscriminationContent.Text = item.Content;
            // A null ItemName becomes empty text, as EvalAngle does on the second tab.
            _txtDiscriminationItemName.Text = item.ItemName ?? string.Empty;
            _numDiscriminationSortOrder.Value = Math.Max(1, item.SortOrder);
        }

        private void SaveDiscriminationQuestion()
        {
            if (_currentDiscriminationId <= 0) { MessageBox.Show("请先选择一条记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Sends the edited ItemName along with the content and the order.
            var result = _service.UpdateDiscriminationQuestion(AppSession.CurrentUser, _currentDiscriminationId, _txtDiscriminationContent.Text, _txtDiscriminationItemName.Text, (int)_numDiscriminationSortOrder.Value);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.Success) LoadDiscriminationData();
        }

        private void CreateDiscriminationNewVersion()
        {
            if (_currentDiscriminationId <= 0) { MessageBox.Show("请先选择一条记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (MessageBox.Show("将基于当前题目创建新版本，旧版本自动停用。是否继续？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var result = _service.CreateDiscriminationNewVersion(AppSession.CurrentUser, _currentDiscriminationId);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.Success)
            {
                // The returned id becomes the selected record, as on the other tabs.
                _currentDiscriminationId = result.Data;
                LoadDiscriminationData();
            }
        }

        private void PublishDiscriminationVersion()
        {
            var versionNo = GetSelectedVersion(_cmbDiscriminationVersion);
            if (!versionNo.HasValue)
            {
                MessageBox.Show("请先在版本下拉框选择一个具体版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show($"将版本 {versionNo.Value} 设为当前活跃版本，是否继续？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var result = _service.PublishDiscriminationVersion(AppSession.CurrentUser, versionNo.Value);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Keeps the filter on the version just published.
            if (result.Success) LoadDiscriminationData(versionNo);
        }

        private void ValidateDiscriminationVersion()
        {
            var versionNo = GetSelectedVersion(_cmbDiscriminationVersion);
            if (!versionNo.HasValue)
            {
                MessageBox.Show("请先在版本下拉框选择一个具体版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var result = _service.ValidateDiscriminationVersion(AppSession.CurrentUser, versionNo.Value);
            MessageBox.Show(result.Message, result.Success ? "校验通过" : "校验失败", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void BindDiscriminationGrid()
        {
            // ItemCode breaks ties here instead of QuestionCode.
            var source = SortItems(
                ApplyVersionFilter(_discriminationQuestions, GetSelectedVersion(_cmbDiscriminationVersion)),
                _discriminationSortProperty,
                _discriminationSortOrder,
                item => item.ItemCode).ToList();

            _gridDiscrimination.DataSource = source;
            ApplySortGlyph(_gridDiscrimination, _discriminationSortProperty, _discriminationSortOrder);
        }

        private void SortDiscriminationGrid(int columnIndex)
        {
            ApplyGridSort(_gridDiscrimination, columnIndex, ref _discriminationSortProperty, ref _discriminationSortOrder, BindDiscriminationGrid);
        }

        #endregion

        #region 通用控件

        /// <summary>
        /// Places the grid panel and the editor side by side in a one-row table at 70% and 30% of
        /// the width. Each is wrapped in a padded panel and set to fill its cell.
        /// </summary>
        private static Panel BuildSplitLayout(Control gridPanel, Panel editorPanel)
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 70F),
                    new ColumnStyle(SizeType.Percent, 30F)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.Percent, 100F)
                }
            };

            var leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            gridPanel.Dock = DockStyle.Fill;
            leftPanel.Controls.Add(gridPanel);

            var rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            editorPanel.Dock = DockStyle.Fill;
            rightPanel.Controls.Add(editorPanel);

            layout.Controls.Add(leftPanel, 0, 0);
            layout.Controls.Add(rightPanel, 1, 0);
            return layout;
        }

        /// <summary>
        /// Stacks a 42-pixel filter strip above the grid. Inside the strip the label is added after
        /// the combo box, so the label docks first at the left edge and the combo box sits to its
        /// right. Likewise the strip, added after the grid, takes the top before the grid fills the
        /// rest.
        /// </summary>
        private static Panel BuildGridPanel(DataGridView grid, ComboBox versionComboBox)
        {
            var panel = new Panel { Dock = DockStyle.Fill };

            var filterPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 42,
                Padding = new Padding(0, 0, 0, 6)
            };

            var versionLabel = new Label
            {
                Dock = DockStyle.Left,
                Width = 84,
                Text = "版本筛选：",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(55, 65, 81)
            };

            versionComboBox.Dock = DockStyle.Left;
            filterPanel.Controls.Add(versionComboBox);
            filterPanel.Controls.Add(versionLabel);

            grid.Dock = DockStyle.Fill;
            panel.Controls.Add(grid);
            panel.Controls.Add(filterPanel);
            return panel;
        }

        private static DataGridView CreateGrid()
        {
            return new DataGridView
            {
                ReadOnly = true,
                AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                RowTemplate = { Height = 28 },
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
                ColumnHeadersHeight = 42,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                GridColor = Color.FromArgb(209, 213, 219),
                ColumnHeadersDefaultCellStyle = { WrapMode = DataGridViewTriState.True, Alignment = DataGridViewContentAlignment.MiddleCenter }
            };
        }

        private static Button CreateButton(string text)
        {
            return new Button { Text = text, Width = 130, Height = 32 };
        }

        /// <summary>
        /// DropDownList stops free typing, so any selection is one of the VersionFilterOption
        /// items. DisplayMember and ValueMember name that class's properties.
        /// </summary>
        private static ComboBox CreateVersionComboBox()
        {
            return new ComboBox
            {
                Width = 150,
                DropDownStyle = ComboBoxStyle.DropDownList,
                DisplayMember = "Text",
                ValueMember = "VersionNo"
            };
        }

        /// <summary>
        /// Rebuilds the filter list with the all-versions entry first, then each distinct version
        /// from newest to oldest; for example, versions 1, 2, 2 and 3 give all, 3, 2, 1. It then
        /// selects preferredVersion if given, otherwise the previously selected version. When that
        /// version is no longer present, it falls back to the all-versions entry.
        /// </summary>
        private static void PopulateVersionComboBox(ComboBox comboBox, IEnumerable<int> versions, int? preferredVersion = null)
        {
            if (comboBox == null) return;

            // Has to be read before DataSource is cleared, because clearing the source drops the
            // selection.
            var previousVersion = GetSelectedVersion(comboBox);
            var options = new List<VersionFilterOption>
            {
                new VersionFilterOption(null, AllVersionsText)
            };

            options.AddRange((versions ?? Enumerable.Empty<int>())
                .Distinct()
                .OrderByDescending(v => v)
                .Select(v => new VersionFilterOption(v, $"版本 {v}")));

            // The source is cleared first, and DisplayMember and ValueMember are set again before
            // the new list is assigned, so the items are shown by their Text.
            comboBox.DataSource = null;
            comboBox.DisplayMember = "Text";
            comboBox.ValueMember = "VersionNo";
            comboBox.DataSource = options;

            var targetVersion = preferredVersion ?? previousVersion;
            // A null target matches the all-versions entry, because two null int? values compare
            // equal. options always holds at least that entry, so First cannot fail.
            var match = options.FirstOrDefault(x => x.VersionNo == targetVersion)
                        ?? options.First();
            // Setting the selection can raise SelectedIndexChanged, which rebinds the tab's grid.
            comboBox.SelectedItem = match;
        }

        /// <summary>
        /// Null for the all-versions entry, for no selection, or for a null combo box.
        /// </summary>
        private static int? GetSelectedVersion(ComboBox comboBox)
        {
            return (comboBox?.SelectedItem as VersionFilterOption)?.VersionNo;
        }

        /// <summary>
        /// Copies the source to a list. With no version chosen, every item is kept. Otherwise only
        /// items whose VersionNo property, read by reflection, is an int equal to the chosen number
        /// are kept. Items without an int VersionNo are dropped whenever a version is chosen.
        /// </summary>
        private static List<T> ApplyVersionFilter<T>(IEnumerable<T> source, int? versionNo)
        {
            var list = (source ?? Enumerable.Empty<T>()).ToList();
            if (!versionNo.HasValue)
            {
                return list;
            }

            return list.Where(item =>
            {
                var value = GetComparablePropertyValue(item, "VersionNo");
                return value is int version && version == versionNo.Value;
            }).ToList();
        }

        /// <summary>
        /// Orders items by the named property, read through reflection, then by fallbackSelector
        /// ascending for ties, using ComparableValueComparer for both keys. A blank property name
        /// or SortOrder.None returns the items unsorted. A name that matches no public property
        /// yields null for every item, so the order then comes from the fallback alone.
        /// </summary>
        private static IEnumerable<T> SortItems<T>(
            IEnumerable<T> source,
            string sortProperty,
            SortOrder sortOrder,
            Func<T, object> fallbackSelector)
        {
            var query = source ?? Enumerable.Empty<T>();
            if (string.IsNullOrWhiteSpace(sortProperty) || sortOrder == SortOrder.None)
            {
                return query;
            }

            if (sortOrder == SortOrder.Descending)
            {
                return query
                    .OrderByDescending(item => GetComparablePropertyValue(item, sortProperty), ComparableValueComparer.Instance)
                    .ThenBy(fallbackSelector, ComparableValueComparer.Instance);
            }

            return query
                .OrderBy(item => GetComparablePropertyValue(item, sortProperty), ComparableValueComparer.Instance)
                .ThenBy(fallbackSelector, ComparableValueComparer.Instance);
        }

        /// <summary>
        /// Turns a header click into sort state. Clicking the column already sorted toggles between
        /// ascending and descending, and clicking another column switches to it in ascending order.
        /// For example, from QuestionCode ascending, a click on the version header gives VersionNo
        /// ascending, and a second click gives VersionNo descending. Clicks outside the column
        /// range, or on a column with no DataPropertyName, change nothing and skip the rebind.
        /// </summary>
        private static void ApplyGridSort(DataGridView grid, int columnIndex, ref string sortProperty, ref SortOrder sortOrder, Action bindAction)
        {
            if (grid == null || columnIndex < 0 || columnIndex >= grid.Columns.Count)
            {
                return;
            }

            var column = grid.Columns[columnIndex];
            if (string.IsNullOrWhiteSpace(column.DataPropertyName))
            {
                return;
            }

            if (string.Equals(sortProperty, column.DataPropertyName, StringComparison.OrdinalIgnoreCase))
            {
                sortOrder = sortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            }
            else
            {
                sortProperty = column.DataPropertyName;
                sortOrder = SortOrder.Ascending;
            }

            // bindAction is the tab's Bind method, which reads the sort fields just updated
            // through ref.
            bindAction();
        }

        /// <summary>
        /// Shows the arrow only on the column whose DataPropertyName matches the sort property and
        /// clears it from all the others.
        /// </summary>
        private static void ApplySortGlyph(DataGridView grid, string sortProperty, SortOrder sortOrder)
        {
            if (grid == null) return;

            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Programmatic mode lets the glyph be set while the grid itself never reorders
                // rows on a header click; ordering is done in SortItems.
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
                column.HeaderCell.SortGlyphDirection =
                    string.Equals(column.DataPropertyName, sortProperty, StringComparison.OrdinalIgnoreCase)
                        ? sortOrder
                        : SortOrder.None;
            }
        }

        /// <summary>
        /// Reads a public instance property by name, ignoring case, and returns its value boxed. It
        /// returns null when the source or the name is missing, or when no such property exists.
        /// Both sorting and version filtering go through it.
        /// </summary>
        private static object GetComparablePropertyValue(object source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            var property = source.GetType().GetProperty(propertyName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
            if (property == null)
            {
                return null;
            }

            return property.GetValue(source, null);
        }

        /// <summary>
        /// Greys the text of every cell in a row whose IsActive cell is false, null or DBNull,
        /// including while the row is selected. Grids with no column bound to IsActive are left as
        /// they are. The column lookup runs for each formatted cell, and the state is read from the
        /// IsActive cell's value rather than from the bound entity.
        /// </summary>
        private static void GridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var grid = sender as DataGridView;
            if (grid == null || e.RowIndex < 0) return;

            var row = grid.Rows[e.RowIndex];
            var activeColumn = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.DataPropertyName == "IsActive");
            if (activeColumn == null) return;

            var raw = row.Cells[activeColumn.Index].Value;
            // Convert.ToBoolean reads the boxed bool held by the check-box cell.
            var isActive = raw != null && raw != DBNull.Value && Convert.ToBoolean(raw);
            if (!isActive)
            {
                e.CellStyle.ForeColor = Color.FromArgb(156, 163, 175);
                e.CellStyle.SelectionForeColor = Color.FromArgb(156, 163, 175);
            }
        }

        /// <summary>
        /// Removes the focus rectangle from the painted parts of every row.
        /// </summary>
        private static void GridRowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e)
        {
            e.PaintParts &= ~DataGridViewPaintParts.Focus;
        }

        #endregion

        #region 版本筛选项

        /// <summary>
        /// One entry in a version filter; a null VersionNo is the all-versions entry.
        /// </summary>
        private sealed class VersionFilterOption
        {
            public VersionFilterOption(int? versionNo, string text)
            {
                VersionNo = versionNo;
                Text = text;
            }

            public int? VersionNo { get; private set; }
            public string Text { get; private set; }

            /// <summary>
            /// Returns Text, so the entry still shows its label where DisplayMember is not applied.
            /// </summary>
            public override string ToString()
            {
                return Text ?? string.Empty;
            }
        }

        /// <summary>
        /// Orders boxed values. Equal references give 0, and null sorts before any value. Values
        /// implementing IComparable use their own CompareTo, and anything else falls back to a
        /// case-insensitive comparison of ToString under the current culture. For example, ints 3
        /// and 10 put 3 first, and false comes before true.
        /// </summary>
        private sealed class ComparableValueComparer : IComparer<object>
        {
            /// <summary>
            /// Has no state, so one shared instance serves every sort.
            /// </summary>
            public static readonly ComparableValueComparer Instance = new ComparableValueComparer();

            public int Compare(object x, object y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return -1;
                if (y == null) return 1;

                if (x is IComparable comparableX)
                {
                    // Strings take this branch as well, so they compare with string.CompareTo
                    // rather than the case-insensitive fallback below.
                    return comparableX.CompareTo(y);
                }

                return string.Compare(
                    x.ToString(),
                    y.ToString(),
                    StringComparison.CurrentCultureIgnoreCase);
            }
        }

        #endregion
    }
}
