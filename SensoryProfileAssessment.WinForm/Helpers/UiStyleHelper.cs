using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SensoryProfileAssessment.WinForm.Helpers
{
    /// <summary>
    /// Shared look of the forms: fonts, group boxes, action buttons, grids, cue texts and the
    /// small button icons, which are drawn in code so no image files are needed.
    /// </summary>
    public static class UiStyleHelper
    {
        private static readonly Color TitleColor = Color.FromArgb(31, 41, 55);
        private static readonly Color AccentColor = Color.FromArgb(41, 98, 161);
        private static readonly Color BorderColor = Color.FromArgb(203, 213, 225);

        /// <summary>
        /// Raises the form's own font to the given size. Controls that inherit the font follow;
        /// controls with a font of their own (titles) keep it.
        /// </summary>
        public static void ApplyComfortScale(Control root, float fontSize)
        {
            // Only the size changes, for example 9pt Microsoft YaHei UI becomes 10.5pt with the
            // same family and style. Call it after the form's Font is set, or that later
            // assignment replaces this one.
            root.Font = new Font(root.Font.FontFamily, fontSize, root.Font.Style);
        }

        public static void ApplyGroupBoxStyle(GroupBox groupBox, string title)
        {
            groupBox.Text = title;
            groupBox.ForeColor = TitleColor;
        }

        public static void ApplyActionButtonStyle(Button button, string text, Image icon, int width)
        {
            button.Text = text;
            button.Image = icon;
            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.Width = width;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = BorderColor;
            button.BackColor = Color.White;
            button.ForeColor = TitleColor;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Shows a grey hint inside an empty text box. A label over the box is used instead of the
        /// Win32 EM_SETCUEBANNER message, so it also works under Mono and never touches Text.
        /// </summary>
        public static void ApplyCueBanner(TextBox textBox, string cueText)
        {
            var cue = new Label
            {
                Text = cueText,
                Dock = DockStyle.Fill,
                ForeColor = Color.DarkGray,
                BackColor = textBox.BackColor,
                TextAlign = textBox.Multiline ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft,
                Cursor = Cursors.IBeam
            };
            // The label covers the whole box and takes its clicks, so it passes focus on to the
            // box.
            cue.Click += (s, e) => textBox.Focus();
            EventHandler update = (s, e) => cue.Visible = textBox.TextLength == 0 && !textBox.Focused;
            // TextChanged also fires when code sets Text, so a filled-in value hides the hint.
            textBox.TextChanged += update;
            textBox.Enter += update;
            textBox.Leave += update;
            textBox.Controls.Add(cue);
            // No event fires for the starting state, so it is set once here.
            update(textBox, EventArgs.Empty);
        }

        public static void ApplyToolTip(ToolTip toolTip, Control control, string text)
        {
            // ShowAlways applies to the whole ToolTip, so every control sharing it shows its tip
            // even while the form is inactive.
            toolTip.ShowAlways = true;
            toolTip.SetToolTip(control, text);
        }

        public static void StyleGrid(DataGridView grid)
        {
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.GridColor = BorderColor;
            // While header visual styles are on, the header colours below are ignored.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = TitleColor;
            grid.ColumnHeadersHeight = 32;
            grid.RowTemplate.Height = 28;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
            grid.DefaultCellStyle.SelectionForeColor = TitleColor;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
        }

        public static Image IconNew()
        {
            return DrawIcon(g =>
            {
                g.DrawLine(IconPen(Color.SeaGreen), 8, 3, 8, 13);
                g.DrawLine(IconPen(Color.SeaGreen), 3, 8, 13, 8);
            });
        }

        public static Image IconSave()
        {
            return DrawIcon(g =>
            {
                g.DrawRectangle(IconPen(AccentColor), 2, 2, 12, 12);
                g.FillRectangle(new SolidBrush(AccentColor), 5, 2, 6, 4);
            });
        }

        public static Image IconDelete()
        {
            return DrawIcon(g =>
            {
                g.DrawLine(IconPen(Color.Firebrick), 4, 4, 12, 12);
                g.DrawLine(IconPen(Color.Firebrick), 12, 4, 4, 12);
            });
        }

        public static Image IconRefresh()
        {
            return DrawIcon(g =>
            {
                // The 280° arc leaves an 80° gap at the top, and the arrowhead sits at the arc's
                // start near 300°.
                g.DrawArc(IconPen(AccentColor), 3, 3, 10, 10, 300, 280);
                g.FillPolygon(new SolidBrush(AccentColor), new[] { new Point(10, 1), new Point(14, 5), new Point(9, 6) });
            });
        }

        public static Image IconEval()
        {
            return DrawIcon(g => g.DrawLines(IconPen(Color.SeaGreen), new[] { new Point(3, 8), new Point(7, 12), new Point(13, 4) }));
        }

        public static Image IconChild()
        {
            return DrawIcon(g =>
            {
                g.FillEllipse(new SolidBrush(AccentColor), 5, 1, 6, 6);
                // The upper half of a circle, spanning y 8 to 14, forms the shoulders under the
                // head ellipse.
                g.FillPie(new SolidBrush(AccentColor), 2, 8, 12, 12, 180, 180);
            });
        }

        public static Image IconPassword()
        {
            return DrawIcon(g =>
            {
                g.DrawEllipse(IconPen(Color.DarkGoldenrod), 1, 5, 6, 6);
                g.DrawLine(IconPen(Color.DarkGoldenrod), 7, 8, 14, 8);
                g.DrawLine(IconPen(Color.DarkGoldenrod), 12, 8, 12, 11);
            });
        }

        public static Image IconUnlock()
        {
            return DrawIcon(g =>
            {
                g.DrawArc(IconPen(Color.DarkGoldenrod), 6, 1, 7, 8, 180, 180);
                g.FillRectangle(new SolidBrush(Color.DarkGoldenrod), 2, 7, 9, 7);
            });
        }

        /// <summary>
        /// Two pixels wide so the strokes stay visible on a 16-pixel icon.
        /// </summary>
        private static Pen IconPen(Color color)
        {
            return new Pen(color, 2F);
        }

        private static Image DrawIcon(Action<Graphics> draw)
        {
            // All icon coordinates are laid out for this 16x16 canvas, so shapes beyond 0–15 are
            // clipped.
            var bitmap = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                draw(g);
            }

            // Each call returns a new bitmap; the button it is assigned to holds it from then on.
            return bitmap;
        }
    }
}
