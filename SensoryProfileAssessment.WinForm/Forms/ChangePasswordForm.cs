/*
 * Runs the password-change dialog. The constructor builds the designer controls, then applies
 * window settings and runtime styling. The save button's click handler first checks that the new
 * password was typed the same way twice, then passes the session's current user and the old and
 * new passwords to AuthService.ChangePassword. The tip label shows the outcome in green on success
 * and red on failure, and the three boxes are cleared only after success.
 */
using System.Drawing;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    public partial class ChangePasswordForm : Form
    {
        private readonly AuthService _authService = new AuthService();
        private readonly ToolTip _toolTip = new ToolTip();

        public ChangePasswordForm()
        {
            InitializeComponent();
            // Adding the tooltip to components lets the designer's Dispose release it along with
            // the form.
            components.Add(_toolTip);
            ConfigureForm();
            ConfigureRuntimeUi();
            UiStyleHelper.ApplyComfortScale(this, 10.5F);
        }

        private void ConfigureForm()
        {
            Text = "修改密码";
            Width = 560;
            Height = 340;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
        }

        /// <summary>
        /// 设置密码修改界面的稳定辅助提示，统一密码规则文案。
        /// </summary>
        private void ConfigureRuntimeUi()
        {
            UiStyleHelper.ApplyGroupBoxStyle(_grpEditor, "密码编辑区");
            _txtOldPassword.PasswordChar = '*';
            _txtNewPassword.PasswordChar = '*';
            _txtConfirmPassword.PasswordChar = '*';
            UiStyleHelper.ApplyCueBanner(_txtOldPassword, "请输入当前登录密码");
            UiStyleHelper.ApplyCueBanner(_txtNewPassword, "请输入新的登录密码（至少8位）");
            UiStyleHelper.ApplyCueBanner(_txtConfirmPassword, "请再次输入新密码");
            UiStyleHelper.ApplyToolTip(_toolTip, _txtNewPassword, PasswordPolicy.BuildRequirementMessage("密码"));
            UiStyleHelper.ApplyActionButtonStyle(_btnSave, "保存密码", UiStyleHelper.IconPassword(), 128);
            _btnSave.Click += (sender, args) => SavePassword();
            _lblTip.ForeColor = Color.DimGray;
            // Replaces the designer's tip text with the shared password policy message, the same
            // one shown in the new-password tooltip.
            _lblTip.Text = PasswordPolicy.BuildRequirementMessage("密码");
        }

        private void SavePassword()
        {
            // The match check runs locally first, so the service is never called when the two
            // entries differ.
            if (_txtNewPassword.Text != _txtConfirmPassword.Text)
            {
                _lblTip.ForeColor = Color.Firebrick;
                _lblTip.Text = "两次输入的新密码不一致。";
                return;
            }

            var result = _authService.ChangePassword(AppSession.CurrentUser, _txtOldPassword.Text, _txtNewPassword.Text);
            _lblTip.ForeColor = result.Success ? Color.SeaGreen : Color.Firebrick;
            _lblTip.Text = result.Message;
            // On failure the fields keep their contents so the user can correct them.
            if (!result.Success)
                return;

            _txtOldPassword.Clear();
            _txtNewPassword.Clear();
            _txtConfirmPassword.Clear();
        }
    }
}
