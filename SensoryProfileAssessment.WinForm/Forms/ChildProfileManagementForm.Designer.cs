namespace SensoryProfileAssessment.WinForm.Forms
{
    partial class ChildProfileManagementForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox _grpEditor;
        private System.Windows.Forms.ComboBox _cboOrg;
        private System.Windows.Forms.TextBox _txtName;
        private System.Windows.Forms.ComboBox _cboGender;
        private System.Windows.Forms.DateTimePicker _dtBirthDate;
        private System.Windows.Forms.ComboBox _cboCategory;
        private System.Windows.Forms.TextBox _txtContactName;
        private System.Windows.Forms.TextBox _txtContactPhone;
        private System.Windows.Forms.TextBox _txtRemark;
        private System.Windows.Forms.Button _btnNew;
        private System.Windows.Forms.Button _btnSave;
        private System.Windows.Forms.Button _btnDelete;
        private System.Windows.Forms.Button _btnRefresh;
        private System.Windows.Forms.GroupBox _grpList;
        private System.Windows.Forms.DataGridView _grid;
        private System.Windows.Forms.Label _lblEditStatus;
        private System.Windows.Forms.TextBox _txtSearchName;
        private System.Windows.Forms.Button _btnSearch;
        private System.Windows.Forms.Button _btnTemplate;
        private System.Windows.Forms.Button _btnImport;
        private System.Windows.Forms.Label _lblTrainStatus;
        private System.Windows.Forms.ComboBox _cboTrainStatus;
        private System.Windows.Forms.Label _lblOrgId;
        private System.Windows.Forms.Label _lblChildName;
        private System.Windows.Forms.Label _lblGender;
        private System.Windows.Forms.Label _lblBirthDate;
        private System.Windows.Forms.Label _lblCategory;
        private System.Windows.Forms.Label _lblContactName;
        private System.Windows.Forms.Label _lblContactPhone;
        private System.Windows.Forms.Label _lblRemark;
        private System.Windows.Forms.CheckBox _chkInTraining;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._grpEditor = new System.Windows.Forms.GroupBox();
            this._lblOrgId = new System.Windows.Forms.Label();
            this._cboOrg = new System.Windows.Forms.ComboBox();
            this._lblChildName = new System.Windows.Forms.Label();
            this._txtName = new System.Windows.Forms.TextBox();
            this._lblGender = new System.Windows.Forms.Label();
            this._cboGender = new System.Windows.Forms.ComboBox();
            this._lblEditStatus = new System.Windows.Forms.Label();
            this._lblBirthDate = new System.Windows.Forms.Label();
            this._dtBirthDate = new System.Windows.Forms.DateTimePicker();
            this._lblCategory = new System.Windows.Forms.Label();
            this._cboCategory = new System.Windows.Forms.ComboBox();
            this._lblContactName = new System.Windows.Forms.Label();
            this._txtContactName = new System.Windows.Forms.TextBox();
            this._lblContactPhone = new System.Windows.Forms.Label();
            this._txtContactPhone = new System.Windows.Forms.TextBox();
            this._lblRemark = new System.Windows.Forms.Label();
            this._txtRemark = new System.Windows.Forms.TextBox();
            this._btnNew = new System.Windows.Forms.Button();
            this._btnSave = new System.Windows.Forms.Button();
            this._btnDelete = new System.Windows.Forms.Button();
            this._btnRefresh = new System.Windows.Forms.Button();
            this._grpList = new System.Windows.Forms.GroupBox();
            this._txtSearchName = new System.Windows.Forms.TextBox();
            this._btnSearch = new System.Windows.Forms.Button();
            this._btnTemplate = new System.Windows.Forms.Button();
            this._btnImport = new System.Windows.Forms.Button();
            this._lblTrainStatus = new System.Windows.Forms.Label();
            this._cboTrainStatus = new System.Windows.Forms.ComboBox();
            this._grid = new System.Windows.Forms.DataGridView();
            this._chkInTraining = new System.Windows.Forms.CheckBox();
            this._grpEditor.SuspendLayout();
            this._grpList.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            this.SuspendLayout();
            // 
            // _grpEditor
            // 
            this._grpEditor.Controls.Add(this._lblOrgId);
            this._grpEditor.Controls.Add(this._cboOrg);
            this._grpEditor.Controls.Add(this._lblChildName);
            this._grpEditor.Controls.Add(this._txtName);
            this._grpEditor.Controls.Add(this._lblGender);
            this._grpEditor.Controls.Add(this._cboGender);
            this._grpEditor.Controls.Add(this._lblEditStatus);
            this._grpEditor.Controls.Add(this._lblBirthDate);
            this._grpEditor.Controls.Add(this._dtBirthDate);
            this._grpEditor.Controls.Add(this._lblCategory);
            this._grpEditor.Controls.Add(this._cboCategory);
            this._grpEditor.Controls.Add(this._lblContactName);
            this._grpEditor.Controls.Add(this._txtContactName);
            this._grpEditor.Controls.Add(this._lblContactPhone);
            this._grpEditor.Controls.Add(this._txtContactPhone);
            this._grpEditor.Controls.Add(this._lblRemark);
            this._grpEditor.Controls.Add(this._txtRemark);
            this._grpEditor.Controls.Add(this._chkInTraining);
            this._grpEditor.Controls.Add(this._btnNew);
            this._grpEditor.Controls.Add(this._btnSave);
            this._grpEditor.Controls.Add(this._btnDelete);
            this._grpEditor.Controls.Add(this._btnRefresh);
            this._grpEditor.Controls.Add(this._lblTrainStatus);
            this._grpEditor.Controls.Add(this._cboTrainStatus);
            this._grpEditor.Controls.Add(this._txtSearchName);
            this._grpEditor.Controls.Add(this._btnSearch);
            this._grpEditor.Controls.Add(this._btnTemplate);
            this._grpEditor.Controls.Add(this._btnImport);
            this._grpEditor.Dock = System.Windows.Forms.DockStyle.Top;
            this._grpEditor.Location = new System.Drawing.Point(10, 10);
            this._grpEditor.Name = "_grpEditor";
            this._grpEditor.Padding = new System.Windows.Forms.Padding(12);
            this._grpEditor.Size = new System.Drawing.Size(1164, 230);
            this._grpEditor.TabIndex = 0;
            this._grpEditor.TabStop = false;
            this._grpEditor.Text = "儿童信息编辑区";
            // 
            // _lblOrgId
            // 
            this._lblOrgId.Location = new System.Drawing.Point(20, 51);
            this._lblOrgId.Name = "_lblOrgId";
            this._lblOrgId.Size = new System.Drawing.Size(90, 22);
            this._lblOrgId.TabIndex = 0;
            this._lblOrgId.Text = "机构名称";
            this._lblOrgId.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _cboOrg
            // 
            this._cboOrg.FormattingEnabled = true;
            this._cboOrg.Location = new System.Drawing.Point(116, 49);
            this._cboOrg.Name = "_cboOrg";
            this._cboOrg.Size = new System.Drawing.Size(240, 20);
            this._cboOrg.TabIndex = 1;
            // 
            // _lblChildName
            // 
            this._lblChildName.Location = new System.Drawing.Point(380, 51);
            this._lblChildName.Name = "_lblChildName";
            this._lblChildName.Size = new System.Drawing.Size(90, 22);
            this._lblChildName.TabIndex = 2;
            this._lblChildName.Text = "儿童姓名";
            this._lblChildName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _txtName
            // 
            this._txtName.Location = new System.Drawing.Point(476, 49);
            this._txtName.Name = "_txtName";
            this._txtName.Size = new System.Drawing.Size(240, 21);
            this._txtName.TabIndex = 3;
            // 
            // _lblGender
            // 
            this._lblGender.Location = new System.Drawing.Point(740, 51);
            this._lblGender.Name = "_lblGender";
            this._lblGender.Size = new System.Drawing.Size(90, 22);
            this._lblGender.TabIndex = 4;
            this._lblGender.Text = "性别";
            this._lblGender.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _cboGender
            // 
            this._cboGender.FormattingEnabled = true;
            this._cboGender.Location = new System.Drawing.Point(836, 49);
            this._cboGender.Name = "_cboGender";
            this._cboGender.Size = new System.Drawing.Size(70, 20);
            this._cboGender.TabIndex = 5;
            // 
            // _lblEditStatus
            // 
            this._lblEditStatus.Location = new System.Drawing.Point(912, 51);
            this._lblEditStatus.Name = "_lblEditStatus";
            this._lblEditStatus.Size = new System.Drawing.Size(62, 22);
            this._lblEditStatus.TabIndex = 6;
            this._lblEditStatus.Text = "状态";
            this._lblEditStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _lblBirthDate
            // 
            this._lblBirthDate.Location = new System.Drawing.Point(20, 91);
            this._lblBirthDate.Name = "_lblBirthDate";
            this._lblBirthDate.Size = new System.Drawing.Size(90, 22);
            this._lblBirthDate.TabIndex = 7;
            this._lblBirthDate.Text = "出生日期";
            this._lblBirthDate.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _dtBirthDate
            // 
            this._dtBirthDate.Location = new System.Drawing.Point(116, 89);
            this._dtBirthDate.Name = "_dtBirthDate";
            this._dtBirthDate.Size = new System.Drawing.Size(240, 21);
            this._dtBirthDate.TabIndex = 8;
            // 
            // _lblCategory
            // 
            this._lblCategory.Location = new System.Drawing.Point(380, 91);
            this._lblCategory.Name = "_lblCategory";
            this._lblCategory.Size = new System.Drawing.Size(90, 22);
            this._lblCategory.TabIndex = 9;
            this._lblCategory.Text = "类别";
            this._lblCategory.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _cboCategory
            // 
            this._cboCategory.FormattingEnabled = true;
            this._cboCategory.Location = new System.Drawing.Point(476, 89);
            this._cboCategory.Name = "_cboCategory";
            this._cboCategory.Size = new System.Drawing.Size(240, 20);
            this._cboCategory.TabIndex = 10;
            // 
            // _lblContactName
            // 
            this._lblContactName.Location = new System.Drawing.Point(740, 91);
            this._lblContactName.Name = "_lblContactName";
            this._lblContactName.Size = new System.Drawing.Size(90, 22);
            this._lblContactName.TabIndex = 11;
            this._lblContactName.Text = "联系人";
            this._lblContactName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _txtContactName
            // 
            this._txtContactName.Location = new System.Drawing.Point(836, 89);
            this._txtContactName.Name = "_txtContactName";
            this._txtContactName.Size = new System.Drawing.Size(240, 21);
            this._txtContactName.TabIndex = 12;
            // 
            // _lblContactPhone
            // 
            this._lblContactPhone.Location = new System.Drawing.Point(20, 131);
            this._lblContactPhone.Name = "_lblContactPhone";
            this._lblContactPhone.Size = new System.Drawing.Size(90, 22);
            this._lblContactPhone.TabIndex = 13;
            this._lblContactPhone.Text = "联系电话";
            this._lblContactPhone.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _txtContactPhone
            // 
            this._txtContactPhone.Location = new System.Drawing.Point(116, 129);
            this._txtContactPhone.Name = "_txtContactPhone";
            this._txtContactPhone.Size = new System.Drawing.Size(240, 21);
            this._txtContactPhone.TabIndex = 14;
            // 
            // _lblRemark
            // 
            this._lblRemark.Location = new System.Drawing.Point(380, 131);
            this._lblRemark.Name = "_lblRemark";
            this._lblRemark.Size = new System.Drawing.Size(90, 22);
            this._lblRemark.TabIndex = 15;
            this._lblRemark.Text = "备注";
            this._lblRemark.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _txtRemark
            // 
            this._txtRemark.Location = new System.Drawing.Point(476, 129);
            this._txtRemark.Name = "_txtRemark";
            this._txtRemark.Size = new System.Drawing.Size(600, 21);
            this._txtRemark.TabIndex = 16;
            // 
            // _chkInTraining
            // 
            this._chkInTraining.AutoSize = true;
            this._chkInTraining.Location = new System.Drawing.Point(980, 53);
            this._chkInTraining.Name = "_chkInTraining";
            this._chkInTraining.Size = new System.Drawing.Size(49, 16);
            this._chkInTraining.TabIndex = 6;
            this._chkInTraining.Text = "在训";
            this._chkInTraining.UseVisualStyleBackColor = true;
            // 
            // _btnNew
            // 
            this._btnNew.Location = new System.Drawing.Point(20, 178);
            this._btnNew.Name = "_btnNew";
            this._btnNew.Size = new System.Drawing.Size(108, 38);
            this._btnNew.TabIndex = 16;
            this._btnNew.Text = "新建";
            this._btnNew.UseVisualStyleBackColor = true;
            // 
            // _btnSave
            // 
            this._btnSave.Location = new System.Drawing.Point(134, 178);
            this._btnSave.Name = "_btnSave";
            this._btnSave.Size = new System.Drawing.Size(108, 38);
            this._btnSave.TabIndex = 17;
            this._btnSave.Text = "保存";
            this._btnSave.UseVisualStyleBackColor = true;
            // 
            // _btnDelete
            // 
            this._btnDelete.Location = new System.Drawing.Point(248, 178);
            this._btnDelete.Name = "_btnDelete";
            this._btnDelete.Size = new System.Drawing.Size(108, 38);
            this._btnDelete.TabIndex = 18;
            this._btnDelete.Text = "删除";
            this._btnDelete.UseVisualStyleBackColor = true;
            // 
            // _btnRefresh
            // 
            this._btnRefresh.Location = new System.Drawing.Point(362, 178);
            this._btnRefresh.Name = "_btnRefresh";
            this._btnRefresh.Size = new System.Drawing.Size(108, 38);
            this._btnRefresh.TabIndex = 19;
            this._btnRefresh.Text = "刷新";
            this._btnRefresh.UseVisualStyleBackColor = true;
            // 
            // _lblTrainStatus
            // 
            this._lblTrainStatus.Location = new System.Drawing.Point(476, 186);
            this._lblTrainStatus.Name = "_lblTrainStatus";
            this._lblTrainStatus.Size = new System.Drawing.Size(80, 22);
            this._lblTrainStatus.TabIndex = 21;
            this._lblTrainStatus.Text = "状态";
            this._lblTrainStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _cboTrainStatus
            // 
            this._cboTrainStatus.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cboTrainStatus.FormattingEnabled = true;
            this._cboTrainStatus.Location = new System.Drawing.Point(562, 184);
            this._cboTrainStatus.Name = "_cboTrainStatus";
            this._cboTrainStatus.Size = new System.Drawing.Size(120, 20);
            this._cboTrainStatus.TabIndex = 22;
            // 
            // _grpList
            // 
            this._grpList.Controls.Add(this._grid);
            this._grpList.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grpList.Location = new System.Drawing.Point(10, 240);
            this._grpList.Name = "_grpList";
            this._grpList.Padding = new System.Windows.Forms.Padding(12);
            this._grpList.Size = new System.Drawing.Size(1164, 510);
            this._grpList.TabIndex = 1;
            this._grpList.TabStop = false;
            this._grpList.Text = "儿童信息列表";
            // 
            // _txtSearchName
            // 
            this._txtSearchName.Location = new System.Drawing.Point(694, 184);
            this._txtSearchName.Name = "_txtSearchName";
            this._txtSearchName.Size = new System.Drawing.Size(160, 21);
            this._txtSearchName.TabIndex = 2;
            // 
            // _btnSearch
            // 
            this._btnSearch.Location = new System.Drawing.Point(860, 178);
            this._btnSearch.Name = "_btnSearch";
            this._btnSearch.Size = new System.Drawing.Size(70, 38);
            this._btnSearch.TabIndex = 3;
            this._btnSearch.Text = "查找";
            this._btnSearch.UseVisualStyleBackColor = true;
            // 
            // _btnTemplate
            // 
            this._btnTemplate.Location = new System.Drawing.Point(936, 178);
            this._btnTemplate.Name = "_btnTemplate";
            this._btnTemplate.Size = new System.Drawing.Size(114, 38);
            this._btnTemplate.TabIndex = 4;
            this._btnTemplate.Text = "模板下载";
            this._btnTemplate.UseVisualStyleBackColor = true;
            // 
            // _btnImport
            // 
            this._btnImport.Location = new System.Drawing.Point(1056, 178);
            this._btnImport.Name = "_btnImport";
            this._btnImport.Size = new System.Drawing.Size(93, 38);
            this._btnImport.TabIndex = 5;
            this._btnImport.Text = "导入";
            this._btnImport.UseVisualStyleBackColor = true;
            // 
            // _grid
            // 
            this._grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(12, 26);
            this._grid.Name = "_grid";
            this._grid.RowHeadersWidth = 51;
            this._grid.RowTemplate.Height = 27;
            this._grid.Size = new System.Drawing.Size(1140, 472);
            this._grid.TabIndex = 0;
            // 
            // ChildProfileManagementForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1184, 760);
            this.Controls.Add(this._grpList);
            this.Controls.Add(this._grpEditor);
            this.Name = "ChildProfileManagementForm";
            this.Padding = new System.Windows.Forms.Padding(10);
            this.Text = "ChildProfileManagementForm";
            this._grpEditor.ResumeLayout(false);
            this._grpEditor.PerformLayout();
            this._grpList.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
