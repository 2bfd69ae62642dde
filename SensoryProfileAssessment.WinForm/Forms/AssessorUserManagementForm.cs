/*
 * A Windows Forms screen that creates, edits, deletes, resets passwords for and unlocks assessor
 * accounts through AssessorUserService. Every service call is scoped by the signed-in user in
 * AppSession.CurrentUser. The constructor builds the controls, sets up the combos, grid and
 * buttons, narrows the organization and role choices for non-super administrators, and then fills
 * the grid. Clicking a row copies the bound AssessorUser into the editor and sets _currentId. The
 * action buttons then act on that id: Save creates when it is 0 and updates otherwise. After a
 * successful save or delete the editor is cleared and the grid is reloaded, so _currentId and the
 * editor controls are the state shared by all the actions.
 */
using System;
using System.Collections.Generic;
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
    /// Editor and list for assessor accounts. The top group box edits one record, identified by
    /// _currentId, and the grid shows the accounts returned for the signed-in user.
    /// </summary>
    public class AssessorUserManagementForm : Form
    {
        /// <summary>
        /// 0 while creating a new account; otherwise the UserId of the row last clicked.
        /// </summary>
        private long _currentId;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The controls from here down are created and positioned in InitializeComponent.
        /// ConfigureRuntimeUi then adds their bindings, styles, texts and event handlers.
        /// </summary>
        private GroupBox _grpEditor;
        private Label _lblOrgId;
        private ComboBox _cboOrg;
        private Label _lblName;
        private TextBox _txtName;
        private Label _lblMobile;
        private TextBox _txtMobile;
        private Label _lblPassword;
        private TextBox _txtPassword;
        private Label _lblRole;
        private ComboBox _cboRole;
        private Label _lblStatus;
        private ComboBox _cboStatus;
        private Label _lblPermissions;
        private CheckBox _chkCreate;
        private CheckBox _chkEdit;
        private CheckBox _chkDelete;
        private CheckBox _chkView;
        private CheckBox _chkExport;
        private CheckBox _chkParentLink;
        private Label _lblLockStatus;
        private Button _btnNew;
        private Button _btnSave;
        private Button _btnDelete;
        private Button _btnResetPwd;
        private Button _btnRefresh;
        private Button _btnUnlock;
        private TableLayoutPanel _layoutRoot;
        private GroupBox _grpList;
        private DataGridView _grid;
        /// <summary>
        /// Both services are created once per form instance. Each call receives
        /// AppSession.CurrentUser, so the service decides which records that user may see or
        /// change.
        /// </summary>
        private readonly AssessorUserService _service = new AssessorUserService();
        private readonly OrganizationService _organizationService = new OrganizationService();
        /// <summary>
        /// One ToolTip instance carries all four hints that ConfigureRuntimeUi attaches.
        /// </summary>
        private readonly ToolTip _toolTip = new ToolTip();

        public AssessorUserManagementForm()
        {
            // Must run before every other step, because each of them dereferences control fields
            // that this call creates.
            InitializeComponent();
            ConfigureForm();
            ConfigureRuntimeUi();
            UiStyleHelper.ApplyComfortScale(this, 10.5f);
            // Must run after ConfigureRuntimeUi: it replaces the role list and organization
            // selection that method set up. LoadData runs last so the grid fills only once the
            // editor is ready.
            ApplyRoleRestrictions();
            LoadData();
        }

        /// <summary>
        /// Runs after InitializeComponent, so the 1200 by 760 outer size set here replaces the 1184
        /// by 760 client size set there.
        /// </summary>
        private void ConfigureForm()
        {
            Text = "评估人员管理";
            Width = 1200;
            Height = 760;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
        }

        private void ConfigureRuntimeUi()
        {
            UiStyleHelper.ApplyGroupBoxStyle(_grpEditor, "评估人员编辑区");
            UiStyleHelper.ApplyGroupBoxStyle(_grpList, "评估人员列表");

            // DropDownList stops free typing, so SelectedValue can only come from a bound
            // Organization.
            _cboOrg.DropDownStyle = ComboBoxStyle.DropDownList;
            // Display and value members are set before LoadOrgOptions binds the list, so
            // SelectedValue yields OrgId as Save expects.
            _cboOrg.DisplayMember = "OrgName";
            _cboOrg.ValueMember = "OrgId";
            LoadOrgOptions();

            // Masks the typed password. The box is shared by Create and ResetPassword.
            _txtPassword.PasswordChar = '*';
            _cboRole.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboRole.DisplayMember = "Text";
            _cboRole.ValueMember = "Value";
            _cboRole.DataSource = UiTextMapper.GetRoleOptions();
            // Set after DataSource is bound so the initial role is Assessor, the same default that
            // ClearEditor restores.
            _cboRole.SelectedValue = UserRole.Assessor;

            _cboStatus.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboStatus.DisplayMember = "Text";
            _cboStatus.ValueMember = "Value";
            _cboStatus.DataSource = UiTextMapper.GetStatusOptions();
            // New accounts start as Enabled unless the status is changed before Save.
            _cboStatus.SelectedValue = RecordStatus.Enabled;

            UiStyleHelper.ApplyCueBanner(_txtName, "请输入评估人员姓名");
            UiStyleHelper.ApplyCueBanner(_txtMobile, "请输入登录手机号");
            UiStyleHelper.ApplyCueBanner(_txtPassword, "新建或重置时请输入密码（至少8位）");
            UiStyleHelper.ApplyToolTip(_toolTip, _cboOrg, "请选择机构名称");
            UiStyleHelper.ApplyToolTip(_toolTip, _cboRole, "请选择人员角色");
            UiStyleHelper.ApplyToolTip(_toolTip, _cboStatus, "请选择账号状态");
            UiStyleHelper.ApplyToolTip(_toolTip, _txtPassword,
                PasswordPolicy.BuildRequirementMessage("密码"));

            UiStyleHelper.ApplyActionButtonStyle(_btnNew, "新建", UiStyleHelper.IconNew(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnSave, "保存", UiStyleHelper.IconSave(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnDelete, "删除", UiStyleHelper.IconDelete(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnResetPwd, "重置密码", UiStyleHelper.IconPassword(), 126);
            UiStyleHelper.ApplyActionButtonStyle(_btnRefresh, "刷新", UiStyleHelper.IconRefresh(), 108);
            UiStyleHelper.ApplyActionButtonStyle(_btnUnlock, "解锁账号", UiStyleHelper.IconUnlock(), 116);
            // Enabled only when a clicked row is locked (see GridOnCellClick). It is disabled
            // again on clear or after a successful unlock.
            _btnUnlock.Enabled = false;
            _lblLockStatus.ForeColor = Color.Red;
            _lblLockStatus.TextAlign = ContentAlignment.MiddleLeft;

            _btnNew.Click += (s, e) => ClearEditor();
            _btnSave.Click += (s, e) => Save();
            _btnDelete.Click += (s, e) => DeleteCurrent();
            _btnResetPwd.Click += (s, e) => ResetPassword();
            // Refresh only rebinds the grid. The editor contents and _currentId are left
            // untouched.
            _btnRefresh.Click += (s, e) => LoadData();
            _btnUnlock.Click += (s, e) => UnlockCurrent();

            // Only the columns built in InitializeGridColumns appear. The grid is read-only
            // because editing happens in the editor area.
            _grid.AutoGenerateColumns = false;
            _grid.ReadOnly = true;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowHeadersVisible = false;
            // This handler is the only path that loads a grid row into the editor and sets
            // _currentId.
            _grid.CellClick += GridOnCellClick;
            InitializeGridColumns();
            UiStyleHelper.StyleGrid(_grid);
        }

        /// <summary>
        /// Each DataPropertyName must match an AssessorUser property for the grid to show a value.
        /// GridOnCellFormatting matches on these same names, so renaming one here also means
        /// changing it there.
        /// </summary>
        private void InitializeGridColumns()
        {
            // Clear runs first so the fourteen... columns are rebuilt from nothing instead of
            // being added after any existing ones.
            _grid.Columns.Clear();
            _grid.Columns.Add(CreateTextColumn("UserId", "人员编号", 90));
            _grid.Columns.Add(CreateTextColumn("OrgName", "机构名称", 170));
            _grid.Columns.Add(CreateTextColumn("RealName", "姓名", 100));
            _grid.Columns.Add(CreateTextColumn("Mobile", "手机号", 120));
            _grid.Columns.Add(CreateTextColumn("RoleCode", "角色", 100));
            _grid.Columns.Add(CreateTextColumn("Status", "状态", 80));
            _grid.Columns.Add(CreateTextColumn("EvalTotalCount", "评估总数", 90));
            _grid.Columns.Add(CreateTextColumn("FailedLoginCount", "失败次数", 80));
            _grid.Columns.Add(CreateTextColumn("LockedUntil", "锁定至", 140));
            _grid.Columns.Add(CreateTextColumn("CanCreateEval", "可建评估", 80));
            _grid.Columns.Add(CreateTextColumn("CanEditEval", "可改评估", 80));
            _grid.Columns.Add(CreateTextColumn("CanDeleteEval", "可删评估", 80));
            _grid.Columns.Add(CreateTextColumn("CanViewResult", "可看结果", 80));
            _grid.Columns.Add(CreateTextColumn("CanExportReport", "可导出报告", 95));
            _grid.Columns.Add(CreateTextColumn("CanCreateParentLink", "可生成二维码", 110));
            _grid.Columns.Add(CreateTextColumn("CreatedAt", "创建时间", 140));

            _grid.CellFormatting += GridOnCellFormatting;
        }

        /// <summary>
        /// Each branch checks the value's type first, so null cells (such as an empty LockedUntil)
        /// keep their default display. FormattingApplied stops further conversion of the replaced
        /// text.
        /// </summary>
        private void GridOnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // The handler dispatches on the column's bound property name rather than its index, so
            // reordering the column list does not change which cells are formatted.
            string property = _grid.Columns[e.ColumnIndex].DataPropertyName;
            // Turns the enum into its display text, for example UserRole.Assessor into the label
            // that UiTextMapper returns for it.
            if (property == "RoleCode" && e.Value is UserRole)
            {
                e.Value = UiTextMapper.GetRoleText((UserRole)e.Value);
                e.FormattingApplied = true;
            }

            if (property == "Status" && e.Value is RecordStatus)
            {
                e.Value = UiTextMapper.GetStatusText((RecordStatus)e.Value);
                e.FormattingApplied = true;
            }

            // The six permission flags are shown as yes/no text instead of raw True/False.
            if (property == "CanCreateEval" || property == "CanEditEval" || property == "CanDeleteEval"
                || property == "CanViewResult" || property == "CanExportReport" || property == "CanCreateParentLink")
            {
                if (e.Value is bool)
                {
                    e.Value = UiTextMapper.GetYesNoText((bool)e.Value);
                    e.FormattingApplied = true;
                }
            }

            // Both date columns use the same minute-precision format. Seconds are dropped from the
            // display.
            if (property == "LockedUntil" || property == "CreatedAt")
            {
                if (e.Value is DateTime)
                {
                    // For example, 2:05 PM on the 3rd of March 2024 shows as "2024-03-03 14:05".
                    e.Value = ((DateTime)e.Value).ToString("yyyy-MM-dd HH:mm");
                    e.FormattingApplied = true;
                }
            }
        }

        /// <summary>
        /// The columns are built as not sortable, so clicking a header leaves the row order as the
        /// service returned it.
        /// </summary>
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

        /// <summary>
        /// Super administrators keep the full organization list and role list set up in
        /// ConfigureRuntimeUi. Everyone else is pinned to their own organization and to the
        /// Assessor role.
        /// </summary>
        private void ApplyRoleRestrictions()
        {
            if (AppSession.CurrentUser.IsSuperAdmin)
            {
                _cboOrg.Enabled = true;
                return;
            }

            _cboOrg.Enabled = false;
            // Fixes the combo on the signed-in user's organization. Save reads this value, or
            // falls back to the same OrgId when nothing is selected.
            _cboOrg.SelectedValue = AppSession.CurrentUser.OrgId;

            // Non-super administrators get a one-item role list, so they can only create or save
            // assessor accounts. The combo is then disabled.
            _cboRole.DataSource = new List<EnumOption<UserRole>>
            {
                new EnumOption<UserRole>(UserRole.Assessor, "评估人员")
            };
            // Re-applied after the new DataSource so Save can still cast SelectedValue to
            // UserRole.
            _cboRole.DisplayMember = "Text";
            _cboRole.ValueMember = "Value";
            _cboRole.SelectedValue = UserRole.Assessor;
            _cboRole.Enabled = false;
        }

        private void LoadData()
        {
            // Rebinding resets the grid's row selection but not the editor. After a Refresh, Save
            // still updates the record whose row was last clicked.
            _grid.DataSource = _service.GetList(AppSession.CurrentUser);
        }

        /// <summary>
        /// Builds an AssessorUser from the editor and sends it to Create or Update. No field is
        /// checked here: blank names or mobiles go to the service as they are, and its
        /// OperationResult message is what the user sees.
        /// </summary>
        private void Save()
        {
            // SelectedValue is a boxed OrgId when an organization is selected and null otherwise.
            // In the null case the record falls back to the signed-in user's own organization.
            long resolvedOrgId = _cboOrg.SelectedValue is long
                ? (long)_cboOrg.SelectedValue
                : AppSession.CurrentUser.OrgId;

            // Name and mobile are trimmed, so "  Li  " is sent as "Li".
            AssessorUser model = new AssessorUser
            {
                UserId = _currentId,
                OrgId = resolvedOrgId,
                RealName = _txtName.Text.Trim(),
                Mobile = _txtMobile.Text.Trim(),
                // Null when the clicked row's role is not in the list (an organization
                // administrator's own row); the unset role then makes the service refuse the edit.
                RoleCode = _cboRole.SelectedValue is UserRole ? (UserRole)_cboRole.SelectedValue : default(UserRole),
                Status = (RecordStatus)_cboStatus.SelectedValue,
                CanCreateEval = _chkCreate.Checked,
                CanEditEval = _chkEdit.Checked,
                CanDeleteEval = _chkDelete.Checked,
                CanViewResult = _chkView.Checked,
                CanExportReport = _chkExport.Checked,
                CanCreateParentLink = _chkParentLink.Checked
            };

            OperationResult result;
            // _currentId of 0 means the editor holds a new record. Only Create receives the
            // password box. Update never sends it, so password changes go through ResetPassword.
            if (_currentId == 0)
            {
                // The password is trimmed too, so " abc12345 " reaches the service as "abc12345".
                result = _service.Create(AppSession.CurrentUser, model, _txtPassword.Text.Trim());
            }
            else
            {
                result = _service.Update(AppSession.CurrentUser, model);
            }

            // The dialog's title and icon switch on Success, and the message text always comes
            // from the service.
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // On failure the editor keeps its contents so the entry can be corrected and saved
            // again.
            if (result.Success)
            {
                // ClearEditor runs before LoadData so _currentId is back to 0 and the next Save
                // creates a new record.
                ClearEditor();
                LoadData();
            }
        }

        /// <summary>
        /// Removes the record in _currentId, but only after the user confirms with Yes. Any other
        /// answer leaves everything unchanged.
        /// </summary>
        private void DeleteCurrent()
        {
            // Nothing is selected, so there is no record to delete.
            if (_currentId <= 0)
            {
                return;
            }

            if (MessageBox.Show("确认删除该人员吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Only the id is sent. The editor's field values play no part in a delete.
            OperationResult result = _service.Delete(AppSession.CurrentUser, _currentId);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            if (result.Success)
            {
                // Clearing resets _currentId so later actions cannot target the deleted id.
                ClearEditor();
                LoadData();
            }
        }

        /// <summary>
        /// Sends the trimmed contents of the password box as the new password for _currentId. The
        /// length and content rules are left to the service.
        /// </summary>
        private void ResetPassword()
        {
            // Needs a selected user. The new password comes from the same box used when creating.
            if (_currentId <= 0)
            {
                return;
            }

            string password = _txtPassword.Text.Trim();
            // The value is already trimmed, so a box holding only spaces is caught here as empty
            // before any service call is made.
            if (string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show("请输入新密码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            OperationResult result = _service.ResetPassword(AppSession.CurrentUser, _currentId, password);
            MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.Success)
            {
                // Cleared only on success, so a rejected password can be corrected in place.
                _txtPassword.Text = string.Empty;
            }
        }

        /// <summary>
        /// Copies the clicked row's AssessorUser into every editor control. It also sets the lock
        /// label and the Unlock button from the row's lock state.
        /// </summary>
        private void GridOnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // A header click arrives with RowIndex -1.
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
            {
                return;
            }

            // DataBoundItem is the list element behind the row, so the editor shows the same
            // values the grid was bound with when it was last loaded.
            AssessorUser model = _grid.Rows[e.RowIndex].DataBoundItem as AssessorUser;
            if (model == null)
            {
                return;
            }

            // From here on, Save updates this user, and Delete, Reset Password and Unlock all
            // target this id.
            _currentId = model.UserId;
            _cboOrg.SelectedValue = model.OrgId;
            _txtName.Text = model.RealName;
            _txtMobile.Text = model.Mobile;
            // The password box is cleared on every selection so a password typed for one user is
            // not reset onto another.
            _txtPassword.Text = string.Empty;
            // Assigning a role that is not in the combo's list leaves the combo without a matching
            // item. This matters when a non-super administrator's one-item list is in use.
            _cboRole.SelectedValue = model.RoleCode;
            _cboStatus.SelectedValue = model.Status;
            _chkCreate.Checked = model.CanCreateEval;
            _chkEdit.Checked = model.CanEditEval;
            _chkDelete.Checked = model.CanDeleteEval;
            _chkView.Checked = model.CanViewResult;
            _chkExport.Checked = model.CanExportReport;
            _chkParentLink.Checked = model.CanCreateParentLink;

            if (model.IsLocked)
            {
                // Relies on IsLocked being true only when LockedUntil has a value. Ceiling rounds
                // partial minutes up, so 4.1 minutes left shows as 5, and 0.2 shows as 1.
                double remainMin = (model.LockedUntil.Value - DateTime.Now).TotalMinutes;
                _lblLockStatus.Text = string.Format("⚠ 账号已锁定，预计 {0} 分钟后自动解除", (int)Math.Ceiling(remainMin));
                // This is the only place that turns the Unlock button on.
                _btnUnlock.Enabled = true;
            }
            else
            {
                // The failed-login count is shown only while the account is not locked and the
                // count is above zero.
                _lblLockStatus.Text = model.FailedLoginCount > 0
                    ? string.Format("登录失败次数：{0} 次（累计，登录成功后自动清零）", model.FailedLoginCount)
                    : string.Empty;
                // Also turns the button off when moving from a locked row to an unlocked one.
                _btnUnlock.Enabled = false;
            }
        }

        /// <summary>
        /// Clears the lock on _currentId through the service. The id check guards direct calls even
        /// though the button is normally enabled only for a locked row.
        /// </summary>
        private void UnlockCurrent()
        {
            if (_currentId <= 0)
            {
                return;
            }

            OperationResult result = _service.Unlock(AppSession.CurrentUser, _currentId);
            MessageBox.Show(result.Message,
                result.Success ? "提示" : "错误",
                MessageBoxButtons.OK,
                result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            if (result.Success)
            {
                // On success the editor keeps the selected user. The lock label and button are
                // reset directly because the reload does not re-trigger a cell click.
                _lblLockStatus.Text = string.Empty;
                _btnUnlock.Enabled = false;
                // The reload refreshes the FailedLoginCount and LockedUntil columns with the
                // values after unlocking.
                LoadData();
            }
        }

        /// <summary>
        /// Restores the editor to the same defaults ConfigureRuntimeUi sets at startup. _currentId
        /// goes back to 0 and the lock label and Unlock button are reset.
        /// </summary>
        private void ClearEditor()
        {
            // Returning to 0 switches Save back to create mode.
            _currentId = 0;
            // Restores the signed-in user's organization, which is the only choice for non-super
            // administrators.
            _cboOrg.SelectedValue = AppSession.CurrentUser.OrgId;
            _txtName.Text = string.Empty;
            _txtMobile.Text = string.Empty;
            _txtPassword.Text = string.Empty;
            // For non-super administrators this is the only item in the role list, so the
            // selection is unchanged.
            _cboRole.SelectedValue = UserRole.Assessor;
            _cboStatus.SelectedValue = RecordStatus.Enabled;
            _chkCreate.Checked = false;
            _chkEdit.Checked = false;
            _chkDelete.Checked = false;
            _chkView.Checked = false;
            _chkExport.Checked = false;
            _chkParentLink.Checked = false;
            _lblLockStatus.Text = string.Empty;
            // Prevents an unlock from being sent for a record that is no longer selected.
            _btnUnlock.Enabled = false;
        }

        /// <summary>
        /// Binds the organizations the service lists for the current user, then preselects the
        /// user's own one if it appears.
        /// </summary>
        private void LoadOrgOptions()
        {
            List<Organization> organizations = _organizationService.GetVisibleOrganizations(AppSession.CurrentUser);
            // DisplayMember and ValueMember are already set, so this binding immediately shows
            // OrgName and exposes OrgId.
            _cboOrg.DataSource = organizations;
            foreach (Organization organization in organizations)
            {
                // Selects the user's own organization only if it is among the visible ones.
                // Otherwise the binding's default selection stays.
                if (organization.OrgId == AppSession.CurrentUser.OrgId)
                {
                    // The loop stops at the first matching OrgId, so a duplicate entry in the list
                    // does not change the result.
                    _cboOrg.SelectedValue = AppSession.CurrentUser.OrgId;
                    break;
                }
            }
        }

        /// <summary>
        /// Disposes the designer container when one exists. base.Dispose then releases the form and
        /// its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree with fixed pixel positions. The root table has two rows: a fixed
        /// 253-pixel editor and a list row that takes the rest of the height. Suspend and Resume
        /// Layout bracket the setup so layout runs once at the end. Several texts assigned here,
        /// such as the group titles and button captions, are set again by ConfigureRuntimeUi, and
        /// the form title is replaced by ConfigureForm.
        /// </summary>
        private void InitializeComponent()
        {
            this._layoutRoot = new System.Windows.Forms.TableLayoutPanel();
            this._grpEditor = new System.Windows.Forms.GroupBox();
            this._lblOrgId = new System.Windows.Forms.Label();
            this._cboOrg = new System.Windows.Forms.ComboBox();
            this._lblName = new System.Windows.Forms.Label();
            this._txtName = new System.Windows.Forms.TextBox();
            this._lblMobile = new System.Windows.Forms.Label();
            this._txtMobile = new System.Windows.Forms.TextBox();
            this._lblPassword = new System.Windows.Forms.Label();
            this._txtPassword = new System.Windows.Forms.TextBox();
            this._lblRole = new System.Windows.Forms.Label();
            this._cboRole = new System.Windows.Forms.ComboBox();
            this._lblStatus = new System.Windows.Forms.Label();
            this._cboStatus = new System.Windows.Forms.ComboBox();
            this._lblPermissions = new System.Windows.Forms.Label();
            this._chkCreate = new System.Windows.Forms.CheckBox();
            this._chkEdit = new System.Windows.Forms.CheckBox();
            this._chkDelete = new System.Windows.Forms.CheckBox();
            this._chkView = new System.Windows.Forms.CheckBox();
            this._chkExport = new System.Windows.Forms.CheckBox();
            this._chkParentLink = new System.Windows.Forms.CheckBox();
            this._lblLockStatus = new System.Windows.Forms.Label();
            this._btnNew = new System.Windows.Forms.Button();
            this._btnSave = new System.Windows.Forms.Button();
            this._btnDelete = new System.Windows.Forms.Button();
            this._btnResetPwd = new System.Windows.Forms.Button();
            this._btnRefresh = new System.Windows.Forms.Button();
            this._btnUnlock = new System.Windows.Forms.Button();
            this._grpList = new System.Windows.Forms.GroupBox();
            this._grid = new System.Windows.Forms.DataGridView();
            this._layoutRoot.SuspendLayout();
            this._grpEditor.SuspendLayout();
            this._grpList.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            this.SuspendLayout();
            // _layoutRoot
            this._layoutRoot.ColumnCount = 1;
            this._layoutRoot.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._layoutRoot.Controls.Add(this._grpEditor, 0, 0);
            this._layoutRoot.Controls.Add(this._grpList, 0, 1);
            this._layoutRoot.Dock = System.Windows.Forms.DockStyle.Fill;
            this._layoutRoot.Location = new System.Drawing.Point(10, 10);
            this._layoutRoot.Name = "_layoutRoot";
            this._layoutRoot.RowCount = 2;
            this._layoutRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 253F));
            this._layoutRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._layoutRoot.Size = new System.Drawing.Size(1164, 740);
            this._layoutRoot.TabIndex = 2;
            // _grpEditor
            this._grpEditor.Controls.Add(this._lblOrgId);
            this._grpEditor.Controls.Add(this._cboOrg);
            this._grpEditor.Controls.Add(this._lblName);
            this._grpEditor.Controls.Add(this._txtName);
            this._grpEditor.Controls.Add(this._lblMobile);
            this._grpEditor.Controls.Add(this._txtMobile);
            this._grpEditor.Controls.Add(this._lblPassword);
            this._grpEditor.Controls.Add(this._txtPassword);
            this._grpEditor.Controls.Add(this._lblRole);
            this._grpEditor.Controls.Add(this._cboRole);
            this._grpEditor.Controls.Add(this._lblStatus);
            this._grpEditor.Controls.Add(this._cboStatus);
            this._grpEditor.Controls.Add(this._lblPermissions);
            this._grpEditor.Controls.Add(this._chkCreate);
            this._grpEditor.Controls.Add(this._chkEdit);
            this._grpEditor.Controls.Add(this._chkDelete);
            this._grpEditor.Controls.Add(this._chkView);
            this._grpEditor.Controls.Add(this._chkExport);
            this._grpEditor.Controls.Add(this._chkParentLink);
            this._grpEditor.Controls.Add(this._lblLockStatus);
            this._grpEditor.Controls.Add(this._btnNew);
            this._grpEditor.Controls.Add(this._btnSave);
            this._grpEditor.Controls.Add(this._btnDelete);
            this._grpEditor.Controls.Add(this._btnResetPwd);
            this._grpEditor.Controls.Add(this._btnRefresh);
            this._grpEditor.Controls.Add(this._btnUnlock);
            this._grpEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grpEditor.Location = new System.Drawing.Point(0, 0);
            this._grpEditor.Margin = new System.Windows.Forms.Padding(0);
            this._grpEditor.Name = "_grpEditor";
            this._grpEditor.Padding = new System.Windows.Forms.Padding(12);
            this._grpEditor.Size = new System.Drawing.Size(1164, 253);
            this._grpEditor.TabIndex = 0;
            this._grpEditor.TabStop = false;
            this._grpEditor.Text = "评估人员编辑区";
            this._lblOrgId.Location = new System.Drawing.Point(20, 51); this._lblOrgId.Name = "_lblOrgId"; this._lblOrgId.Size = new System.Drawing.Size(90, 22); this._lblOrgId.TabIndex = 0; this._lblOrgId.Text = "机构名称"; this._lblOrgId.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._cboOrg.FormattingEnabled = true; this._cboOrg.Location = new System.Drawing.Point(116, 49); this._cboOrg.Name = "_cboOrg"; this._cboOrg.Size = new System.Drawing.Size(240, 20); this._cboOrg.TabIndex = 1;
            this._lblName.Location = new System.Drawing.Point(380, 51); this._lblName.Name = "_lblName"; this._lblName.Size = new System.Drawing.Size(90, 22); this._lblName.TabIndex = 2; this._lblName.Text = "姓名"; this._lblName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._txtName.Location = new System.Drawing.Point(476, 49); this._txtName.Name = "_txtName"; this._txtName.Size = new System.Drawing.Size(240, 21); this._txtName.TabIndex = 3;
            this._lblMobile.Location = new System.Drawing.Point(740, 51); this._lblMobile.Name = "_lblMobile"; this._lblMobile.Size = new System.Drawing.Size(90, 22); this._lblMobile.TabIndex = 4; this._lblMobile.Text = "手机号"; this._lblMobile.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._txtMobile.Location = new System.Drawing.Point(836, 49); this._txtMobile.Name = "_txtMobile"; this._txtMobile.Size = new System.Drawing.Size(240, 21); this._txtMobile.TabIndex = 5;
            this._lblPassword.Location = new System.Drawing.Point(20, 91); this._lblPassword.Name = "_lblPassword"; this._lblPassword.Size = new System.Drawing.Size(90, 22); this._lblPassword.TabIndex = 6; this._lblPassword.Text = "登录密码"; this._lblPassword.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._txtPassword.Location = new System.Drawing.Point(116, 89); this._txtPassword.Name = "_txtPassword"; this._txtPassword.Size = new System.Drawing.Size(240, 21); this._txtPassword.TabIndex = 7;
            this._lblRole.Location = new System.Drawing.Point(380, 91); this._lblRole.Name = "_lblRole"; this._lblRole.Size = new System.Drawing.Size(90, 22); this._lblRole.TabIndex = 8; this._lblRole.Text = "角色"; this._lblRole.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._cboRole.FormattingEnabled = true; this._cboRole.Location = new System.Drawing.Point(476, 89); this._cboRole.Name = "_cboRole"; this._cboRole.Size = new System.Drawing.Size(240, 20); this._cboRole.TabIndex = 9;
            this._lblStatus.Location = new System.Drawing.Point(740, 91); this._lblStatus.Name = "_lblStatus"; this._lblStatus.Size = new System.Drawing.Size(90, 22); this._lblStatus.TabIndex = 10; this._lblStatus.Text = "状态"; this._lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._cboStatus.FormattingEnabled = true; this._cboStatus.Location = new System.Drawing.Point(836, 89); this._cboStatus.Name = "_cboStatus"; this._cboStatus.Size = new System.Drawing.Size(240, 20); this._cboStatus.TabIndex = 11;
            this._lblPermissions.Location = new System.Drawing.Point(20, 131); this._lblPermissions.Name = "_lblPermissions"; this._lblPermissions.Size = new System.Drawing.Size(90, 22); this._lblPermissions.TabIndex = 12; this._lblPermissions.Text = "功能权限"; this._lblPermissions.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._chkCreate.AutoSize = true; this._chkCreate.Location = new System.Drawing.Point(116, 136); this._chkCreate.Name = "_chkCreate"; this._chkCreate.Size = new System.Drawing.Size(72, 16); this._chkCreate.TabIndex = 13; this._chkCreate.Text = "新建评估"; this._chkCreate.UseVisualStyleBackColor = true;
            this._chkEdit.AutoSize = true; this._chkEdit.Location = new System.Drawing.Point(213, 136); this._chkEdit.Name = "_chkEdit"; this._chkEdit.Size = new System.Drawing.Size(72, 16); this._chkEdit.TabIndex = 14; this._chkEdit.Text = "编辑评估"; this._chkEdit.UseVisualStyleBackColor = true;
            this._chkDelete.AutoSize = true; this._chkDelete.Location = new System.Drawing.Point(310, 136); this._chkDelete.Name = "_chkDelete"; this._chkDelete.Size = new System.Drawing.Size(72, 16); this._chkDelete.TabIndex = 15; this._chkDelete.Text = "删除评估"; this._chkDelete.UseVisualStyleBackColor = true;
            this._chkView.AutoSize = true; this._chkView.Location = new System.Drawing.Point(407, 136); this._chkView.Name = "_chkView"; this._chkView.Size = new System.Drawing.Size(72, 16); this._chkView.TabIndex = 16; this._chkView.Text = "查看结果"; this._chkView.UseVisualStyleBackColor = true;
            this._chkExport.AutoSize = true; this._chkExport.Location = new System.Drawing.Point(504, 136); this._chkExport.Name = "_chkExport"; this._chkExport.Size = new System.Drawing.Size(72, 16); this._chkExport.TabIndex = 17; this._chkExport.Text = "导出报告"; this._chkExport.UseVisualStyleBackColor = true;
            this._chkParentLink.AutoSize = true; this._chkParentLink.Location = new System.Drawing.Point(601, 136); this._chkParentLink.Name = "_chkParentLink"; this._chkParentLink.Size = new System.Drawing.Size(96, 16); this._chkParentLink.TabIndex = 18; this._chkParentLink.Text = "生成二维码"; this._chkParentLink.UseVisualStyleBackColor = true;
            this._lblLockStatus.ForeColor = System.Drawing.Color.Red; this._lblLockStatus.Location = new System.Drawing.Point(21, 162); this._lblLockStatus.Name = "_lblLockStatus"; this._lblLockStatus.Size = new System.Drawing.Size(1056, 24); this._lblLockStatus.TabIndex = 19; this._lblLockStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // Buttons
            this._btnNew.Location = new System.Drawing.Point(30, 196); this._btnNew.Name = "_btnNew"; this._btnNew.Size = new System.Drawing.Size(108, 42); this._btnNew.TabIndex = 20; this._btnNew.Text = "新建"; this._btnNew.UseVisualStyleBackColor = true;
            this._btnSave.Location = new System.Drawing.Point(144, 196); this._btnSave.Name = "_btnSave"; this._btnSave.Size = new System.Drawing.Size(108, 42); this._btnSave.TabIndex = 21; this._btnSave.Text = "保存"; this._btnSave.UseVisualStyleBackColor = true;
            this._btnDelete.Location = new System.Drawing.Point(258, 196); this._btnDelete.Name = "_btnDelete"; this._btnDelete.Size = new System.Drawing.Size(108, 42); this._btnDelete.TabIndex = 22; this._btnDelete.Text = "删除"; this._btnDelete.UseVisualStyleBackColor = true;
            this._btnResetPwd.Location = new System.Drawing.Point(372, 196); this._btnResetPwd.Name = "_btnResetPwd"; this._btnResetPwd.Size = new System.Drawing.Size(126, 42); this._btnResetPwd.TabIndex = 23; this._btnResetPwd.Text = "重置密码"; this._btnResetPwd.UseVisualStyleBackColor = true;
            this._btnRefresh.Location = new System.Drawing.Point(504, 196); this._btnRefresh.Name = "_btnRefresh"; this._btnRefresh.Size = new System.Drawing.Size(108, 42); this._btnRefresh.TabIndex = 24; this._btnRefresh.Text = "刷新"; this._btnRefresh.UseVisualStyleBackColor = true;
            this._btnUnlock.Location = new System.Drawing.Point(618, 196); this._btnUnlock.Name = "_btnUnlock"; this._btnUnlock.Size = new System.Drawing.Size(116, 42); this._btnUnlock.TabIndex = 25; this._btnUnlock.Text = "解锁账号"; this._btnUnlock.UseVisualStyleBackColor = true;
            // _grpList
            this._grpList.Controls.Add(this._grid);
            this._grpList.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grpList.Location = new System.Drawing.Point(0, 253);
            this._grpList.Margin = new System.Windows.Forms.Padding(0);
            this._grpList.Name = "_grpList";
            this._grpList.Padding = new System.Windows.Forms.Padding(12);
            this._grpList.Size = new System.Drawing.Size(1164, 487);
            this._grpList.TabIndex = 1;
            this._grpList.TabStop = false;
            this._grpList.Text = "评估人员列表";
            // _grid
            this._grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(12, 26);
            this._grid.Name = "_grid";
            this._grid.RowHeadersWidth = 51;
            this._grid.RowTemplate.Height = 27;
            this._grid.Size = new System.Drawing.Size(1140, 449);
            this._grid.TabIndex = 0;
            // Form
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1184, 760);
            this.Controls.Add(this._layoutRoot);
            this.Name = "AssessorUserManagementForm";
            this.Padding = new System.Windows.Forms.Padding(10);
            this.Text = "AssessorUserManagementForm";
            this._layoutRoot.ResumeLayout(false);
            this._grpEditor.ResumeLayout(false);
            this._grpEditor.PerformLayout();
            this._grpList.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
