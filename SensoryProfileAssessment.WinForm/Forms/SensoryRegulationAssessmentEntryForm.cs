/*
 * A Windows Forms screen for entering answers to one evaluation record's questionnaire, then
 * showing, exporting and sharing its result. The constructor builds the controls and fills the
 * header from the record. It then loads the question list, builds one label and one 1–5 score
 * drop-down per question, and preselects any saved answers before showing the stored result. Three
 * dictionaries keyed by QuestionId tie each question to its drop-down, its label and its on-screen
 * number, and `_questions` fixes the display order they are all walked in. A selected index of 0–4
 * always stands for the score 1–5, both when saved answers are loaded and when answers are
 * collected for the service calls.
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
    public class SensoryRegulationAssessmentEntryForm : Form
    {
        /// <summary>
        /// Its EvalId is passed to every service and helper call, and its ChildName and EvalTime
        /// feed both the header labels and the default export file name.
        /// </summary>
        private readonly EvaluationRecord _evaluation;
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
        /// <summary>
        /// Each call on this service returns an object with Success, Message and Data. The form
        /// shows Message in a box and reads Data only when Success is true.
        /// </summary>
        private readonly SensoryRegulationAssessmentService _service = new SensoryRegulationAssessmentService();
        /// <summary>
        /// Holds the questions sorted by SortOrder and then QuestionId. Position i is shown as
        /// number i+1, and CollectAnswers and RelayoutQuestionEditors walk this list, so it also
        /// decides which unanswered question is reported first.
        /// </summary>
        private readonly List<SensoryRegulationQuestion> _questions = new List<SensoryRegulationQuestion>();
        /// <summary>
        /// Maps QuestionId to its drop-down. An answer whose QuestionId is not a key here is
        /// ignored both when loading and when collecting.
        /// </summary>
        private readonly Dictionary<int, ComboBox> _answerEditors = new Dictionary<int, ComboBox>();
        /// <summary>
        /// Maps QuestionId to the 1-based number shown on screen, so the unanswered-question
        /// message can name the same number the user sees.
        /// </summary>
        private readonly Dictionary<int, int> _displayOrderMap = new Dictionary<int, int>();
        /// <summary>
        /// Kept so RelayoutQuestionEditors can measure and resize each label again when the panel
        /// width changes.
        /// </summary>
        private readonly Dictionary<int, Label> _questionLabels = new Dictionary<int, Label>();
        /// <summary>
        /// The order of this list is what matters. The entry at drop-down index i is the score i+1,
        /// so reordering or inserting entries would change which score each saved answer selects.
        /// </summary>
        private readonly List<ScoreOption> _scoreOptions = new List<ScoreOption>
        {
            new ScoreOption { Value = 1, Text = "1 分 - 几乎从不" },
            new ScoreOption { Value = 2, Text = "2 分 - 很少（约25%）" },
            new ScoreOption { Value = 3, Text = "3 分 - 偶尔（约50%）" },
            new ScoreOption { Value = 4, Text = "4 分 - 经常（约75%）" },
            new ScoreOption { Value = 5, Text = "5 分 - 几乎总是" }
        };

        /// <summary>
        /// A null record throws ArgumentNullException before any control is created. BuildLayout
        /// must run first because the later steps set properties on the controls it creates, and
        /// the comfort scale is applied only once every control has been added.
        /// </summary>
        public SensoryRegulationAssessmentEntryForm(EvaluationRecord evaluation)
        {
            _evaluation = evaluation ?? throw new ArgumentNullException(nameof(evaluation));
            BuildLayout();
            ConfigureForm();
            ConfigureRuntimeUi();
            UiStyleHelper.ApplyComfortScale(this, 10.5f);
            // The result text and the editors are independent, so a failure here leaves the panel
            // empty but still lets the result show.
            LoadQuestionsAndAnswers();
            LoadResult(false);
            // Lets the helper set the QR button's caption for this evaluation. It runs again after
            // each action that may change that state.
            RefreshParentQrActionText();
        }

        /// <summary>
        /// Builds the control tree. The root has a 90 px header row and a filling main row. The
        /// main area has a filling question column and a fixed 450 px right column, and the right
        /// column stacks the result box over a 154 px action group.
        /// </summary>
        private void BuildLayout()
        {
            _layoutRoot = new TableLayoutPanel();
            _pnlMain = new Panel();
            _layoutMain = new TableLayoutPanel();
            _layoutRight = new TableLayoutPanel();
            _layoutLeft = new TableLayoutPanel();
            _pnlActionButtons = new TableLayoutPanel();

            _grpBasic = new GroupBox();
            _grpQuestions = new GroupBox();
            _grpResult = new GroupBox();
            _grpActions = new GroupBox();

            Label lblEvalIdCaption = new Label();
            _lblEvalIdValue = new Label();
            Label lblChildCaption = new Label();
            _lblChildValue = new Label();
            Label lblEvalTimeCaption = new Label();
            _lblEvalTimeValue = new Label();
            Label lblAssessorCaption = new Label();
            _lblAssessorValue = new Label();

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

            _layoutMain.ColumnCount = 2;
            _layoutMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layoutMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 450F));
            _layoutMain.Dock = DockStyle.Fill;
            _layoutMain.Margin = new Padding(0);
            _layoutMain.RowCount = 1;
            _layoutMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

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

            _grpBasic.Text = "评估信息";
            _grpBasic.Dock = DockStyle.Fill;
            _grpBasic.Margin = new Padding(0);

            // The header labels sit in caption/value pairs at fixed positions. Each caption is
            // right-aligned and ends 4 px before its value, for example 20 + 72 = 92 against a
            // value starting at 96.
            lblEvalIdCaption.Location = new Point(20, 30);
            lblEvalIdCaption.Size = new Size(72, 24);
            lblEvalIdCaption.Text = "评估编号";
            lblEvalIdCaption.TextAlign = ContentAlignment.MiddleRight;
            _lblEvalIdValue.Location = new Point(96, 30);
            _lblEvalIdValue.Size = new Size(110, 24);
            _lblEvalIdValue.Text = "-";
            _lblEvalIdValue.TextAlign = ContentAlignment.MiddleLeft;

            lblChildCaption.Location = new Point(220, 30);
            lblChildCaption.Size = new Size(72, 24);
            lblChildCaption.Text = "儿童姓名";
            lblChildCaption.TextAlign = ContentAlignment.MiddleRight;
            _lblChildValue.Location = new Point(296, 30);
            _lblChildValue.Size = new Size(140, 24);
            _lblChildValue.Text = "-";
            _lblChildValue.TextAlign = ContentAlignment.MiddleLeft;

            lblEvalTimeCaption.Location = new Point(452, 30);
            lblEvalTimeCaption.Size = new Size(72, 24);
            lblEvalTimeCaption.Text = "评估时间";
            lblEvalTimeCaption.TextAlign = ContentAlignment.MiddleRight;
            _lblEvalTimeValue.Location = new Point(528, 30);
            _lblEvalTimeValue.Size = new Size(160, 24);
            _lblEvalTimeValue.Text = "-";
            _lblEvalTimeValue.TextAlign = ContentAlignment.MiddleLeft;

            lblAssessorCaption.Location = new Point(704, 30);
            lblAssessorCaption.Size = new Size(72, 24);
            lblAssessorCaption.Text = "评估人员";
            lblAssessorCaption.TextAlign = ContentAlignment.MiddleRight;
            _lblAssessorValue.Location = new Point(780, 30);
            _lblAssessorValue.Size = new Size(280, 24);
            _lblAssessorValue.Text = "-";
            _lblAssessorValue.TextAlign = ContentAlignment.MiddleLeft;

            _grpBasic.Controls.Add(lblEvalIdCaption);
            _grpBasic.Controls.Add(_lblEvalIdValue);
            _grpBasic.Controls.Add(lblChildCaption);
            _grpBasic.Controls.Add(_lblChildValue);
            _grpBasic.Controls.Add(lblEvalTimeCaption);
            _grpBasic.Controls.Add(_lblEvalTimeValue);
            _grpBasic.Controls.Add(lblAssessorCaption);
            _grpBasic.Controls.Add(_lblAssessorValue);

            _grpQuestions.Text = "25 项评估题";
            _grpQuestions.Dock = DockStyle.Fill;
            _grpQuestions.Margin = new Padding(0);
            Label lblQuestionTip = new Label
            {
                Dock = DockStyle.Top,
                Size = new Size(660, 30),
                Text = "每题请选择 1-5 分。题目为混排展示，提交时必须 25 题全部作答。",
                ForeColor = Color.FromArgb(75, 85, 99)
            };
            _pnlQuestions = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 4, 0, 0),
                AutoScroll = true,
                BackColor = Color.White
            };
            // The tip is added before the panel, and BringToFront then moves the panel to the
            // front of the z-order. WinForms docks controls from the back of the z-order forward,
            // so the top-docked tip takes its 30 px first and the Fill panel gets the space left
            // below it.
            _grpQuestions.Controls.Add(lblQuestionTip);
            _grpQuestions.Controls.Add(_pnlQuestions);
            _pnlQuestions.BringToFront();

            _grpResult.Text = "评估结果";
            _grpResult.Dock = DockStyle.Fill;
            _grpResult.Margin = new Padding(0, 0, 0, 12);
            _txtResult = new TextBox();
            _txtResult.Dock = DockStyle.Fill;
            _txtResult.Multiline = true;
            // Under Mono the box takes this size back when its handle is created, so without it
            // the docked result shows a single line until the next layout.
            _txtResult.Size = new Size(432, 570);
            _txtResult.ScrollBars = ScrollBars.Vertical;
            _txtResult.ReadOnly = true;
            _txtResult.BackColor = Color.White;
            _grpResult.Controls.Add(_txtResult);

            _grpActions.Text = "操作";
            _grpActions.Dock = DockStyle.Fill;
            _grpActions.Margin = new Padding(0);

            // These sizes match the widths later passed to ApplyActionButtonStyle: 126 for the
            // four main buttons, 162 for the QR button and 114 for close.
            _btnSaveDraft = new Button
            {
                Size = new Size(126, 42),
                Text = "保存草稿",
                Anchor = AnchorStyles.None,
                Margin = new Padding(3, 3, 3, 6)
            };
            _btnSubmit = new Button
            {
                Size = new Size(126, 42),
                Text = "提交评估",
                Anchor = AnchorStyles.None,
                Margin = new Padding(3, 3, 3, 6)
            };
            _btnViewResult = new Button
            {
                Size = new Size(126, 42),
                Text = "查看结果",
                Anchor = AnchorStyles.None,
                Margin = new Padding(3, 3, 3, 6)
            };
            _btnExport = new Button
            {
                Size = new Size(126, 42),
                Text = "导出报告",
                Anchor = AnchorStyles.None,
                Margin = new Padding(3, 6, 3, 3)
            };
            _btnParentQr = new Button
            {
                Size = new Size(162, 42),
                Text = "生成二维码",
                Anchor = AnchorStyles.None,
                Margin = new Padding(3, 6, 3, 3)
            };
            _btnClose = new Button
            {
                Size = new Size(114, 42),
                Text = "关闭",
                Anchor = AnchorStyles.None,
                Margin = new Padding(3, 6, 3, 3)
            };

            // Buttons added without a cell fill the grid row by row, so Save, Submit and View make
            // up the top row and Export, QR and Close the bottom row. The wider middle column
            // holds the wider QR button. The top row's 6 px bottom margin and the bottom row's 6
            // px top margin open a 12 px gap between the rows.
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

        private void ConfigureForm()
        {
            Text = "感觉调节评估录入";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1120, 908);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(1280, 720);
            BackColor = Color.FromArgb(243, 246, 250);
            Font = new Font("Microsoft YaHei UI", 9F);
            Padding = new Padding(10);
        }

        /// <summary>
        /// Runs after BuildLayout and fills the header from the record. The View Result handler
        /// passes true, so a missing result is also reported in a message box, unlike the silent
        /// load in the constructor.
        /// </summary>
        private void ConfigureRuntimeUi()
        {
            UiStyleHelper.ApplyGroupBoxStyle(_grpBasic, "评估信息");
            UiStyleHelper.ApplyGroupBoxStyle(_grpQuestions, "25 项评估题");
            UiStyleHelper.ApplyGroupBoxStyle(_grpResult, "评估结果");
            UiStyleHelper.ApplyGroupBoxStyle(_grpActions, "操作");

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

            _btnSaveDraft.Click += (s, e) => SaveDraft();
            _btnSubmit.Click += (s, e) => Submit();
            _btnViewResult.Click += (s, e) => LoadResult(true);
            _btnExport.Click += (s, e) => Export();
            _btnParentQr.Click += (s, e) => HandleParentQrAction();
            _btnClose.Click += (s, e) => Close();
            // On each resize the labels are re-wrapped to the new width and the drop-downs are
            // moved back to the right edge.
            _pnlQuestions.Resize += (s, e) => RelayoutQuestionEditors();

            // Runs after the handlers are attached, so it only enables or disables the buttons.
            // The Close button is never disabled.
            ApplyPermissionRestrictions();
        }

        /// <summary>
        /// Each button follows one permission flag of the current user. Save Draft and Submit share
        /// the edit flag.
        /// </summary>
        private void ApplyPermissionRestrictions()
        {
            _btnSaveDraft.Enabled = AppSession.CurrentUser.HasEditEvalPermission;
            _btnSubmit.Enabled = AppSession.CurrentUser.HasEditEvalPermission;
            _btnViewResult.Enabled = AppSession.CurrentUser.HasViewResultPermission;
            _btnExport.Enabled = AppSession.CurrentUser.HasExportReportPermission;
            _btnParentQr.Enabled = AppSession.CurrentUser.HasCreateParentLinkPermission;
        }

        /// <summary>
        /// If the question load fails, the method returns with no editors, so the answer load is
        /// skipped too. If only the answer load fails, every drop-down stays blank. A saved answer
        /// fills a drop-down only when its QuestionId has an editor and its value is 1–5. For
        /// example, a value of 4 selects index 3, the fourth option, and a value of 0 or 6 leaves
        /// the drop-down blank.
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
            // The QuestionId tiebreak gives questions with equal SortOrder a stable order. For
            // example, (SortOrder 2, Id 9) and (SortOrder 2, Id 5) are shown as Id 5 first and
            // then Id 9.
            _questions.AddRange(questionResult.Data.OrderBy(item => item.SortOrder).ThenBy(item => item.QuestionId));
            BuildQuestionEditors();

            var answerResult = _service.GetAnswers(AppSession.CurrentUser, _evaluation.EvalId);
            if (!answerResult.Success)
            {
                MessageBox.Show(answerResult.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            foreach (var answer in answerResult.Data)
            {
                if (_answerEditors.TryGetValue(answer.QuestionId, out var comboBox))
                {
                    int answerValue = answer.AnswerValue;
                    if (answerValue >= 1 && answerValue <= 5)
                    {
                        comboBox.SelectedIndex = answerValue - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the controls and all three maps before rebuilding, so calling it again leaves no
        /// stale editors behind. The fixed 86 px spacing used here is only provisional, because
        /// RelayoutQuestionEditors replaces it with measured label heights before layout resumes.
        /// The finally block resumes layout even if building throws.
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

                int y = 8;
                for (int i = 0; i < _questions.Count; i++)
                {
                    var question = _questions[i];
                    int displayOrder = i + 1;
                    _displayOrderMap[question.QuestionId] = displayOrder;

                    Label lblQuestion = new Label
                    {
                        AutoSize = false,
                        Location = new Point(16, y),
                        Size = new Size(470, 48),
                        Text = BuildQuestionDisplayText(question, displayOrder),
                        ForeColor = Color.FromArgb(31, 41, 55)
                    };

                    ComboBox cbo = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Location = new Point(498, y + 10),
                        Size = new Size(156, 28)
                    };
                    foreach (ScoreOption option in _scoreOptions)
                    {
                        cbo.Items.Add(option.Text);
                    }
                    // Index -1 means no answer yet. CollectAnswers skips such a drop-down for a
                    // draft and rejects it for a submit.
                    cbo.SelectedIndex = -1;

                    _pnlQuestions.Controls.Add(lblQuestion);
                    _pnlQuestions.Controls.Add(cbo);
                    _answerEditors[question.QuestionId] = cbo;
                    _questionLabels[question.QuestionId] = lblQuestion;

                    y += 86;
                }

                RelayoutQuestionEditors();
            }
            finally
            {
                _pnlQuestions.ResumeLayout();
            }
        }

        /// <summary>
        /// Keeps each drop-down 156 px wide and pinned to the right, and lets the label fill the
        /// space to its left. For example, a client width of 700 with a 17 px scrollbar gives
        /// comboLeft = 700 − 17 − 156 − 2 = 525 and labelWidth = 525 − 16 − 12 = 497. At a width of
        /// 400 with no scrollbar, 242 is raised to the 320 minimum, which gives a label width of
        /// 292.
        /// </summary>
        private void RelayoutQuestionEditors()
        {
            // Resize can fire before any questions exist.
            if (_pnlQuestions == null || _questions.Count == 0)
            {
                return;
            }

            int scrollBarWidth = _pnlQuestions.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
            int comboLeft = Math.Max(320, _pnlQuestions.ClientSize.Width - scrollBarWidth - 156 - 2);
            int labelWidth = Math.Max(220, comboLeft - 16 - 12);
            // In a scrolled AutoScroll panel, child locations are measured from the visible top.
            // Subtracting the current scroll offset keeps the content in place when relayout runs
            // while the panel is scrolled down.
            int y = 8 - _pnlQuestions.VerticalScroll.Value;

            for (int i = 0; i < _questions.Count; i++)
            {
                var question = _questions[i];
                // A question without both an editor and a label is skipped, and it adds no height.
                if (!_answerEditors.TryGetValue(question.QuestionId, out var comboBox) ||
                    !_questionLabels.TryGetValue(question.QuestionId, out var lblQuestion))
                {
                    continue;
                }

                int labelHeight = MeasureQuestionLabelHeight(lblQuestion, labelWidth);
                lblQuestion.Location = new Point(16, y);
                lblQuestion.Size = new Size(labelWidth, labelHeight);

                // Centres the drop-down against its label, but never less than 4 px down. For
                // example, a 42 px label with a 28 px box gives an offset of 7, and a 100 px label
                // gives 36.
                comboBox.Location = new Point(comboLeft, y + Math.Max(4, (labelHeight - comboBox.Height) / 2));
                comboBox.Size = new Size(156, 28);
                comboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;

                // The next row starts 12 px below this label, so rows grow with their wrapped text
                // instead of the fixed 86 px step.
                y += labelHeight + 12;
            }
        }

        /// <summary>
        /// A null question shows only its number and a period.
        /// </summary>
        private static string BuildQuestionDisplayText(SensoryRegulationQuestion question, int displayOrder)
        {
            if (question == null)
            {
                return $"{displayOrder}.";
            }

            return $"{displayOrder}. {FormatStructuredContent(question.Content)}";
        }

        /// <summary>
        /// Turns the three HTML line-break spellings into CRLF and puts each of the three section
        /// headings, in both heading styles, at the start of its own line. It then collapses a
        /// blank line before a heading back to a single break. For example, "A&lt;br/&gt;H" first
        /// becomes "A\r\n\r\nH" once the heading H gets its inserted break, and then becomes
        /// "A\r\nH". Null content is treated as empty.
        /// </summary>
        private static string FormatStructuredContent(string content)
        {
            string text = content ?? string.Empty;
            text = text.Replace("<br />", "\r\n").Replace("<br/>", "\r\n").Replace("<br>", "\r\n");
            text = text.Replace("核心指标：", "\r\n核心指标：");
            text = text.Replace("观察场景：", "\r\n观察场景：");
            text = text.Replace("判定标准：", "\r\n判定标准：");
            text = text.Replace("【核心指标】", "\r\n【核心指标】");
            text = text.Replace("【观察场景】", "\r\n【观察场景】");
            text = text.Replace("【判定标准】", "\r\n【判定标准】");
            // A single Replace pass can leave a pair behind. With three breaks before a heading,
            // the first pass leaves two breaks, so the loop repeats until none remain.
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
            // Removes the leading break that is added when the content starts with a heading.
            return text.TrimStart();
        }

        /// <summary>
        /// Measures the wrapped text at the given width with unlimited height and adds 8 px. The
        /// result is never below 42 px, and 42 is also returned for a null label or a width of 0 or
        /// less.
        /// </summary>
        private static int MeasureQuestionLabelHeight(Label label, int width)
        {
            if (label == null || width <= 0)
            {
                return 42;
            }

            string text = label.Text ?? string.Empty;
            Size proposedSize = new Size(width, int.MaxValue);
            TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            Size measured = TextRenderer.MeasureText(text, label.Font, proposedSize, flags);
            return Math.Max(42, measured.Height + 8);
        }

        /// <summary>
        /// Walks the questions in display order and turns each selected index into a score of index
        /// + 1. With requireAll, the first unanswered question throws InvalidOperationException,
        /// and both callers show that message. Without it, unanswered questions are left out, so a
        /// draft may hold any subset, including none.
        /// </summary>
        private List<SensoryRegulationAnswerItem> CollectAnswers(bool requireAll)
        {
            List<SensoryRegulationAnswerItem> answers = new List<SensoryRegulationAnswerItem>();
            foreach (var question in _questions)
            {
                if (!_answerEditors.TryGetValue(question.QuestionId, out var comboBox))
                {
                    continue;
                }

                if (comboBox.SelectedIndex < 0)
                {
                    if (requireAll)
                    {
                        // If the question has no display number, 0 is used and the message falls
                        // back to the generic wording.
                        int displayOrder = _displayOrderMap.ContainsKey(question.QuestionId) ? _displayOrderMap[question.QuestionId] : 0;
                        throw new InvalidOperationException(displayOrder > 0 ? $"第 {displayOrder} 题尚未作答。" : "存在未作答题目。请完成全部作答后再提交。");
                    }
                    continue;
                }

                answers.Add(new SensoryRegulationAnswerItem
                {
                    QuestionId = question.QuestionId,
                    QuestionCode = question.QuestionCode,
                    AnswerValue = comboBox.SelectedIndex + 1
                });
            }

            return answers;
        }

        /// <summary>
        /// Errors from CollectAnswers or the service call are caught and shown as a warning. The QR
        /// caption is refreshed after any result the service returns, whether it succeeded or not.
        /// </summary>
        private void SaveDraft()
        {
            try
            {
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
        /// CollectAnswers(true) runs before the service call, so an unanswered question throws
        /// before anything is sent. On success the returned result is shown directly, without
        /// fetching it again.
        /// </summary>
        private void Submit()
        {
            try
            {
                var result = _service.Submit(AppSession.CurrentUser, _evaluation.EvalId, CollectAnswers(true), "WINFORM");
                MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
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
        /// If the service has no result, the result box shows a placeholder. The service's message
        /// is shown only when showMessage is true, that is, when the user pressed View Result.
        /// </summary>
        private void LoadResult(bool showMessage = false)
        {
            var result = _service.GetResult(AppSession.CurrentUser, _evaluation.EvalId);
            if (!result.Success)
            {
                _txtResult.Text = "当前尚未生成评估结果。\r\n\r\n请先完成 25 题作答并提交。";
                if (showMessage)
                {
                    MessageBox.Show(result.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            RenderResult(result.Data);
        }

        /// <summary>
        /// A null result clears the box. The warning section is added only when WarningText has
        /// visible characters.
        /// </summary>
        private void RenderResult(SensoryRegulationAssessmentResult result)
        {
            if (result == null)
            {
                _txtResult.Text = string.Empty;
                return;
            }

            _txtResult.Text =
                $"儿童姓名：{result.ChildName}\r\n\r\n" +
                $"A1 前庭觉敏感型：{result.ScoreA1}（{result.LevelA1}）\r\n" +
                $"A2 前庭觉迟钝型：{result.ScoreA2}（{result.LevelA2}）\r\n" +
                $"B1 触觉敏感型：{result.ScoreB1}（{result.LevelB1}）\r\n" +
                $"B2 触觉迟钝型：{result.ScoreB2}（{result.LevelB2}）\r\n" +
                $"C1 本体觉调节障碍型：{result.ScoreC1}（{result.LevelC1}）\r\n\r\n" +
                $"主导编码：{result.DominantType}\r\n" +
                $"主导类型：{result.DominantTypeName}\r\n" +
                $"整体等级：{result.OverallLevel}\r\n\r\n" +
                $"结论：\r\n{result.Conclusion}" +
                (string.IsNullOrWhiteSpace(result.WarningText) ? string.Empty : $"\r\n\r\n风险提示：\r\n{result.WarningText}");
        }

        /// <summary>
        /// Cancelling the dialog returns early, so the QR caption refresh at the end does not run
        /// in that case.
        /// </summary>
        private void Export()
        {
            string defaultFileName = BuildDefaultReportFileName();
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "PDF 文件 (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                AddExtension = true,
                FileName = defaultFileName,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                var result = _service.ExportReport(AppSession.CurrentUser, _evaluation.EvalId, dialog.FileName);
                // On success, Data holds the written file's path, which is added to the message.
                MessageBox.Show(result.Message + (result.Success ? $"\r\n\r\n文件：{result.Data}" : string.Empty), result.Success ? "提示" : "错误", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

                // The file is opened only if the path exists. A failure to open it is shown as
                // information, not an error, because the export itself has already succeeded.
                if (result.Success && File.Exists(result.Data))
                {
                    try
                    {
                        Process.Start(result.Data);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"文件已导出，但自动打开失败：{ex.Message}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            RefreshParentQrActionText();
        }

        /// <summary>
        /// After the helper runs its action for this evaluation, the button caption is refreshed to
        /// match.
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
        /// A blank child name falls back to a placeholder, and a non-blank one is trimmed. The date
        /// is written in a year-month-day form, and the whole name is then passed through
        /// SanitizeFileName.
        /// </summary>
        private string BuildDefaultReportFileName()
        {
            string childName = string.IsNullOrWhiteSpace(_evaluation.ChildName) ? "未命名" : _evaluation.ChildName.Trim();
            string evalTime = _evaluation.EvalTime.ToString("yyyy年MM月dd日");
            return SanitizeFileName($"{childName}_感觉调节障碍评估报告_{evalTime}.pdf");
        }

        /// <summary>
        /// Replaces every character from Path.GetInvalidFileNameChars with an underscore. For
        /// example, a child name "A/B" becomes "A_B", because '/' is in that set on every platform.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            string safeName = fileName;
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char invalidChar in invalidChars)
            {
                safeName = safeName.Replace(invalidChar, '_');
            }
            return safeName;
        }

        /// <summary>
        /// One entry in the score drop-down. The drop-down lists only Text, and the score comes
        /// from the entry's position.
        /// </summary>
        private sealed class ScoreOption
        {
            public int Value { get; set; }
            public string Text { get; set; }
        }
    }
}
