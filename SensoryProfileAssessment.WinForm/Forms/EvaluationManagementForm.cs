/*
 * Window for managing evaluations. It binds child, type and assessor choices from
 * EvaluationService for the signed-in user and shows one page of records at a time. Clicking a row
 * loads that record into the editor and sets _currentId; New clears it back to 0. That id decides
 * whether Save creates or updates, which row RestoreSelection highlights, and which buttons are
 * enabled. After a successful save or delete, and after the entry dialog closes, the editor is
 * reset or the current page is reloaded. The entry dialog is chosen by evaluation type.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    /// <summary>
    /// Evaluations: a paged list with the entry status, an editor (child, type, time, assessor,
    /// remark) and the entry form of the selected evaluation's questionnaire.
    /// </summary>
    public class EvaluationManagementForm : Form
    {
        /// <summary>
        /// Used both for the page query and to compute the page count.
        /// </summary>
        private const int PageSize = 20;
        private readonly EvaluationService _service = new EvaluationService();
        /// <summary>
        /// 0 means the editor holds a new, unsaved record; otherwise it is the EvalId loaded from
        /// the grid.
        /// </summary>
        private long _currentId;
        /// <summary>
        /// 1-based, and kept within 1.._totalPages by ChangePage and LoadData.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Never below 1, even when there are no records.
        /// </summary>
        private int _totalPages = 1;
        private GroupBox _grpEditor;
        private GroupBox _grpList;
        private ComboBox _cboChild;
        private ComboBox _cboEvalType;
        private DateTimePicker _dtEvalTime;
        private ComboBox _cboAssessor;
        private TextBox _txtRemark;
        private Button _btnNew;
        private Button _btnSave;
        private Button _btnDelete;
        private Button _btnOpen;
        private Button _btnRefresh;
        private DataGridView _grid;
        private Label _lblPager;
        private Button _btnFirstPage;
        private Button _btnPrevPage;
        private Button _btnNextPage;
        private Button _btnLastPage;

        public EvaluationManagementForm()
        {
            // Controls are created first because every later step uses them. ClearEditor needs the
            // bound combo lists, and LoadData runs last so RestoreSelection sees _currentId = 0
            // and selects nothing.
            BuildLayout();
            ConfigureForm();
            ConfigureRuntimeUi();
            UiStyleHelper.ApplyComfortScale(this, 10.5F);
            ClearEditor();
            LoadData();
        }

        private void ConfigureForm()
        {
            Text = "评测管理";
            Width = 1200;
            Height = 760;
            StartPosition = FormStartPosition.CenterParent;
            Padding = new Padding(10);
            // Set after the child controls are added; children without their own Font inherit this
            // ambient font.
            Font = new Font("Microsoft YaHei UI", 9F);
        }

        private void BuildLayout()
        {
            // Fields sit on two rows at y = 40 and y = 84, and the buttons sit at y = 140, inside
            // the 200-high top strip.
            _grpEditor = new GroupBox { Dock = DockStyle.Top, Height = 200, Padding = new Padding(12) };
            _cboChild = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(240, 28) };
            _cboEvalType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(240, 28) };
            _dtEvalTime = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Size = new Size(240, 28) };
            _cboAssessor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(240, 28) };
            _txtRemark = new TextBox { Size = new Size(600, 28) };
            // Each caption is a 90-wide right-aligned label, lowered by 2 to line up with the
            // editor, which starts 96 to the right of the label.
            AddField("儿童姓名", 20, 40, _cboChild);
            AddField("评测类型", 380, 40, _cboEvalType);
            AddField("评测时间", 740, 40, _dtEvalTime);
            AddField("评估人员", 20, 84, _cboAssessor);
            AddField("备注", 380, 84, _txtRemark);

            // Buttons are spaced by width + 6: 20 + 108 + 6 = 134, then 248, 362, and 362 + 130 +
            // 6 = 498 after the wider button.
            _btnNew = AddButton(20, "新建", UiStyleHelper.IconNew(), 108);
            _btnSave = AddButton(134, "保存", UiStyleHelper.IconSave(), 108);
            _btnDelete = AddButton(248, "删除", UiStyleHelper.IconDelete(), 108);
            _btnOpen = AddButton(362, "打开录入", UiStyleHelper.IconEval(), 130);
            _btnRefresh = AddButton(498, "刷新", UiStyleHelper.IconRefresh(), 108);

            _grpList = new GroupBox { Dock = DockStyle.Fill, Padding = new Padding(12) };
            _grid = new DataGridView { Dock = DockStyle.Fill };
            var pager = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(0, 8, 0, 0) };
            _lblPager = new Label { Width = 430, Height = 30, TextAlign = ContentAlignment.MiddleLeft };
            _btnFirstPage = new Button { Width = 72, Height = 30, Text = "首页" };
            _btnPrevPage = new Button { Width = 88, Height = 30, Text = "上一页" };
            _btnNextPage = new Button { Width = 88, Height = 30, Text = "下一页" };
            _btnLastPage = new Button { Width = 72, Height = 30, Text = "末页" };
            pager.Controls.AddRange(new Control[] { _lblPager, _btnFirstPage, _btnPrevPage, _btnNextPage, _btnLastPage });
            // The Fill grid is added before the Bottom pager so docking places the pager first and
            // the grid takes the space above it.
            _grpList.Controls.Add(_grid);
            _grpList.Controls.Add(pager);

            // As with the grid and pager, the Fill list is added before the Top editor, so the
            // editor claims the top and the list fills the rest.
            Controls.Add(_grpList);
            Controls.Add(_grpEditor);
        }

        private void AddField(string caption, int left, int top, Control editor)
        {
            _grpEditor.Controls.Add(new Label
            {
                Text = caption,
                Location = new Point(left, top + 2),
                Size = new Size(90, 22),
                TextAlign = ContentAlignment.MiddleRight
            });
            editor.Location = new Point(left + 96, top);
            _grpEditor.Controls.Add(editor);
        }

        private Button AddButton(int left, string text, Image icon, int width)
        {
            var button = new Button { Location = new Point(left, 140), Height = 38 };
            UiStyleHelper.ApplyActionButtonStyle(button, text, icon, width);
            _grpEditor.Controls.Add(button);
            return button;
        }

        private void ConfigureRuntimeUi()
        {
            UiStyleHelper.ApplyGroupBoxStyle(_grpEditor, "评测信息编辑区");
            UiStyleHelper.ApplyGroupBoxStyle(_grpList, "评测列表");

            // ValueMember makes SelectedValue the id, which GridOnCellClick sets and Save reads
            // back.
            _cboChild.DisplayMember = nameof(ChildProfile.ChildName);
            _cboChild.ValueMember = nameof(ChildProfile.ChildId);
            // Child and assessor options depend on the signed-in user, so they are loaded once,
            // when the form opens.
            _cboChild.DataSource = _service.GetChildOptions(AppSession.CurrentUser);
            _cboEvalType.DisplayMember = "Text";
            _cboEvalType.ValueMember = "Value";
            _cboEvalType.DataSource = UiTextMapper.GetEvalTypeOptions();
            _cboAssessor.DisplayMember = nameof(AssessorUser.RealName);
            _cboAssessor.ValueMember = nameof(AssessorUser.UserId);
            _cboAssessor.DataSource = _service.GetAssessorOptions(AppSession.CurrentUser);
            UiStyleHelper.ApplyCueBanner(_txtRemark, "可填写补充说明，如评估场景、注意事项等");

            _btnNew.Click += (s, e) => ClearEditor();
            _btnSave.Click += (s, e) => Save();
            _btnDelete.Click += (s, e) => DeleteCurrent();
            _btnOpen.Click += (s, e) => OpenEntryForm();
            _btnRefresh.Click += (s, e) => LoadData();
            _btnFirstPage.Click += (s, e) => ChangePage(1);
            // Prev and Next pass unclamped numbers; ChangePage clamps them.
            _btnPrevPage.Click += (s, e) => ChangePage(_currentPage - 1);
            _btnNextPage.Click += (s, e) => ChangePage(_currentPage + 1);
            _btnLastPage.Click += (s, e) => ChangePage(_totalPages);

            // Only the columns declared below appear, each bound by its DataPropertyName.
            _grid.AutoGenerateColumns = false;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowHeadersVisible = false;
            _grid.Columns.Add(CreateTextColumn(nameof(EvaluationRecord.EvalId), "评测编号", 90));
            _grid.Columns.Add(CreateTextColumn(nameof(EvaluationRecord.OrgName), "机构名称", 160));
            _grid.Columns.Add(CreateTextColumn(nameof(EvaluationRecord.ChildName), "儿童姓名", 120));
            _grid.Columns.Add(CreateTextColumn(nameof(EvaluationRecord.EvalType), "评测类型", 150));
            _grid.Columns.Add(CreateTextColumn(nameof(EvaluationRecord.EvalTime), "评测时间", 140));
            _grid.Columns.Add(CreateTextColumn(nameof(EvaluationRecord.AssessorUserName), "评估人员", 110));
            _grid.Columns.Add(CreateTextColumn(nameof(EvaluationRecord.EntryStatus), "录入状态", 100));
            _grid.Columns.Add(CreateTextColumn(nameof(EvaluationRecord.InputSource), "录入来源", 110));
            _grid.Columns.Add(CreateTextColumn(nameof(EvaluationRecord.Remark), "备注", 160));
            _grid.CellFormatting += GridOnCellFormatting;
            _grid.CellClick += GridOnCellClick;
            UiStyleHelper.StyleGrid(_grid);
        }

        private static DataGridViewTextBoxColumn CreateTextColumn(string propertyName, string headerText, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                DataPropertyName = propertyName,
                HeaderText = headerText,
                Width = width,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
        }

        private void GridOnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // The column's bound property name decides which conversion applies. Columns that
            // match no branch keep default formatting.
            var propertyName = _grid.Columns[e.ColumnIndex].DataPropertyName;
            // The type pattern means a null or unexpected value falls through to default
            // formatting.
            if (propertyName == nameof(EvaluationRecord.EvalType) && e.Value is EvalType evalType)
            {
                e.Value = UiTextMapper.GetEvalTypeText(evalType);
                e.FormattingApplied = true;
            }
            else if (propertyName == nameof(EvaluationRecord.EntryStatus))
            {
                // Non-string values reach the mapper as null.
                e.Value = UiTextMapper.GetEntryStatusText(e.Value as string);
                e.FormattingApplied = true;
            }
            else if (propertyName == nameof(EvaluationRecord.InputSource))
            {
                e.Value = UiTextMapper.GetInputSourceText(e.Value as string);
                e.FormattingApplied = true;
            }
            else if (propertyName == nameof(EvaluationRecord.EvalTime) && e.Value is DateTime evalTime)
            {
                // Uses the same format as the editor's date picker.
                e.Value = evalTime.ToString("yyyy-MM-dd HH:mm");
                e.FormattingApplied = true;
            }
        }

        private void LoadData()
        {
            // The filter arguments are fixed; only _currentPage changes between calls.
            var pagedResult = _service.GetPagedList(AppSession.CurrentUser, string.Empty, 0, null, string.Empty, _currentPage, PageSize, string.Empty, false);
            // For example, 41 records give ceil(41 / 20) = 3 pages, and 0 records give max(1, 0) =
            // 1 page.
            _totalPages = Math.Max(1, (int)Math.Ceiling((double)pagedResult.TotalCount / PageSize));
            // A page past the end can follow a delete; the last page is queried instead.
            if (_currentPage > _totalPages)
            {
                _currentPage = _totalPages;
                pagedResult = _service.GetPagedList(AppSession.CurrentUser, string.Empty, 0, null, string.Empty, _currentPage, PageSize, string.Empty, false);
            }

            // The source is cleared first so the grid drops the old rows before the new page is
            // bound.
            _grid.DataSource = null;
            _grid.DataSource = pagedResult.Items;
            // Binding can leave a row selected, so selection is reset to match the editor's
            // record.
            RestoreSelection();
            // Buttons that would not move the page are disabled, so at most one is active on a
            // single-page list.
            _btnFirstPage.Enabled = _currentPage > 1;
            _btnPrevPage.Enabled = _currentPage > 1;
            _btnNextPage.Enabled = _currentPage < _totalPages;
            _btnLastPage.Enabled = _currentPage < _totalPages;
            _lblPager.Text = "第 " + _currentPage + " / " + _totalPages + " 页，共 " + pagedResult.TotalCount + " 条，每页 " + PageSize + " 条";
        }

        private void ChangePage(int targetPage)
        {
            // With 3 pages, a target of 4 becomes 3 and a target of 0 becomes 1. If that is
            // already the current page, nothing is reloaded.
            var validPage = Math.Max(1, Math.Min(_totalPages, targetPage));
            if (validPage == _currentPage)
            {
                return;
            }

            _currentPage = validPage;
            LoadData();
        }

        /// <summary>
        /// Only the row of the record in the editor shows as selected, so no row looks chosen while
        /// the editor holds a new record.
        /// </summary>
        private void RestoreSelection()
        {
            _grid.ClearSelection();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.DataBoundItem is EvaluationRecord record && record.EvalId == _currentId)
                {
                    row.Selected = true;
                    return;
                }
            }
        }

        private void GridOnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks have RowIndex -1 and are ignored.
            if (e.RowIndex < 0 || !(_grid.Rows[e.RowIndex].DataBoundItem is EvaluationRecord item))
            {
                return;
            }

            _currentId = item.EvalId;
            _cboChild.SelectedValue = item.ChildId;
            _cboEvalType.SelectedValue = item.EvalType;
            _dtEvalTime.Value = item.EvalTime;
            _cboAssessor.SelectedValue = item.AssessorUserId;
            _txtRemark.Text = item.Remark;
            // Re-evaluated because the editor now holds an existing record: the type locks, and
            // delete and open become available.
            ApplyEditorState();
        }

        private void ClearEditor()
        {
            _currentId = 0;
            // A bound combo box keeps its list position on the first -1 after a selection, so no
            // child shows only from the second.
            _cboChild.SelectedIndex = -1;
            _cboChild.SelectedIndex = -1;
            // A new record defaults to the alertness type and to the signed-in user as assessor.
            _cboEvalType.SelectedValue = EvalType.AlertnessAssessment;
            _dtEvalTime.Value = DateTime.Now;
            _cboAssessor.SelectedValue = AppSession.CurrentUser.UserId;
            _txtRemark.Text = string.Empty;
            _grid.ClearSelection();
            ApplyEditorState();
        }

        /// <summary>
        /// Buttons follow the user's evaluation rights; the type is fixed once the record exists,
        /// as the service refuses to change it.
        /// </summary>
        private void ApplyEditorState()
        {
            var user = AppSession.CurrentUser;
            _btnNew.Enabled = user.HasCreateEvalPermission;
            // Saving a new record needs create rights; saving an existing one needs edit rights.
            _btnSave.Enabled = _currentId == 0 ? user.HasCreateEvalPermission : user.HasEditEvalPermission;
            _btnDelete.Enabled = user.HasDeleteEvalPermission && _currentId > 0;
            _btnOpen.Enabled = _currentId > 0;
            _cboEvalType.Enabled = _currentId == 0;
        }

        private void Save()
        {
            // EvalId 0 on a new record goes to Create, and the existing id goes to Update.
            var entity = new EvaluationRecord
            {
                EvalId = _currentId,
                ChildId = _cboChild.SelectedValue is long childId ? childId : 0,
                EvalType = (EvalType)_cboEvalType.SelectedValue,
                EvalTime = _dtEvalTime.Value,
                // 0 lets the service take the signed-in user as the assessor.
                AssessorUserId = _cboAssessor.SelectedValue is long assessorId ? assessorId : 0,
                Remark = _txtRemark.Text.Trim()
            };

            OperationResult result = _currentId == 0 ? _service.Create(AppSession.CurrentUser, entity) : _service.Update(AppSession.CurrentUser, entity);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // On failure the editor keeps the input so the user can correct it.
            if (!result.Success)
            {
                return;
            }

            // On success the editor returns to a new record, and the reload shows the saved data.
            ClearEditor();
            LoadData();
        }

        private void DeleteCurrent()
        {
            // Guards against a call with no record loaded.
            if (_currentId <= 0)
            {
                return;
            }

            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show("确认删除该评测吗？其作答与结果将一并删除。", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            var result = _service.Delete(AppSession.CurrentUser, _currentId);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.Success)
            {
                ClearEditor();
                LoadData();
            }
        }

        /// <summary>
        /// Opens the questionnaire of the selected evaluation, read afresh, and reloads the list
        /// afterwards since drafts and submits change the entry status.
        /// </summary>
        private void OpenEntryForm()
        {
            // The record is read again by id, so the entry form gets current data. A failed read
            // stops here with the service message.
            var result = _service.GetById(AppSession.CurrentUser, _currentId);
            if (!result.Success)
            {
                MessageBox.Show(result.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Any exception while building or showing the entry form is shown as a message, and
            // this window stays open.
            try
            {
                using (var form = CreateEntryForm(result.Data))
                {
                    form.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // The list reloads even after an error or a cancelled dialog.
            LoadData();
        }

        private static Form CreateEntryForm(EvaluationRecord evaluation)
        {
            // Three types have their own entry form. Every other EvalType value falls to the
            // default branch.
            switch (evaluation.EvalType)
            {
                case EvalType.AlertnessAssessment:
                    return new AlertnessAssessmentEntryForm(evaluation);
                case EvalType.RegulationDisorderAssessment:
                    return new SensoryRegulationAssessmentEntryForm(evaluation);
                case EvalType.DiscriminationDisorderAssessment:
                    return new SensoryDiscriminationAssessmentEntryForm(evaluation);
                default:
                    // Posture and praxis have no entry form in this program.
                    return new FeaturePlaceholderForm(UiTextMapper.GetEvalTypeText(evaluation.EvalType), "本程序暂未提供该评估类型的录入界面，敬请期待。");
            }
        }
    }
}
