/*
 * Displays a centred window holding a white card with an information icon, a bold title and a
 * fixed-size description label. Construction builds the controls, then sets the form size, colour
 * and font, then writes the title and description; the parameterless constructor passes built-in
 * default text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SensoryProfileAssessment.WinForm.Forms
{
    public class FeaturePlaceholderForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Panel _card;
        private PictureBox _icon;
        private Label _lblTitle;
        private Label _lblDesc;
        public FeaturePlaceholderForm()
            : this("功能开发中", "该功能正在开发中，敬请期待。")
        {
        }

        public FeaturePlaceholderForm(string title, string description)
        {
            // Must run first: ConfigureRuntimeUi writes into the label and picture-box fields,
            // which stay null until this creates them.
            InitializeComponent();
            ConfigureForm();
            ConfigureRuntimeUi(title, description);
        }

        private void ConfigureForm()
        {
            ClientSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(246, 248, 252);
            Font = new Font("Microsoft YaHei UI", 9F);
        }

        private void ConfigureRuntimeUi(string title, string description)
        {
            Text = title;
            _lblTitle.Text = title;
            _lblDesc.Text = description;
            // The picture box uses AutoSize, so it takes the bitmap's own size.
            _icon.Image = SystemIcons.Information.ToBitmap();
        }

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
            this._card = new System.Windows.Forms.Panel();
            this._icon = new System.Windows.Forms.PictureBox();
            this._lblTitle = new System.Windows.Forms.Label();
            this._lblDesc = new System.Windows.Forms.Label();
            this._card.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._icon)).BeginInit();
            this.SuspendLayout();
            //
            // Card
            //
            this._card.Dock = DockStyle.Fill;
            this._card.Padding = new Padding(32);
            this._card.BackColor = Color.White;
            this._card.Controls.Add(this._icon);
            this._card.Controls.Add(this._lblTitle);
            this._card.Controls.Add(this._lblDesc);
            //
            // Icon
            //
            this._icon.SizeMode = PictureBoxSizeMode.AutoSize;
            this._icon.Location = new Point(32, 32);
            //
            // Title
            //
            this._lblTitle.Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold);
            this._lblTitle.ForeColor = Color.FromArgb(31, 41, 55);
            this._lblTitle.AutoSize = true;
            this._lblTitle.Location = new Point(32, 88);
            //
            // Description
            //
            this._lblDesc.Font = new Font("Microsoft YaHei UI", 10F);
            this._lblDesc.ForeColor = Color.FromArgb(94, 109, 132);
            this._lblDesc.AutoSize = false;
            this._lblDesc.Width = 680;
            this._lblDesc.Height = 120;
            this._lblDesc.Location = new Point(32, 136);
            //
            // Form host
            //
            this.Controls.Add(this._card);
            this._card.ResumeLayout(false);
            this._card.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._icon)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
