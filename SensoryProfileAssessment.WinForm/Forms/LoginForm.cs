using System;
using System.Drawing;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    /// <summary>
    /// Sign-in by mobile number and password. On success AppSession.CurrentUser is set and the
    /// dialog closes with OK; the service's failure message is shown below the buttons.
    /// </summary>
    public class LoginForm : Form
    {
        /// <summary>
        /// Each dialog gets its own service instance, created with the form.
        /// </summary>
        private readonly AuthService _authService = new AuthService();
        private TextBox _txtMobile;
        private TextBox _txtPassword;
        private Button _btnLogin;
        private Button _btnExit;
        private Label _lblMessage;

        public LoginForm()
        {
            // BuildLayout must run first: ConfigureForm assigns AcceptButton and CancelButton from
            // the buttons it creates, and they would be null otherwise.
            BuildLayout();
            ConfigureForm();
            // Runs after ConfigureForm so the 9pt font set there is raised to 10.5pt instead of
            // overriding it.
            UiStyleHelper.ApplyComfortScale(this, 10.5f);
        }

        private void ConfigureForm()
        {
            Text = "登录 - 感觉处理能力评估系统";
            ClientSize = new Size(460, 330);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
            // Enter signs in and Esc cancels, through the same handlers as the buttons.
            AcceptButton = _btnLogin;
            CancelButton = _btnExit;
        }

        private void BuildLayout()
        {
            var lblTitle = new Label
            {
                Text = "感觉处理能力评估系统",
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold),
                ForeColor = Color.FromArgb(31, 41, 55),
                Location = new Point(40, 28)
            };
            var lblMobile = new Label { Text = "手机号", Location = new Point(40, 94), Size = new Size(70, 24), TextAlign = ContentAlignment.MiddleRight };
            _txtMobile = new TextBox { Location = new Point(120, 92), Size = new Size(280, 27) };
            var lblPassword = new Label { Text = "密码", Location = new Point(40, 138), Size = new Size(70, 24), TextAlign = ContentAlignment.MiddleRight };
            _txtPassword = new TextBox { Location = new Point(120, 136), Size = new Size(280, 27), PasswordChar = '*' };
            _btnLogin = new Button { Location = new Point(120, 184), Size = new Size(130, 36) };
            _btnExit = new Button { Location = new Point(270, 184), Size = new Size(130, 36) };
            _lblMessage = new Label { Location = new Point(40, 234), Size = new Size(380, 72), ForeColor = Color.Firebrick };

            UiStyleHelper.ApplyCueBanner(_txtMobile, "请输入登录手机号");
            UiStyleHelper.ApplyCueBanner(_txtPassword, "请输入登录密码");
            UiStyleHelper.ApplyActionButtonStyle(_btnLogin, "登录", UiStyleHelper.IconUnlock(), 130);
            UiStyleHelper.ApplyActionButtonStyle(_btnExit, "退出", UiStyleHelper.IconDelete(), 130);
            _btnLogin.Click += (s, e) => Login();
            // Setting DialogResult closes the modal dialog with that result.
            _btnExit.Click += (s, e) => DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { lblTitle, lblMobile, _txtMobile, lblPassword, _txtPassword, _btnLogin, _btnExit, _lblMessage });
        }

        private void Login()
        {
            try
            {
                var result = _authService.Login(_txtMobile.Text, _txtPassword.Text);
                if (!result.Success)
                {
                    // The mobile number is kept, and the password is selected so the next typing
                    // replaces it.
                    _lblMessage.Text = result.Message;
                    _txtPassword.SelectAll();
                    _txtPassword.Focus();
                    return;
                }

                // Set before DialogResult, so the session is filled by the time the caller sees
                // OK.
                AppSession.CurrentUser = result.Data;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Any exception from the service ends up here, and the dialog stays open for
                // another try.
                _lblMessage.Text = "登录失败，无法连接数据库：" + ex.Message;
            }
        }
    }
}
