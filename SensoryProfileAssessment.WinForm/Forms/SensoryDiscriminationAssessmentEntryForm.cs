/*
 * Builds a window for entering one evaluation's sensory discrimination answers, saving them as a
 * draft or submitting them, and showing, exporting and sharing the result. The constructor creates
 * the controls, styles them and wires the buttons. It then loads the questions sorted by
 * SortOrder, builds one label and one five-option combo box per question, and selects any saved
 * answers. Three dictionaries keyed by QuestionId tie each question to its combo box, its label
 * and its 1-based display number, and the collection, relayout and unanswered-question code read
 * them. Every service call passes the session's current user and the evaluation's EvalId, and the
 * parent QR button text is refreshed after saving, submitting, exporting and the QR action itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.WinForm.Helpers;
using SensoryProfileAssessment.WinForm.Session;

namespace SensoryProfileAssessment.WinForm.Forms
{
    public class SensoryDiscriminationAssessmentEntryForm : Form
    {
        /// <summary>
        /// Observe mode set on every answer item that CollectAnswers builds; the form offers no
        /// other mode.
        /// </summary>
        private const string ModeVisual = "V";
        /// <summary>
        /// The five choices shown for each question. A choice's index plus one is the stored answer
        /// value, so index 0 stores 1 and index 4 stores 5, and saved values are mapped back to
        /// indexes the same way.
        /// </summary>
        private static readonly string[] ScoreOptions =
        {
            "1分+从不（表现稳定）",
            "2分+偶尔（提醒可完成）",
            "3分+有时（表现不稳定）",
            "4分+经常（已影响活动）",
            "5分+总是（需大量帮助）"
        };

        private readonly EvaluationRecord _evaluation;
        private readonly SensoryDiscriminationAssessmentService _service = new SensoryDiscriminationAssessmentService();
        private readonly List<SensoryDiscriminationQuestion> _questions = new List<SensoryDiscriminationQuestion>();
        /// <summary>
        /// Combo box for each question, keyed by QuestionId; BuildQuestionEditors clears and
        /// rebuilds it.
        /// </summary>
        private readonly Dictionary<int, ComboBox> _answerEditors = new Dictionary<int, ComboBox>();
        /// <summary>
        /// QuestionId to 1-based position in the SortOrder-sorted list, used for the number shown
        /// in each label and in the unanswered-question message.
        /// </summary>
        private readonly Dictionary<int, int> _displayOrderMap = new Dictionary<int, int>();
        /// <summary>
        /// Question label for each QuestionId, kept so RelayoutQuestionEditors can resize labels to
        /// the panel width.
        /// </summary>
        private readonly Dictionary<int, Label> _questionLabels = new Dictionary<int, Label>();

        private GroupBox _grpBasic;
        private GroupBox _grpQuestions;
        private GroupBox _grpResult;
        private GroupBox _grpActions;
        private Label _lblEvalIdValue;
        private Label _lblChildValue;
        private Label _lblEvalTimeValue;
        private Label _lblAssessorValue;
        private Panel _pnlQuestions;
        private TextBox _txtResult;
        private Button _btnSaveDraft;
        private Button _btnSubmit;
        private Button _btnViewResult;
        private Button _btnExport;
        private Button _btnParentQr;
        private Button _btnClose;

        private TableLayoutPanel _layoutRoot;
        private Panel _pnlMain;
        private TableLayoutPanel _layoutMain;
        private TableLayoutPanel _layoutRight;
        private TableLayoutPanel _layoutLeft;
        private TableLayoutPanel _pnlActionButtons;

        public SensoryDiscriminationAssessmentEntryForm(EvaluationRecord evaluation)
        {
            // A null evaluation is rejected at once because every load, save, export and QR call
            // uses its EvalId.
            _evaluation = evaluation ?? throw new ArgumentNullException(nameof(evaluation));

            // Order matters: the controls must exist before ConfigureRuntimeUi styles them and
            // attaches handlers, and the question editors are built only after ConfigureForm and
            // ApplyComfortScale have run, so their text is measured with the form's font as it
            // stands by then.
            BuildLayout();
            ConfigureForm();
            ConfigureRuntimeUi();
            UiStyleHelper.ApplyComfortScale(this, 10.5f);

            // LoadResult runs without showMessage here, so a missing result only fills the result
            // box with a prompt and no message box appears.
            LoadQuestionsAndAnswers();
            LoadResult();
            RefreshParentQrActionText();
        }

        /// <summary>
        /// 在当前窗体内创建布局容器与控件，供后续逻辑使用。
        /// </summary>
        private void BuildLayout()
        {
            _layoutRoot = new TableLayoutPanel();
            _pnlMain = new Panel();
            _layoutMain = new TableLayoutPanel();
            _layoutRight = new TableLayoutPanel();
            _layoutLeft = new TableLayoutPanel();
            _pnlActionButtons = new TableLayoutPanel();

            _grpBasic = new GroupBox { Text = "评估信息", Dock = DockStyle.Fill, Margin = new Padding(0) };
            _grpQuestions = new GroupBox { Text = "15 项评估题", Dock = DockStyle.Fill, Margin = new Padding(0) };
            _grpResult = new GroupBox { Text = "评估结果", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
            _grpActions = new GroupBox { Text = "操作", Dock = DockStyle.Fill, Margin = new Padding(0) };

            // Root grid: a fixed 90-pixel row for the evaluation header, with the remaining height
            // going to questions and results.
            _layoutRoot.ColumnCount = 1;
            _layoutRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layoutRoot.Dock = DockStyle.Fill;
            _layoutRoot.Location = new Point(10, 10);
            _layoutRoot.Margin = new Padding(0);
            _layoutRoot.RowCount = 2;
            _layoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
            _layoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _pnlMain.Dock = DockStyle.Fill;
            _pnlMain.Margin = new Padding(0, 4, 0, 0);

            // The questions column takes whatever width is left after a fixed 450-pixel right
            // column for the result and the actions.
            _layoutMain.ColumnCount = 2;
            _layoutMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layoutMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 450F));
            _layoutMain.Dock = DockStyle.Fill;
            _layoutMain.Margin = new Padding(0);
            _layoutMain.RowCount = 1;
            _layoutMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Right column: the result box stretches, and the action group keeps 154 pixels at the
            // bottom.
            _layoutRight.ColumnCount = 1;
            _layoutRight.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layoutRight.Dock = DockStyle.Fill;
            _layoutRight.Margin = new Padding(12, 0, 0, 0);
            _layoutRight.RowCount = 2;
            _layoutRight.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _layoutRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 154F));

            _layoutLeft.ColumnCount = 1;
            _layoutLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layoutLeft.Dock = DockStyle.Fill;
            _layoutLeft.Margin = new Padding(0);
            _layoutLeft.RowCount = 1;
            _layoutLeft.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Header captions and values sit at fixed positions on one row at y=30 inside the
            // group box; the value labels show "-" until ConfigureRuntimeUi fills them from the
            // evaluation record.
            var lblEvalNoText = new Label { Location = new Point(20, 30), Size = new Size(72, 24), Text = "评估编号", TextAlign = ContentAlignment.MiddleRight };
            _lblEvalIdValue = new Label { Location = new Point(96, 30), Size = new Size(110, 24), Text = "-", TextAlign = ContentAlignment.MiddleLeft };
            var lblChildText = new Label { Location = new Point(220, 30), Size = new Size(72, 24), Text = "儿童姓名", TextAlign = ContentAlignment.MiddleRight };
            _lblChildValue = new Label { Location = new Point(296, 30), Size = new Size(140, 24), Text = "-", TextAlign = ContentAlignment.MiddleLeft };
            var lblEvalTimeText = new Label { Location = new Point(452, 30), Size = new Size(72, 24), Text = "评估时间", TextAlign = ContentAlignment.MiddleRight };
            _lblEvalTimeValue = new Label { Location = new Point(528, 30), Size = new Size(160, 24), Text = "-", TextAlign = ContentAlignment.MiddleLeft };
            var lblAssessorText = new Label { Location = new Point(704, 30), Size = new Size(72, 24), Text = "评估人员", TextAlign = ContentAlignment.MiddleRight };
            _lblAssessorValue = new Label { Location = new Point(780, 30), Size = new Size(280, 24), Text = "-", TextAlign = ContentAlignment.MiddleLeft };

            _grpBasic.Controls.Add(lblEvalNoText);
            _grpBasic.Controls.Add(_lblEvalIdValue);
            _grpBasic.Controls.Add(lblChildText);
            _grpBasic.Controls.Add(_lblChildValue);
            _grpBasic.Controls.Add(lblEvalTimeText);
            _grpBasic.Controls.Add(_lblEvalTimeValue);
            _grpBasic.Controls.Add(lblAssessorText);
            _grpBasic.Controls.Add(_lblAssessorValue);

            // AutoScroll lets the question list scroll when it is taller than its group box;
            // RelayoutQuestionEditors accounts for the current scroll position.
            _pnlQuestions = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 4, 0, 0),
                AutoScroll = true,
                BackColor = Color.White
            };
            _grpQuestions.Controls.Add(_pnlQuestions);
            _pnlQuestions.BringToFront();

            _txtResult = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                // Under Mono the box takes this size back when its handle is created, so without
                // it the docked result shows a single line until the next layout.
                Size = new Size(432, 570),
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BackColor = Color.White
            };
            _grpResult.Controls.Add(_txtResult);

            _btnSaveDraft = new Button { Size = new Size(126, 42), Text = "保存草稿", Anchor = AnchorStyles.None, Margin = new Padding(3, 3, 3, 6) };
            _btnSubmit = new Button { Size = new Size(126, 42), Text = "提交评估", Anchor = AnchorStyles.None, Margin = new Padding(3, 3, 3, 6) };
            _btnViewResult = new Button { Size = new Size(126, 42), Text = "查看结果", Anchor = AnchorStyles.None, Margin = new Padding(3, 3, 3, 6) };
            _btnExport = new Button { Size = new Size(126, 42), Text = "导出报告", Anchor = AnchorStyles.None, Margin = new Padding(3, 6, 3, 3) };
            _btnParentQr = new Button { Size = new Size(162, 42), Text = "生成二维码", Anchor = AnchorStyles.None, Margin = new Padding(3, 6, 3, 3) };
            _btnClose = new Button { Size = new Size(114, 42), Text = "关闭", Anchor = AnchorStyles.None, Margin = new Padding(3, 6, 3, 3) };

            // The six buttons below are added without explicit cells, so with three columns they
            // fill row by row: save, submit and view on the first row, export, QR and close on the
            // second. The wider 40% middle column holds the 162-pixel QR button.
            _pnlActionButtons.ColumnCount = 3;
            _pnlActionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            _pnlActionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            _pnlActionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            _pnlActionButtons.Dock = DockStyle.Fill;
            _pnlActionButtons.Padding = new Padding(12, 15, 12, 10);
            _pnlActionButtons.RowCount = 2;
            _pnlActionButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            _pnlActionButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

            _pnlActionButtons.Controls.Add(_btnSaveDraft);
            _pnlActionButtons.Controls.Add(_btnSubmit);
            _pnlActionButtons.Controls.Add(_btnViewResult);
            _pnlActionButtons.Controls.Add(_btnExport);
            _pnlActionButtons.Controls.Add(_btnParentQr);
            _pnlActionButtons.Controls.Add(_btnClose);

            _grpActions.Controls.Add(_pnlActionButtons);

            _layoutRight.Controls.Add(_grpResult, 0, 0);
            _layoutRight.Controls.Add(_grpActions, 0, 1);

            _layoutLeft.Controls.Add(_grpQuestions, 0, 0);

            _layoutMain.Controls.Add(_layoutLeft, 0, 0);
            _layoutMain.Controls.Add(_layoutRight, 1, 0);

            _pnlMain.Controls.Add(_layoutMain);

            _layoutRoot.Controls.Add(_grpBasic, 0, 0);
            _layoutRoot.Controls.Add(_pnlMain, 0, 1);

            Controls.Add(_layoutRoot);
        }

        /// <summary>
        /// 设置窗体基础样式、位置、尺寸与字体配色。
        /// </summary>
        private void ConfigureForm()
        {
            Text = "感觉区辨障碍评估录入";
            StartPosition = FormStartPosition.CenterParent;
            // MinimumSize applies to the whole window, so its width is raised to at least 1280
            // pixels even though ClientSize asks for 1120.
            ClientSize = new Size(1120, 908);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(1280, 720);
            BackColor = Color.FromArgb(243, 246, 250);
            Font = new Font("Microsoft YaHei UI", 9F);
            Padding = new Padding(10);
        }

        /// <summary>
        /// 应用控件样式、显示评估信息并绑定按钮点击等交互。
        /// </summary>
        private void ConfigureRuntimeUi()
        {
            UiStyleHelper.ApplyGroupBoxStyle(_grpBasic, "评估信息");
            UiStyleHelper.ApplyGroupBoxStyle(_grpQuestions, "15 项评估题");
            UiStyleHelper.ApplyGroupBoxStyle(_grpResult, "评估结果");
            UiStyleHelper.ApplyGroupBoxStyle(_grpActions, "操作");

            // Header values come straight from the evaluation record, with the time shown to the
            // minute.
            _lblEvalIdValue.Text = _evaluation.EvalId.ToString();
            _lblChildValue.Text = _evaluation.ChildName;
            _lblEvalTimeValue.Text = _evaluation.EvalTime.ToString("yyyy-MM-dd HH:mm");
            _lblAssessorValue.Text = _evaluation.AssessorUserName;

            UiStyleHelper.ApplyActionButtonStyle(_btnSaveDraft, "保存草稿", UiStyleHelper.IconSave(), 126);
            UiStyleHelper.ApplyActionButtonStyle(_btnSubmit, "提交评估", UiStyleHelper.IconEval(), 126);
            UiStyleHelper.ApplyActionButtonStyle(_btnViewResult, "查看结果", UiStyleHelper.IconRefresh(), 126);
            UiStyleHelper.ApplyActionButtonStyle(_btnExport, "导出报告", UiStyleHelper.IconChild(), 126);
            UiStyleHelper.ApplyActionButtonStyle(_btnParentQr, "生成二维码", UiStyleHelper.IconRefresh(), 162);
            UiStyleHelper.ApplyActionButtonStyle(_btnClose, "关闭", UiStyleHelper.IconDelete(), 114);

            // Each button calls one method. View Result passes showMessage so that a failed lookup
            // is reported, unlike the silent load in the constructor.
            _btnSaveDraft.Click += (s, e) => SaveDraft();
            _btnSubmit.Click += (s, e) => Submit();
            _btnViewResult.Click += (s, e) => LoadResult(showMessage: true);
            _btnExport.Click += (s, e) => Export();
            _btnParentQr.Click += (s, e) => HandleParentQrAction();
            _btnClose.Click += (s, e) => Close();
            // Labels and combo boxes are repositioned on every resize of the question panel; the
            // method returns early until questions have been loaded.
            _pnlQuestions.Resize += (s, e) => RelayoutQuestionEditors();

            ApplyPermissionRestrictions();
        }

        /// <summary>
        /// 按当前登录用户权限设置按钮可用状态。
        /// </summary>
        private void ApplyPermissionRestrictions()
        {
            // Permissions are read once, when the form is built. Save and submit share the edit
            // permission, and the close button is never disabled.
            _btnSaveDraft.Enabled = AppSession.CurrentUser.HasEditEvalPermission;
            _btnSubmit.Enabled = AppSession.CurrentUser.HasEditEvalPermission;
            _btnViewResult.Enabled = AppSession.CurrentUser.HasViewResultPermission;
            _btnExport.Enabled = AppSession.CurrentUser.HasExportReportPermission;
            _btnParentQr.Enabled = AppSession.CurrentUser.HasCreateParentLinkPermission;
        }

        /// <summary>
        /// Fetches the questions and builds editors for them, then fetches saved answers and
        /// selects the matching options. If the question fetch fails, nothing is built and answers
        /// are not requested. If the answer fetch fails, the editors exist but stay empty.
        /// </summary>
        private void LoadQuestionsAndAnswers()
        {
            var questionResult = _service.GetQuestions(AppSession.CurrentUser, _evaluation.EvalId);
            if (!questionResult.Success)
            {
                MessageBox.Show(questionResult.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _questions.Clear();
            // Sorting by SortOrder fixes the numbering: a question's shown number is its position
            // in this sorted list, not its SortOrder value.
            _questions.AddRange(questionResult.Data.OrderBy(item => item.SortOrder));
            BuildQuestionEditors();

            var answerResult = _service.GetAnswers(AppSession.CurrentUser, _evaluation.EvalId);
            if (!answerResult.Success)
            {
                MessageBox.Show(answerResult.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            foreach (var answer in answerResult.Data)
            {
                // Answers for a question that has no editor, or with a value outside 1 to 5, are
                // skipped and leave that box unselected. For example, AnswerValue 3 selects index
                // 2, the third option.
                if (_answerEditors.TryGetValue(answer.QuestionId, out var combo)
                    && answer.AnswerValue >= 1
                    && answer.AnswerValue <= 5)
                {
                    combo.SelectedIndex = answer.AnswerValue - 1;
                }
            }
        }

        /// <summary>
        /// Replaces all question controls and clears the three lookup dictionaries first, so
        /// calling it again leaves no stale entries. Layout is suspended while controls are added
        /// and is resumed in finally even if a step throws.
        /// </summary>
        private void BuildQuestionEditors()
        {
            _pnlQuestions.SuspendLayout();
            try
            {
                _pnlQuestions.Controls.Clear();
                _answerEditors.Clear();
                _displayOrderMap.Clear();
                _questionLabels.Clear();

                // These 86-pixel steps give only starting positions; RelayoutQuestionEditors,
                // called at the end, sets the final sizes and positions.
                var top = 8;
                for (var i = 0; i < _questions.Count; i++)
                {
                    var item = _questions[i];
                    var displayOrder = i + 1;
                    _displayOrderMap[item.QuestionId] = displayOrder;

                    var lblQuestion = new Label
                    {
                        AutoSize = false,
                        Location = new Point(16, top),
                        Size = new Size(470, 48),
                        Text = BuildQuestionDisplayText(item, displayOrder),
                        ForeColor = Color.FromArgb(31, 41, 55)
                    };

                    var cbo = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Location = new Point(498, top + 10),
                        Size = new Size(156, 28),
                        DropDownWidth = TextRenderer.MeasureText(new string('中', 12), Font).Width + 24
                    };
                    foreach (var score in ScoreOptions)
                    {
                        cbo.Items.Add(score);
                    }
                    // No option is preselected; CollectAnswers treats index -1 as unanswered.
                    cbo.SelectedIndex = -1;

                    _pnlQuestions.Controls.Add(lblQuestion);
                    _pnlQuestions.Controls.Add(cbo);
                    _answerEditors[item.QuestionId] = cbo;
                    _questionLabels[item.QuestionId] = lblQuestion;

                    top += 86;
                }

                RelayoutQuestionEditors();
            }
            finally
            {
                _pnlQuestions.ResumeLayout();
            }
        }

        /// <summary>
        /// Places each label at the left and its combo box at the right edge, stacking rows by the
        /// measured label height plus 12 pixels.
        /// </summary>
        private void RelayoutQuestionEditors()
        {
            if (_pnlQuestions == null || _questions.Count == 0)
            {
                return;
            }

            // Example: a client width of 700 with a 17-pixel scroll bar gives comboLeft = 700 - 17
            // - 156 - 2 = 525 and labelWidth = 525 - 28 = 497. A narrow panel is held at comboLeft
            // 320 and labelWidth 220.
            var scrollWidth = _pnlQuestions.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
            var comboLeft = Math.Max(320, _pnlQuestions.ClientSize.Width - scrollWidth - 156 - 2);
            var labelWidth = Math.Max(220, comboLeft - 16 - 12);
            // Child locations in an auto-scrolling panel are relative to the visible area, so
            // starting at 8 minus the scroll offset keeps rows in place when the relayout runs
            // while the list is scrolled down.
            var top = 8 - _pnlQuestions.VerticalScroll.Value;

            for (var i = 0; i < _questions.Count; i++)
            {
                var item = _questions[i];
                // A question missing either control is skipped and takes no vertical space.
                if (!_answerEditors.TryGetValue(item.QuestionId, out var cbo) || !_questionLabels.TryGetValue(item.QuestionId, out var lblQuestion))
                {
                    continue;
                }

                var labelHeight = MeasureQuestionLabelHeight(lblQuestion, labelWidth);
                lblQuestion.Location = new Point(16, top);
                lblQuestion.Size = new Size(labelWidth, labelHeight);
                // Centres the combo box on its label, but never less than 4 pixels from the
                // label's top; a 60-pixel label with a 28-pixel box gives an offset of (60 - 28) /
                // 2 = 16.
                cbo.Location = new Point(comboLeft, top + Math.Max(4, (labelHeight - cbo.Height) / 2));
                cbo.Size = new Size(156, 28);
                cbo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                top += labelHeight + 12;
            }
        }

        /// <summary>
        /// Prefixes the 1-based display number; a null question yields only the number and a dot.
        /// </summary>
        private static string BuildQuestionDisplayText(SensoryDiscriminationQuestion question, int displayOrder)
        {
            if (question == null)
            {
                return $"{displayOrder}.";
            }

            var formatted = FormatStructuredContent(question.Content);
            return $"{displayOrder}. {formatted}";
        }

        /// <summary>
        /// Turns the three HTML line-break spellings into CRLF and starts each of the six section
        /// markers, in plain or bracketed form, on its own line.
        /// </summary>
        private static string FormatStructuredContent(string content)
        {
            var text = (content ?? string.Empty)
                .Replace("<br />", "\r\n")
                .Replace("<br/>", "\r\n")
                .Replace("<br>", "\r\n");

            // A break is inserted before each marker. Where the source already had one there, this
            // doubles it: text, then a br tag, then a marker becomes text, two CRLFs, marker.
            text = text.Replace("核心指标：", "\r\n核心指标：");
            text = text.Replace("观察场景：", "\r\n观察场景：");
            text = text.Replace("判定标准：", "\r\n判定标准：");
            text = text.Replace("【核心指标】", "\r\n【核心指标】");
            text = text.Replace("【观察场景】", "\r\n【观察场景】");
            text = text.Replace("【判定标准】", "\r\n【判定标准】");

            // Each loop collapses a doubled break before one marker into a single one. A single
            // Replace pass does not rescan its own output, so three breaks before a marker need
            // two passes, and the loop repeats until none remain.
            while (text.Contains("\r\n\r\n核心指标："))
            {
                text = text.Replace("\r\n\r\n核心指标：", "\r\n核心指标：");
            }

            while (text.Contains("\r\n\r\n观察场景："))
            {
                text = text.Replace("\r\n\r\n观察场景：", "\r\n观察场景：");
            }

            while (text.Contains("\r\n\r\n判定标准："))
            {
                text = text.Replace("\r\n\r\n判定标准：", "\r\n判定标准：");
            }

            while (text.Contains("\r\n\r\n【核心指标】"))
            {
                text = text.Replace("\r\n\r\n【核心指标】", "\r\n【核心指标】");
            }

            while (text.Contains("\r\n\r\n【观察场景】"))
            {
                text = text.Replace("\r\n\r\n【观察场景】", "\r\n【观察场景】");
            }

            while (text.Contains("\r\n\r\n【判定标准】"))
            {
                text = text.Replace("\r\n\r\n【判定标准】", "\r\n【判定标准】");
            }

            // TrimStart drops the break inserted when the content begins with a marker, along with
            // any other leading whitespace.
            return text.TrimStart();
        }

        /// <summary>
        /// Returns the wrapped text height at the given width plus 8 pixels, never less than 42; a
        /// null label or a width of zero or less also gives 42. Example: text measuring 20 pixels
        /// high returns 42, and text measuring 50 pixels high returns 58.
        /// </summary>
        private static int MeasureQuestionLabelHeight(Label label, int width)
        {
            if (label == null || width <= 0)
            {
                return 42;
            }

            var text = label.Text ?? string.Empty;
            // The unbounded height lets the measurement count every wrapped line.
            var proposedSize = new Size(width, int.MaxValue);
            const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            var size = TextRenderer.MeasureText(text, label.Font, proposedSize, flags);
            return Math.Max(42, size.Height + 8);
        }

        /// <summary>
        /// Builds answer items in question order from the selected options. Questions without an
        /// editor are skipped. Unanswered questions are skipped for drafts, but when requireAll is
        /// true the first unanswered one throws, so Submit never receives a partial list.
        /// </summary>
        private List<SensoryDiscriminationAnswerItem> CollectAnswers(bool requireAll)
        {
            var answers = new List<SensoryDiscriminationAnswerItem>();

            foreach (var question in _questions)
            {
                if (!_answerEditors.TryGetValue(question.QuestionId, out var cbo))
                {
                    continue;
                }

                if (cbo.SelectedIndex < 0)
                {
                    if (requireAll)
                    {
                        // Display order 0 means no number was recorded for the question; it
                        // selects the general message instead of the numbered one.
                        var displayOrder = _displayOrderMap.ContainsKey(question.QuestionId) ? _displayOrderMap[question.QuestionId] : 0;
                        throw new InvalidOperationException(displayOrder > 0
                            ? $"第 {displayOrder} 题尚未作答。"
                            : "存在未作答题目。请完成全部作答后再提交。");
                    }

                    continue;
                }

                // AnswerValue is the option index plus one, so it is always between 1 and 5.
                answers.Add(new SensoryDiscriminationAnswerItem
                {
                    QuestionId = question.QuestionId,
                    ItemCode = question.ItemCode,
                    ObserveMode = ModeVisual,
                    AnswerValue = cbo.SelectedIndex + 1
                });
            }

            return answers;
        }

        /// <summary>
        /// 保存当前作答内容。
        /// </summary>
        private void SaveDraft()
        {
            // CollectAnswers(false) does not throw for unanswered items; the catch shows any
            // exception from collection or from the service as a warning.
            try
            {
                // A draft may hold any subset of answers. The literal "WINFORM" is passed as the
                // last argument on every save and submit.
                var result = _service.SaveDraft(AppSession.CurrentUser, _evaluation.EvalId, CollectAnswers(false), "WINFORM");
                MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                RefreshParentQrActionText();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// 校验并提交评估结果。
        /// </summary>
        private void Submit()
        {
            try
            {
                // CollectAnswers(true) throws before the service is called if any question is
                // unanswered, and the catch below shows its message naming that question.
                var result = _service.Submit(AppSession.CurrentUser, _evaluation.EvalId, CollectAnswers(true), "WINFORM");
                MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // Only a successful submit replaces the result box; on failure the previous text
                // stays.
                if (result.Success)
                {
                    RenderResult(result.Data);
                }
                RefreshParentQrActionText();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks the service for a stored result and renders it. On failure it writes a prompt
        /// asking for all 15 answers to be submitted, and shows a message box only when showMessage
        /// is true.
        /// </summary>
        private void LoadResult(bool showMessage = false)
        {
            var result = _service.GetResult(AppSession.CurrentUser, _evaluation.EvalId);
            if (!result.Success)
            {
                _txtResult.Text = "当前尚未生成评估结果。\r\n\r\n请先完成 15 题作答并提交。";
                if (showMessage)
                {
                    MessageBox.Show(result.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            RenderResult(result.Data);
        }

        /// <summary>
        /// Writes the result as plain text: child name, conclusion, the high-risk items (or a word
        /// for none when the value is blank), the SDD-S yes/no flag, then the score and level for
        /// each of TS, VS and PS. The risk section is appended only when WarningText is not blank,
        /// and a null result clears the box.
        /// </summary>
        private void RenderResult(SensoryDiscriminationAssessmentResult result)
        {
            if (result == null)
            {
                _txtResult.Text = string.Empty;
                return;
            }

            _txtResult.Text = $"儿童姓名：{result.ChildName}\r\n\r\n"
                + $"结论：\r\n{result.Conclusion}\r\n"
                + $"高风险项：{(string.IsNullOrWhiteSpace(result.HighRiskFlags) ? "无" : result.HighRiskFlags)}\r\n"
                + $"SDD-S（疑似躯体运用障碍）：{(result.SddsFlag ? "是" : "否")}\r\n\r\n"
                + $"评估数据：\r\n"
                + $"TS 触觉区辨：{result.ScoreTS}（{result.LevelTS}）\r\n"
                + $"VS 前庭觉区辨：{result.ScoreVS}（{result.LevelVS}）\r\n"
                + $"PS 本体觉区辨：{result.ScorePS}（{result.LevelPS}）"
                + (string.IsNullOrWhiteSpace(result.WarningText) ? string.Empty : "\r\n\r\n风险提示：\r\n" + result.WarningText);
        }

        /// <summary>
        /// Asks for a PDF path, starting on the desktop with a name built from the child and the
        /// evaluation date, then has the service write the report there.
        /// </summary>
        private void Export()
        {
            var defaultFileName = BuildDefaultReportFileName();
            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "PDF 文件 (*.pdf)|*.pdf";
                saveFileDialog.DefaultExt = "pdf";
                saveFileDialog.AddExtension = true;
                saveFileDialog.FileName = defaultFileName;
                saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The service returns the written path in Data, and on success the message shows
                // that path.
                var result = _service.ExportReport(AppSession.CurrentUser, _evaluation.EvalId, saveFileDialog.FileName);
                MessageBox.Show(
                    result.Message + (result.Success ? "\r\n\r\n文件：" + result.Data : string.Empty),
                    result.Success ? "提示" : "错误",
                    MessageBoxButtons.OK,
                    result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

                // The file is opened only if it exists at the returned path. Any exception from
                // Process.Start is reported without touching the exported file.
                if (result.Success && File.Exists(result.Data))
                {
                    try
                    {
                        Process.Start(result.Data);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("文件已导出，但自动打开失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }

            // The QR button text is refreshed after an export. Cancelling the dialog returns
            // before this line, so it is not refreshed then.
            RefreshParentQrActionText();
        }

        /// <summary>
        /// Passes this form and the EvalId to the shared helper, then updates the button text for
        /// this evaluation.
        /// </summary>
        private void HandleParentQrAction()
        {
            ParentQrActionHelper.Execute(this, _evaluation.EvalId);
            RefreshParentQrActionText();
        }

        private void RefreshParentQrActionText()
        {
            ParentQrActionHelper.RefreshButtonText(_btnParentQr, _evaluation.EvalId);
        }

        /// <summary>
        /// A blank child name falls back to a fixed default name. The date is written as a
        /// four-digit year followed by a two-digit month and day, each with its unit character.
        /// </summary>
        private string BuildDefaultReportFileName()
        {
            var childName = string.IsNullOrWhiteSpace(_evaluation.ChildName) ? "未命名" : _evaluation.ChildName.Trim();
            var evalDate = _evaluation.EvalTime.ToString("yyyy年MM月dd日");
            return SanitizeFileName($"{childName}_幼儿感觉区辨障碍评估报告_{evalDate}.pdf");
        }

        /// <summary>
        /// Replaces each character listed by Path.GetInvalidFileNameChars with an underscore, so
        /// the length is unchanged; for example, a '/' in a child name becomes '_' at the same
        /// position.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var chars = fileName.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalidChars, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }
    }
}
