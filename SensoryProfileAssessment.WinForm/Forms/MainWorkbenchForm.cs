using System;
using System.Drawing;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    /// <summary>
    /// The workbench after sign-in: the dashboard summary and one button per screen the signed-in
    /// role may open. Signing out closes it with DialogResult.Retry, which sends Program back to
    /// the sign-in.
    /// </summary>
    public class MainWorkbenchForm : Form
    {
        /// <summary>
        /// The service is created with the form and serves every later summary reload.
        /// </summary>
        private readonly DashboardService _dashboardService = new DashboardService();
        private Label _lblWelcome;
        private Label _lblSummary;
        private FlowLayoutPanel _pnlButtons;

        /// <summary>
        /// Precondition: AppSession.CurrentUser is set, because BuildButtons reads its role flags
        /// with no null check.
        /// </summary>
        public MainWorkbenchForm()
        {
            BuildLayout();
            ConfigureForm();
            // Runs after ConfigureForm so the 9pt form font becomes 10.5pt before the buttons are
            // added.
            UiStyleHelper.ApplyComfortScale(this, 10.5f);
            BuildButtons();
            // A failure here only shows in the summary label, so the workbench still opens.
            LoadSummary();
        }

        private void ConfigureForm()
        {
            Text = "感觉处理能力评估系统 - 工作台";
            ClientSize = new Size(980, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(246, 248, 252);
            Font = new Font("Microsoft YaHei UI", 9F);
        }

        private void BuildLayout()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Color.FromArgb(41, 98, 161) };
            header.Controls.Add(new Label
            {
                Text = "感觉处理能力评估系统",
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(24, 12)
            });
            _lblWelcome = new Label { AutoSize = true, ForeColor = Color.White, Location = new Point(28, 54) };
            header.Controls.Add(_lblWelcome);

            var grpSummary = new GroupBox { Location = new Point(20, 104), Size = new Size(940, 150), BackColor = Color.White };
            UiStyleHelper.ApplyGroupBoxStyle(grpSummary, "工作台概览");
            _lblSummary = new Label { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 6) };
            grpSummary.Controls.Add(_lblSummary);

            var grpFunctions = new GroupBox { Location = new Point(20, 270), Size = new Size(940, 310), BackColor = Color.White };
            UiStyleHelper.ApplyGroupBoxStyle(grpFunctions, "功能菜单");
            _pnlButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8) };
            grpFunctions.Controls.Add(_pnlButtons);

            Controls.Add(grpFunctions);
            Controls.Add(grpSummary);
            Controls.Add(header);
        }

        /// <summary>
        /// Role rules follow the forms and services: organisations and the four template screens
        /// are for the super administrator only (their constructors refuse anyone else), assessor
        /// accounts for both administrator roles, children, evaluations, password and about for
        /// everyone.
        /// </summary>
        private void BuildButtons()
        {
            var user = AppSession.CurrentUser;
            // With no signed-in user this throws and the workbench cannot be built.
            AddButton("机构管理", UiStyleHelper.IconNew(), user.IsSuperAdmin, () => new OrganizationManagementForm());
            AddButton("评估人员管理", UiStyleHelper.IconChild(), user.IsSuperAdmin || user.IsOrgAdmin, () => new AssessorUserManagementForm());
            AddButton("儿童信息管理", UiStyleHelper.IconChild(), true, () => new ChildProfileManagementForm());
            AddButton("评测管理", UiStyleHelper.IconEval(), true, () => new EvaluationManagementForm());
            AddButton("问卷题目管理", UiStyleHelper.IconEval(), user.IsSuperAdmin, () => new SensoryQuestionnaireManagementForm());
            AddButton("姿势模板管理", UiStyleHelper.IconEval(), user.IsSuperAdmin, () => new PostureTemplateManagementForm());
            AddButton("动作运用模板管理", UiStyleHelper.IconEval(), user.IsSuperAdmin, () => new DyspraxiaTemplateManagementForm());
            AddButton("干预建议模板管理", UiStyleHelper.IconEval(), user.IsSuperAdmin, () => new InterventionTemplateManagementForm());
            AddButton("修改密码", UiStyleHelper.IconPassword(), true, () => new ChangePasswordForm());
            AddButton("关于", UiStyleHelper.IconRefresh(), true, () => new AboutForm());

            // Sign-out is added after the role buttons, so it is always the last button and always
            // present.
            var btnSignOut = new Button { Height = 48, Margin = new Padding(8) };
            UiStyleHelper.ApplyActionButtonStyle(btnSignOut, "退出登录", UiStyleHelper.IconDelete(), 200);
            btnSignOut.Click += (s, e) =>
            {
                // The session is cleared before closing, so the sign-in that follows starts with
                // no user.
                AppSession.CurrentUser = null;
                DialogResult = DialogResult.Retry;
            };
            _pnlButtons.Controls.Add(btnSignOut);
        }

        private void AddButton(string text, Image icon, bool visible, Func<Form> createForm)
        {
            // A hidden entry is never added, so the flow panel leaves no gap for it.
            if (!visible)
                return;

            var button = new Button { Height = 48, Margin = new Padding(8) };
            UiStyleHelper.ApplyActionButtonStyle(button, text, icon, 200);
            // The factory runs on every click, so each opening gets a fresh form and its
            // constructor's role check runs again.
            button.Click += (s, e) => OpenDialog(createForm);
            _pnlButtons.Controls.Add(button);
        }

        /// <summary>
        /// A form that refuses to open (its constructor throws) or a database failure is shown as a
        /// message. The summary is reloaded afterwards, since counts and quotas may have changed.
        /// </summary>
        private void OpenDialog(Func<Form> createForm)
        {
            try
            {
                // ShowDialog does not dispose the form when it closes, so the using block does.
                using (var form = createForm())
                {
                    form.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Also runs after a failure, so the summary always reflects the current data.
            LoadSummary();
        }

        private void LoadSummary()
        {
            try
            {
                var summary = _dashboardService.GetSummary(AppSession.CurrentUser);
                // On failure the welcome line keeps its previous text; only the summary label
                // shows the error.
                _lblWelcome.Text = "欢迎，" + summary.UserName + "（" + summary.RoleText + "）";
                _lblSummary.Text =
                    "当前机构：" + summary.OrgName + "\r\n" +
                    "授权名额：" + summary.AuthQuota + "　　机构评测次数：" + summary.OrgEvalCount + "　　本人已评次数：" + summary.UserEvalCount + "\r\n" +
                    "权限范围：" + summary.PermissionText;
            }
            catch (Exception ex)
            {
                _lblSummary.Text = "工作台数据加载失败：" + ex.Message;
            }
        }
    }
}
