/*
 * Lets the user view, create, edit and delete organizations through OrganizationService, always
 * passing the session's current user. The constructor builds the designer controls, applies the
 * runtime styling and wiring, then fills the grid. Clicking a grid row copies its bound
 * Organization into the editor and stores its id in _currentId. Save creates the record when that
 * id is 0 and updates it otherwise. After a successful save or delete the editor is cleared and
 * the grid reloaded, so the next Save creates a new record.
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
    public partial class OrganizationManagementForm : Form
    {
        private readonly OrganizationService _service = new OrganizationService();
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// Zero means the editor holds a new, unsaved organization. GridOnCellClick sets it from
        /// the clicked row, and ClearEditor resets it.
        /// </summary>
        private long _currentId;

        public OrganizationManagementForm()
        {
            InitializeComponent();
            ConfigureForm();
            ConfigureRuntimeUi();
            UiStyleHelper.ApplyComfortScale(this, 10.5f);
            // Runs last so the grid already has its fixed columns and cell formatting handler when
            // the data source is assigned.
            LoadData();
        }

        private void ConfigureForm()
        {
            Text = "机构管理";
            Width = 1100;
            Height = 680;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9F);
        }

        private void ConfigureRuntimeUi()
        {
            UiStyleHelper.ApplyGroupBoxStyle(_grpEditor, "机构编辑区");
            UiStyleHelper.ApplyGroupBoxStyle(_grpList, "机构列表");
            // NumericUpDown defaults to a maximum of 100. GridOnCellClick assigns stored quotas
            // straight to Value, which throws unless the quota lies between 0 and this maximum.
            _numQuota.Maximum = 1000000;
            UiStyleHelper.ApplyCueBanner(_txtName, "请输入机构全称，例如：某某康复中心");
            UiStyleHelper.ApplyCueBanner(_txtShortName, "请输入机构简称");
            UiStyleHelper.ApplyCueBanner(_txtContact, "请输入机构联系人姓名");
            UiStyleHelper.ApplyCueBanner(_txtPhone, "请输入联系电话");
            UiStyleHelper.ApplyToolTip(_toolTip, _numQuota, "请输入该机构可用授权总数");
            // DropDownList stops free typing, so SelectedValue always comes from the status
            // options. Save casts it directly to RecordStatus.
            _cboStatus.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboStatus.DisplayMember = "Text";
            _cboStatus.ValueMember = "Value";
            _cboStatus.DataSource = UiTextMapper.GetStatusOptions();
            _cboStatus.SelectedValue = RecordStatus.Enabled;
            UiStyleHelper.ApplyActionButtonStyle(_btnNew, "新建", UiStyleHelper.IconNew(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnSave, "保存", UiStyleHelper.IconSave(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnDelete, "删除", UiStyleHelper.IconDelete(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnRefresh, "刷新", UiStyleHelper.IconRefresh(), 108);
            _btnNew.Click += (_, __) => ClearEditor();
            _btnSave.Click += (_, __) => Save();
            _btnDelete.Click += (_, __) => DeleteCurrent();
            _btnRefresh.Click += (_, __) => LoadData();
            // With auto-generation off, only the eight columns from InitializeGridColumns appear,
            // each bound through its DataPropertyName.
            _grid.AutoGenerateColumns = false;
            _grid.ReadOnly = true;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.RowHeadersVisible = false;
            _grid.CellClick += GridOnCellClick;
            InitializeGridColumns();
            UiStyleHelper.StyleGrid(_grid);
        }

        private void InitializeGridColumns()
        {
            _grid.Columns.Clear();
            _grid.Columns.Add(CreateTextColumn("OrgId", "机构编号", 90));
            _grid.Columns.Add(CreateTextColumn("OrgName", "机构名称", 180));
            _grid.Columns.Add(CreateTextColumn("OrgShortName", "机构简称", 120));
            _grid.Columns.Add(CreateTextColumn("AuthQuota", "授权总数", 90));
            _grid.Columns.Add(CreateTextColumn("ContactName", "联系人", 100));
            _grid.Columns.Add(CreateTextColumn("ContactPhone", "联系电话", 120));
            _grid.Columns.Add(CreateTextColumn("Status", "状态", 80));
            _grid.Columns.Add(CreateTextColumn("CreatedAt", "创建时间", 140));
            // The handler is attached here, so calling this method a second time would format
            // every cell twice.
            _grid.CellFormatting += GridOnCellFormatting;
        }

        /// <summary>
        /// Replaces only two kinds of cell value and lets the others through unchanged. A Status
        /// cell holding a RecordStatus shows its mapped text, and a CreatedAt DateTime shows as
        /// year-month-day plus hours and minutes. Setting FormattingApplied keeps the grid from
        /// formatting the substituted value again.
        /// </summary>
        private void GridOnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var propertyName = _grid.Columns[e.ColumnIndex].DataPropertyName;
            if (propertyName == "Status" && e.Value is RecordStatus status)
            {
                e.Value = UiTextMapper.GetStatusText(status);
                e.FormattingApplied = true;
            }

            if (propertyName == "CreatedAt" && e.Value is DateTime createdAt)
            {
                e.Value = createdAt.ToString("yyyy-MM-dd HH:mm");
                e.FormattingApplied = true;
            }
        }

        private static DataGridViewTextBoxColumn CreateTextColumn(string propertyName, string headerText, int width)
        {
            // NotSortable disables sorting when a column header is clicked.
            return new DataGridViewTextBoxColumn
            {
                DataPropertyName = propertyName,
                HeaderText = headerText,
                Width = width,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
        }

        private void LoadData()
        {
            // Reassigning the data source replaces every row with the list returned for the
            // current session user.
            _grid.DataSource = _service.GetAll(AppSession.CurrentUser);
        }

        private void Save()
        {
            // Text fields are trimmed before saving. The cast to int drops any fractional part of
            // the NumericUpDown value.
            var entity = new Organization
            {
                OrgId = _currentId,
                OrgName = _txtName.Text.Trim(),
                OrgShortName = _txtShortName.Text.Trim(),
                AuthQuota = (int)_numQuota.Value,
                ContactName = _txtContact.Text.Trim(),
                ContactPhone = _txtPhone.Text.Trim(),
                Status = (RecordStatus)_cboStatus.SelectedValue
            };

            // A zero id sends the entity to Create, and any other id sends it to Update.
            var result = _currentId == 0
                ? _service.Create(AppSession.CurrentUser, entity)
                : _service.Update(AppSession.CurrentUser, entity);

            // The service's own message is shown in either case. On failure the method returns
            // early, so the user's input stays in the editor to be corrected.
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (!result.Success)
            {
                return;
            }

            ClearEditor();
            LoadData();
        }

        private void DeleteCurrent()
        {
            // Nothing happens unless a row has been loaded into the editor.
            if (_currentId <= 0)
            {
                return;
            }

            // Only an explicit Yes goes on to delete; closing the box or choosing No cancels.
            if (MessageBox.Show("确认删除该机构吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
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

        private void GridOnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicking a column header gives a RowIndex of -1, which this check skips.
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
            {
                return;
            }

            // A row whose bound item is not an Organization leaves the editor and _currentId
            // unchanged.
            var entity = _grid.Rows[e.RowIndex].DataBoundItem as Organization;
            if (entity == null)
            {
                return;
            }

            _currentId = entity.OrgId;
            _txtName.Text = entity.OrgName;
            _txtShortName.Text = entity.OrgShortName;
            _numQuota.Value = entity.AuthQuota;
            _txtContact.Text = entity.ContactName;
            _txtPhone.Text = entity.ContactPhone;
            _cboStatus.SelectedValue = entity.Status;
        }

        /// <summary>
        /// Returns the editor to new-record mode: id 0, empty text fields, quota 0 and status
        /// Enabled.
        /// </summary>
        private void ClearEditor()
        {
            _currentId = 0;
            _txtName.Text = string.Empty;
            _txtShortName.Text = string.Empty;
            _numQuota.Value = 0;
            _txtContact.Text = string.Empty;
            _txtPhone.Text = string.Empty;
            _cboStatus.SelectedValue = RecordStatus.Enabled;
        }

    }
}
