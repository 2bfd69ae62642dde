using System.Windows.Forms;

namespace SensoryProfileAssessment.WinForm.Forms
{
    partial class ChangePasswordForm
    {
        private System.ComponentModel.IContainer components = null;
        private GroupBox _grpEditor;
        private Label _lblOldPassword;
        private TextBox _txtOldPassword;
        private Label _lblNewPassword;
        private TextBox _txtNewPassword;
        private Label _lblConfirmPassword;
        private TextBox _txtConfirmPassword;
        private Button _btnSave;
        private Label _lblTip;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._grpEditor = new System.Windows.Forms.GroupBox();
            this._lblOldPassword = new System.Windows.Forms.Label();
            this._txtOldPassword = new System.Windows.Forms.TextBox();
            this._lblNewPassword = new System.Windows.Forms.Label();
            this._txtNewPassword = new System.Windows.Forms.TextBox();
            this._lblConfirmPassword = new System.Windows.Forms.Label();
            this._txtConfirmPassword = new System.Windows.Forms.TextBox();
            this._btnSave = new System.Windows.Forms.Button();
            this._lblTip = new System.Windows.Forms.Label();
            this._grpEditor.SuspendLayout();
            this.SuspendLayout();
            this._grpEditor.Controls.Add(this._lblOldPassword);
            this._grpEditor.Controls.Add(this._txtOldPassword);
            this._grpEditor.Controls.Add(this._lblNewPassword);
            this._grpEditor.Controls.Add(this._txtNewPassword);
            this._grpEditor.Controls.Add(this._lblConfirmPassword);
            this._grpEditor.Controls.Add(this._txtConfirmPassword);
            this._grpEditor.Controls.Add(this._btnSave);
            this._grpEditor.Controls.Add(this._lblTip);
            this._grpEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grpEditor.Location = new System.Drawing.Point(10, 10);
            this._grpEditor.Name = "_grpEditor";
            this._grpEditor.Padding = new System.Windows.Forms.Padding(12);
            this._grpEditor.Size = new System.Drawing.Size(524, 321);
            this._grpEditor.TabIndex = 0;
            this._grpEditor.TabStop = false;
            this._grpEditor.Text = "密码编辑区";
            this._lblOldPassword.ForeColor = System.Drawing.Color.FromArgb(61, 73, 92);
            this._lblOldPassword.Location = new System.Drawing.Point(44, 56);
            this._lblOldPassword.Name = "_lblOldPassword";
            this._lblOldPassword.Size = new System.Drawing.Size(96, 24);
            this._lblOldPassword.TabIndex = 0;
            this._lblOldPassword.Text = "原密码";
            this._lblOldPassword.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._txtOldPassword.Location = new System.Drawing.Point(146, 54);
            this._txtOldPassword.Name = "_txtOldPassword";
            this._txtOldPassword.Size = new System.Drawing.Size(330, 27);
            this._txtOldPassword.TabIndex = 1;
            this._lblNewPassword.ForeColor = System.Drawing.Color.FromArgb(61, 73, 92);
            this._lblNewPassword.Location = new System.Drawing.Point(44, 100);
            this._lblNewPassword.Name = "_lblNewPassword";
            this._lblNewPassword.Size = new System.Drawing.Size(96, 24);
            this._lblNewPassword.TabIndex = 2;
            this._lblNewPassword.Text = "新密码";
            this._lblNewPassword.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._txtNewPassword.Location = new System.Drawing.Point(146, 98);
            this._txtNewPassword.Name = "_txtNewPassword";
            this._txtNewPassword.Size = new System.Drawing.Size(330, 27);
            this._txtNewPassword.TabIndex = 3;
            this._lblConfirmPassword.ForeColor = System.Drawing.Color.FromArgb(61, 73, 92);
            this._lblConfirmPassword.Location = new System.Drawing.Point(44, 144);
            this._lblConfirmPassword.Name = "_lblConfirmPassword";
            this._lblConfirmPassword.Size = new System.Drawing.Size(96, 24);
            this._lblConfirmPassword.TabIndex = 4;
            this._lblConfirmPassword.Text = "确认密码";
            this._lblConfirmPassword.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._txtConfirmPassword.Location = new System.Drawing.Point(146, 142);
            this._txtConfirmPassword.Name = "_txtConfirmPassword";
            this._txtConfirmPassword.Size = new System.Drawing.Size(330, 27);
            this._txtConfirmPassword.TabIndex = 5;
            this._btnSave.Location = new System.Drawing.Point(146, 190);
            this._btnSave.Name = "_btnSave";
            this._btnSave.Size = new System.Drawing.Size(128, 34);
            this._btnSave.TabIndex = 6;
            this._btnSave.Text = "保存密码";
            this._btnSave.UseVisualStyleBackColor = true;
            this._lblTip.ForeColor = System.Drawing.Color.DimGray;
            this._lblTip.Location = new System.Drawing.Point(44, 238);
            this._lblTip.Name = "_lblTip";
            this._lblTip.Size = new System.Drawing.Size(432, 44);
            this._lblTip.TabIndex = 7;
            this._lblTip.Text = "建议使用不少于 6 位的复杂密码。";
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(544, 341);
            this.Controls.Add(this._grpEditor);
            this.Name = "ChangePasswordForm";
            this.Padding = new System.Windows.Forms.Padding(10);
            this.Text = "ChangePasswordForm";
            this._grpEditor.ResumeLayout(false);
            this._grpEditor.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
