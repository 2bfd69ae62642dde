using System.Drawing;
using System.Windows.Forms;

namespace SensoryProfileAssessment.WinForm.Forms
{
    partial class OrganizationManagementForm
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this._layoutRoot = new System.Windows.Forms.TableLayoutPanel();
            this._grpEditor = new System.Windows.Forms.GroupBox();
            this._lblName = new System.Windows.Forms.Label();
            this._txtName = new System.Windows.Forms.TextBox();
            this._lblShortName = new System.Windows.Forms.Label();
            this._txtShortName = new System.Windows.Forms.TextBox();
            this._lblQuota = new System.Windows.Forms.Label();
            this._numQuota = new System.Windows.Forms.NumericUpDown();
            this._lblStatus = new System.Windows.Forms.Label();
            this._cboStatus = new System.Windows.Forms.ComboBox();
            this._lblContact = new System.Windows.Forms.Label();
            this._txtContact = new System.Windows.Forms.TextBox();
            this._lblPhone = new System.Windows.Forms.Label();
            this._txtPhone = new System.Windows.Forms.TextBox();
            this._btnNew = new System.Windows.Forms.Button();
            this._btnSave = new System.Windows.Forms.Button();
            this._btnDelete = new System.Windows.Forms.Button();
            this._btnRefresh = new System.Windows.Forms.Button();
            this._grpList = new System.Windows.Forms.GroupBox();
            this._grid = new System.Windows.Forms.DataGridView();
            this._layoutRoot.SuspendLayout();
            this._grpEditor.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._numQuota)).BeginInit();
            this._grpList.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            this.SuspendLayout();
            // 
            // _layoutRoot
            // 
            this._layoutRoot.ColumnCount = 1;
            this._layoutRoot.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._layoutRoot.Controls.Add(this._grpEditor, 0, 0);
            this._layoutRoot.Controls.Add(this._grpList, 0, 1);
            this._layoutRoot.Dock = System.Windows.Forms.DockStyle.Fill;
            this._layoutRoot.Location = new System.Drawing.Point(10, 10);
            this._layoutRoot.Name = "_layoutRoot";
            this._layoutRoot.RowCount = 2;
            this._layoutRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 202F));
            this._layoutRoot.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._layoutRoot.Size = new System.Drawing.Size(1064, 640);
            this._layoutRoot.TabIndex = 2;
            // 
            // _grpEditor
            // 
            this._grpEditor.Controls.Add(this._lblName);
            this._grpEditor.Controls.Add(this._txtName);
            this._grpEditor.Controls.Add(this._lblShortName);
            this._grpEditor.Controls.Add(this._txtShortName);
            this._grpEditor.Controls.Add(this._lblQuota);
            this._grpEditor.Controls.Add(this._numQuota);
            this._grpEditor.Controls.Add(this._lblStatus);
            this._grpEditor.Controls.Add(this._cboStatus);
            this._grpEditor.Controls.Add(this._lblContact);
            this._grpEditor.Controls.Add(this._txtContact);
            this._grpEditor.Controls.Add(this._lblPhone);
            this._grpEditor.Controls.Add(this._txtPhone);
            this._grpEditor.Controls.Add(this._btnNew);
            this._grpEditor.Controls.Add(this._btnSave);
            this._grpEditor.Controls.Add(this._btnDelete);
            this._grpEditor.Controls.Add(this._btnRefresh);
            this._grpEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grpEditor.Location = new System.Drawing.Point(0, 0);
            this._grpEditor.Margin = new System.Windows.Forms.Padding(0);
            this._grpEditor.Name = "_grpEditor";
            this._grpEditor.Padding = new System.Windows.Forms.Padding(12, 12, 12, 12);
            this._grpEditor.Size = new System.Drawing.Size(1064, 202);
            this._grpEditor.TabIndex = 0;
            this._grpEditor.TabStop = false;
            this._grpEditor.Text = "机构编辑区";
            // 
            // _lblName
            // 
            this._lblName.Location = new System.Drawing.Point(24, 52);
            this._lblName.Name = "_lblName";
            this._lblName.Size = new System.Drawing.Size(90, 24);
            this._lblName.TabIndex = 0;
            this._lblName.Text = "机构名称";
            this._lblName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _txtName
            // 
            this._txtName.Location = new System.Drawing.Point(120, 50);
            this._txtName.Name = "_txtName";
            this._txtName.Size = new System.Drawing.Size(230, 21);
            this._txtName.TabIndex = 1;
            // 
            // _lblShortName
            // 
            this._lblShortName.Location = new System.Drawing.Point(360, 52);
            this._lblShortName.Name = "_lblShortName";
            this._lblShortName.Size = new System.Drawing.Size(90, 24);
            this._lblShortName.TabIndex = 2;
            this._lblShortName.Text = "机构简称";
            this._lblShortName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _txtShortName
            // 
            this._txtShortName.Location = new System.Drawing.Point(456, 50);
            this._txtShortName.Name = "_txtShortName";
            this._txtShortName.Size = new System.Drawing.Size(230, 21);
            this._txtShortName.TabIndex = 3;
            // 
            // _lblQuota
            // 
            this._lblQuota.Location = new System.Drawing.Point(696, 52);
            this._lblQuota.Name = "_lblQuota";
            this._lblQuota.Size = new System.Drawing.Size(90, 24);
            this._lblQuota.TabIndex = 4;
            this._lblQuota.Text = "授权数";
            this._lblQuota.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _numQuota
            // 
            this._numQuota.Location = new System.Drawing.Point(792, 50);
            this._numQuota.Name = "_numQuota";
            this._numQuota.Size = new System.Drawing.Size(230, 21);
            this._numQuota.TabIndex = 5;
            // 
            // _lblStatus
            // 
            this._lblStatus.Location = new System.Drawing.Point(24, 94);
            this._lblStatus.Name = "_lblStatus";
            this._lblStatus.Size = new System.Drawing.Size(90, 24);
            this._lblStatus.TabIndex = 6;
            this._lblStatus.Text = "状态";
            this._lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _cboStatus
            // 
            this._cboStatus.FormattingEnabled = true;
            this._cboStatus.Location = new System.Drawing.Point(120, 92);
            this._cboStatus.Name = "_cboStatus";
            this._cboStatus.Size = new System.Drawing.Size(230, 20);
            this._cboStatus.TabIndex = 7;
            // 
            // _lblContact
            // 
            this._lblContact.Location = new System.Drawing.Point(360, 94);
            this._lblContact.Name = "_lblContact";
            this._lblContact.Size = new System.Drawing.Size(90, 24);
            this._lblContact.TabIndex = 8;
            this._lblContact.Text = "联系人";
            this._lblContact.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _txtContact
            // 
            this._txtContact.Location = new System.Drawing.Point(456, 92);
            this._txtContact.Name = "_txtContact";
            this._txtContact.Size = new System.Drawing.Size(230, 21);
            this._txtContact.TabIndex = 9;
            // 
            // _lblPhone
            // 
            this._lblPhone.Location = new System.Drawing.Point(696, 94);
            this._lblPhone.Name = "_lblPhone";
            this._lblPhone.Size = new System.Drawing.Size(90, 24);
            this._lblPhone.TabIndex = 10;
            this._lblPhone.Text = "联系电话";
            this._lblPhone.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _txtPhone
            // 
            this._txtPhone.Location = new System.Drawing.Point(792, 92);
            this._txtPhone.Name = "_txtPhone";
            this._txtPhone.Size = new System.Drawing.Size(230, 21);
            this._txtPhone.TabIndex = 11;
            // 
            // _btnNew
            // 
            this._btnNew.Location = new System.Drawing.Point(24, 146);
            this._btnNew.Name = "_btnNew";
            this._btnNew.Size = new System.Drawing.Size(108, 42);
            this._btnNew.TabIndex = 12;
            this._btnNew.Text = "新建";
            this._btnNew.UseVisualStyleBackColor = true;
            // 
            // _btnSave
            // 
            this._btnSave.Location = new System.Drawing.Point(138, 146);
            this._btnSave.Name = "_btnSave";
            this._btnSave.Size = new System.Drawing.Size(108, 42);
            this._btnSave.TabIndex = 13;
            this._btnSave.Text = "保存";
            this._btnSave.UseVisualStyleBackColor = true;
            // 
            // _btnDelete
            // 
            this._btnDelete.Location = new System.Drawing.Point(252, 146);
            this._btnDelete.Name = "_btnDelete";
            this._btnDelete.Size = new System.Drawing.Size(108, 42);
            this._btnDelete.TabIndex = 14;
            this._btnDelete.Text = "删除";
            this._btnDelete.UseVisualStyleBackColor = true;
            // 
            // _btnRefresh
            // 
            this._btnRefresh.Location = new System.Drawing.Point(366, 146);
            this._btnRefresh.Name = "_btnRefresh";
            this._btnRefresh.Size = new System.Drawing.Size(108, 42);
            this._btnRefresh.TabIndex = 15;
            this._btnRefresh.Text = "刷新";
            this._btnRefresh.UseVisualStyleBackColor = true;
            // 
            // _grpList
            // 
            this._grpList.Controls.Add(this._grid);
            this._grpList.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grpList.Location = new System.Drawing.Point(0, 202);
            this._grpList.Margin = new System.Windows.Forms.Padding(0);
            this._grpList.Name = "_grpList";
            this._grpList.Padding = new System.Windows.Forms.Padding(12, 12, 12, 12);
            this._grpList.Size = new System.Drawing.Size(1064, 438);
            this._grpList.TabIndex = 1;
            this._grpList.TabStop = false;
            this._grpList.Text = "机构列表";
            // 
            // _grid
            // 
            this._grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(12, 26);
            this._grid.Name = "_grid";
            this._grid.RowHeadersWidth = 51;
            this._grid.RowTemplate.Height = 27;
            this._grid.Size = new System.Drawing.Size(1040, 400);
            this._grid.TabIndex = 0;
            // 
            // OrganizationManagementForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1084, 660);
            this.Controls.Add(this._layoutRoot);
            this.Name = "OrganizationManagementForm";
            this.Padding = new System.Windows.Forms.Padding(10);
            this.Text = "OrganizationManagementForm";
            this._layoutRoot.ResumeLayout(false);
            this._grpEditor.ResumeLayout(false);
            this._grpEditor.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._numQuota)).EndInit();
            this._grpList.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox _grpEditor;
        private System.Windows.Forms.Label _lblName;
        private System.Windows.Forms.TextBox _txtName;
        private System.Windows.Forms.Label _lblShortName;
        private System.Windows.Forms.TextBox _txtShortName;
        private System.Windows.Forms.Label _lblQuota;
        private System.Windows.Forms.NumericUpDown _numQuota;
        private System.Windows.Forms.Label _lblStatus;
        private System.Windows.Forms.ComboBox _cboStatus;
        private System.Windows.Forms.Label _lblContact;
        private System.Windows.Forms.TextBox _txtContact;
        private System.Windows.Forms.Label _lblPhone;
        private System.Windows.Forms.TextBox _txtPhone;
        private System.Windows.Forms.Button _btnNew;
        private System.Windows.Forms.Button _btnSave;
        private System.Windows.Forms.Button _btnDelete;
        private System.Windows.Forms.Button _btnRefresh;
        private System.Windows.Forms.TableLayoutPanel _layoutRoot;
        private System.Windows.Forms.GroupBox _grpList;
        private System.Windows.Forms.DataGridView _grid;
    }
}
