/*
 * Builds a fixed-size About dialog. InitializeComponent creates a white panel holding title,
 * version and detail labels; ConfigureForm then sets the window properties, and ConfigureRuntimeUi
 * overwrites the placeholder version and detail text.
 */
using SensoryProfileAssessment.WinForm.Helpers;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SensoryProfileAssessment.WinForm.Forms
{
    public class AboutForm : Form
    {
        private IContainer components;
        private Panel _panel;
        private Label _lblTitle;
        private Label _lblVersion;
        private Label _lblDetail;

        public AboutForm()
        {
            InitializeComponent();
            ConfigureForm();
            // Must run after InitializeComponent because it writes to labels created there. A
            // blank or whitespace assembly version is shown as fallback text.
            ConfigureRuntimeUi();
        }

        private void ConfigureForm()
        {
            Text = "关于";
            ClientSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
        }

        private void ConfigureRuntimeUi()
        {
            var version = string.IsNullOrWhiteSpace(ApplicationVersionHelper.GetAssemblyVersion()) ? "未知" : ApplicationVersionHelper.GetAssemblyVersion().Trim();
            _lblVersion.Text = "当前版本：" + version;
            _lblDetail.Text =
                "本系统用于机构端的儿童感觉处理能力评估、问卷录入、结果管理与业务运维。\r\n\r\n" +
                "当前版本已完成登录、机构管理、评估人员管理、儿童基本信息管理，以及主工作台框架。";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _panel = new Panel();
            _lblTitle = new Label();
            _lblVersion = new Label();
            _lblDetail = new Label();
            _panel.SuspendLayout();
            SuspendLayout();
            // 
            // _panel
            // 
            _panel.Controls.Add(_lblTitle);
            _panel.Controls.Add(_lblVersion);
            _panel.Controls.Add(_lblDetail);
            _panel.Dock = DockStyle.Fill;
            _panel.Padding = new Padding(28);
            _panel.BackColor = Color.White;
            // 
            // _lblTitle
            // 
            _lblTitle.Text = "感觉处理能力评估系统";
            _lblTitle.AutoSize = true;
            _lblTitle.Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold);
            _lblTitle.ForeColor = Color.FromArgb(31, 41, 55);
            _lblTitle.Location = new Point(24, 24);
            // 
            // _lblVersion
            // 
            _lblVersion.Text = "版本：WinForm 工作台预览版";
            _lblVersion.AutoSize = true;
            _lblVersion.Font = new Font("Microsoft YaHei UI", 10F);
            _lblVersion.ForeColor = Color.FromArgb(94, 109, 132);
            _lblVersion.Location = new Point(26, 72);
            // 
            // _lblDetail
            // 
            _lblDetail.AutoSize = false;
            _lblDetail.Width = 520;
            _lblDetail.Height = 180;
            _lblDetail.Font = new Font("Microsoft YaHei UI", 10F);
            _lblDetail.ForeColor = Color.FromArgb(55, 65, 81);
            _lblDetail.Location = new Point(26, 116);
            // 
            // AboutForm
            // 
            Controls.Add(_panel);
            _panel.ResumeLayout(false);
            _panel.PerformLayout();
            ResumeLayout(false);
        }
    }
}
