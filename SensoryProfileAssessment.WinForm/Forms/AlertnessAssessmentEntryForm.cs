/*
 * A Windows Forms dialog for a single evaluation. It lets the user score its questions on a 1–5
 * scale, save them as a draft or submit them, and then view, export or share the computed result.
 * The constructor builds the layout and fills the header from the EvaluationRecord. It then loads
 * the questions and saved answers through AlertnessAssessmentService, and after that any stored
 * result. Questions are held in sort order in _questions, and each one gets a label and a combo
 * keyed by question Id. RelayoutQuestionEditors positions these rows and CollectAnswers reads them
 * back. Every service call passes AppSession.CurrentUser and the evaluation's EvalId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SensoryProfileAssessment.BLL.Services;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.WinForm.Session;
using SensoryProfileAssessment.WinForm.Helpers;

namespace SensoryProfileAssessment.WinForm.Forms
{
    /// <summary>
    /// Every instance works on the one evaluation passed to its constructor, and no member switches
    /// to another one afterwards.
    /// </summary>
    public class AlertnessAssessmentEntryForm : Form
    {
        /// <summary>
        /// One service instance is created per form and used for every question, answer, result and
        /// export call.
        /// </summary>
        private readonly AlertnessAssessmentService _service = new AlertnessAssessmentService();
        /// <summary>
        /// Supplies EvalId for every service call, and also the header values, the default file
        /// name and the QR helper argument.
        /// </summary>
        private readonly EvaluationRecord _evaluation;
        /// <summary>
        /// Questions in SortOrder. The position in this list, not the Id, sets the row order both
        /// for layout and for CollectAnswers.
        /// </summary>
        private readonly List<AlertnessQuestion> _questions = new List<AlertnessQuestion>();
        /// <summary>
        /// Maps question Id to its score combo. BuildQuestionEditors rebuilds it together with the
        /// rows, and answer loading, relayout and CollectAnswers read it.
        /// </summary>
        private readonly Dictionary<int, ComboBox> _answerEditors = new Dictionary<int, ComboBox>();
        /// <summary>
        /// Holds every dynamically created label and combo in one list, so a rebuild can remove and
        /// dispose them all without going through the Id maps.
        /// </summary>
        private readonly List<Control> _questionControls = new List<Control>();
        /// <summary>
        /// Maps question Id to its label. RelayoutQuestionEditors needs both this map and the combo
        /// map to place a row, and it skips any row where either is missing.
        /// </summary>
        private readonly Dictionary<int, Label> _questionLabels = new Dictionary<int, Label>();
        /// <summary>
        /// Five entries in score order. Their list position is what a combo item index means when
        /// answers are loaded and collected.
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
        /// Created in ConfigureRuntimeUi rather than in InitializeComponent, so it is null until
        /// then. RelayoutQuestionEditors checks for that.
        /// </summary>
        private Panel _pnlQuestions;
        private System.ComponentModel.IContainer components;
        private GroupBox _grpBasic;
        private Label _lblEvalId;
        private Label _lblEvalIdValue;
        private Label _lblChild;
        private Label _lblChildValue;
        private Label _lblEvalTime;
        private Label _lblEvalTimeValue;
        private Label _lblAssessor;
        private Label _lblAssessorValue;
        private GroupBox _grpQuestions;
        private Label _lblQuestionHint;
        private GroupBox _grpResult;
        private TextBox _txtResult;
        private GroupBox _grpActions;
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
        /// Throws ArgumentNullException before any control is built when no evaluation is given.
        /// </summary>
        public AlertnessAssessmentEntryForm(EvaluationRecord evaluation)
        {
            // The constructor order matters: designer controls must exist before runtime setup,
            // and the question panel is created there before questions load into it.
            _evaluation = evaluation ?? throw new ArgumentNullException(nameof(evaluation));
            InitializeComponent();
            ConfigureForm();
            ConfigureRuntimeUi();
            UiStyleHelper.ApplyComfortScale(this, 10.5f);
            LoadQuestionsAndAnswers();
            // Runs at construction without showMessage, so a missing result only puts the
            // placeholder text in the box.
            LoadResult();
            RefreshParentQrActionText();
        }

        /// <summary>
        /// Sets the window title, size and font at runtime. These replace the Text and ClientSize
        /// values that InitializeComponent assigned just before.
        /// </summary>
        private void ConfigureForm()
        {
            Text = "警醒度评估录入";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(1080, 860);
            MinimumSize = new System.Drawing.Size(1280, 720);
            FormBorderStyle = FormBorderStyle.Sizable;
            BackColor = System.Drawing.Color.FromArgb(243, 246, 250);
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
        }

        /// <summary>
        /// Completes the UI that InitializeComponent leaves open: group box styles, the scrollable
        /// question panel, header values, button styles, click handlers and permission-based
        /// enabling.
        /// </summary>
        private void ConfigureRuntimeUi()
        {
            UiStyleHelper.ApplyGroupBoxStyle(_grpBasic, "评估信息");
            UiStyleHelper.ApplyGroupBoxStyle(_grpQuestions, "20 项评估题");
            UiStyleHelper.ApplyGroupBoxStyle(_grpResult, "评估结果");
            UiStyleHelper.ApplyGroupBoxStyle(_grpActions, "操作");

            _grpQuestions.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            _grpQuestions.BackColor = System.Drawing.Color.White;

            _pnlQuestions = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 4, 0, 0),
                AutoScroll = true,
                BackColor = System.Drawing.Color.White
            };
            _grpQuestions.Controls.Add(_pnlQuestions);
            // Docking follows z-order. Bringing the Fill panel to the front makes it dock last, so
            // it takes the space left below the Top-docked hint label instead of covering it.
            _pnlQuestions.BringToFront();

            // Header values come straight from the evaluation record. The time is shown to the
            // minute on a 24-hour clock.
            _lblEvalIdValue.Text = _evaluation.EvalId.ToString();
            _lblChildValue.Text = _evaluation.ChildName;
            _lblEvalTimeValue.Text = _evaluation.EvalTime.ToString("yyyy-MM-dd HH:mm");
            _lblAssessorValue.Text = _evaluation.AssessorUserName;

            // The result box is output only. RenderResult and LoadResult are the only methods that
            // write its text.
            _txtResult.ReadOnly = true;
            _txtResult.BackColor = System.Drawing.Color.White;
            _txtResult.ScrollBars = ScrollBars.Vertical;

            // The last argument matches each button's designer width: 126 for the first four
            // buttons, 162 for the QR button and 114 for Close.
            UiStyleHelper.ApplyActionButtonStyle(_btnSaveDraft, "保存草稿", UiStyleHelper.IconSave(), 126);
            UiStyleHelper.ApplyActionButtonStyle(_btnSubmit, "提交评估", UiStyleHelper.IconEval(), 126);
            UiStyleHelper.ApplyActionButtonStyle(_btnViewResult, "查看结果", UiStyleHelper.IconRefresh(), 126);
            UiStyleHelper.ApplyActionButtonStyle(_btnExport, "导出报告", UiStyleHelper.IconChild(), 126);
            UiStyleHelper.ApplyActionButtonStyle(_btnParentQr, "生成二维码", UiStyleHelper.IconRefresh(), 162);
            UiStyleHelper.ApplyActionButtonStyle(_btnClose, "关闭", UiStyleHelper.IconDelete(), 114);

            // SaveDraft and Submit catch their own exceptions. LoadResult, Export and the QR
            // action have no such catch around their service or helper calls.
            _btnSaveDraft.Click += (s, e) => SaveDraft();
            _btnSubmit.Click += (s, e) => Submit();
            // Unlike the constructor's call, this one passes showMessage, so the user sees the
            // service's message when no result is available.
            _btnViewResult.Click += (s, e) => LoadResult(showMessage: true);
            _btnExport.Click += (s, e) => Export();
            _btnParentQr.Click += (s, e) => HandleParentQrAction();
            _btnClose.Click += (s, e) => Close();
            // Row widths depend on the panel width, so every resize recomputes label and combo
            // positions.
            _pnlQuestions.Resize += (s, e) => RelayoutQuestionEditors();
            // Runs after the handlers are attached. It only toggles Enabled, so a disabled button
            // still keeps its handler.
            ApplyPermissionRestrictions();
        }

        /// <summary>
        /// This only sets which buttons are enabled. The service calls still receive the current
        /// user.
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
        /// Fetches the questions, builds the rows, then fetches the saved answers and selects them.
        /// A failed question lookup returns before anything is cleared, so any earlier rows stay as
        /// they were.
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
            // Sort order fixes both the on-screen order and the order in which answers are
            // collected.
            _questions.AddRange(questionResult.Data.OrderBy(item => item.SortOrder));
            BuildQuestionEditors();

            // Answers are only applied after the editors exist. If this call fails, the questions
            // stay shown with nothing selected.
            var answerResult = _service.GetAnswers(AppSession.CurrentUser, _evaluation.EvalId);
            if (!answerResult.Success)
            {
                MessageBox.Show(answerResult.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            foreach (var item in answerResult.Data)
            {
                // Answers for question ids with no editor are ignored. So are values outside 1–5,
                // which leave that question unanswered instead of throwing.
                if (_answerEditors.TryGetValue(item.QuestionId, out ComboBox editor) && item.AnswerValue >= 1 && item.AnswerValue <= 5)
                {
                    // The item index is the score minus one, so a saved 3 selects index 2. This
                    // only holds while _scoreOptions stays ordered 1 to 5.
                    editor.SelectedIndex = item.AnswerValue - 1;
                }
            }
        }

        /// <summary>
        /// Replaces all question rows with one label and one score combo per entry in _questions,
        /// and refills both Id maps to match.
        /// </summary>
        private void BuildQuestionEditors()
        {
            // Layout is suspended while controls are swapped so the panel does not relayout per
            // control. The finally block resumes it even if building throws.
            _pnlQuestions.SuspendLayout();
            try
            {
                // A rebuild removes and disposes the previous editors so repeated loads do not
                // leak handles or stack rows.
                foreach (Control control in _questionControls)
                {
                    _pnlQuestions.Controls.Remove(control);
                    control.Dispose();
                }
                _questionControls.Clear();
                _answerEditors.Clear();
                _questionLabels.Clear();

                // These positions are provisional. RelayoutQuestionEditors, called at the end,
                // replaces them using the panel's real width.
                int top = 8;
                foreach (AlertnessQuestion question in _questions)
                {
                    // AutoSize is off so the label wraps within the width RelayoutQuestionEditors
                    // gives it, instead of growing into one long line.
                    var lblQuestion = new Label
                    {
                        AutoSize = false,
                        Location = new System.Drawing.Point(18, top),
                        Size = new System.Drawing.Size(452, 42),
                        Text = FormatQuestionText(question),
                        ForeColor = System.Drawing.Color.FromArgb(31, 41, 55)
                    };

                    // DropDownList lets the user only pick one of the five items, never type a
                    // value, so SelectedIndex is always -1 or between 0 and 4.
                    var cmbScore = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Location = new System.Drawing.Point(478, top + 6),
                        Size = new System.Drawing.Size(132, 28)
                    };

                    foreach (ScoreOption item in _scoreOptions)
                    {
                        cmbScore.Items.Add(item.Text);
                    }
                    // -1 marks an unanswered question. CollectAnswers relies on it to skip the row
                    // or to throw.
                    cmbScore.SelectedIndex = -1;

                    _pnlQuestions.Controls.Add(lblQuestion);
                    _pnlQuestions.Controls.Add(cmbScore);
                    _questionControls.Add(lblQuestion);
                    _questionControls.Add(cmbScore);

                    // Editors are keyed by question Id. A duplicate Id keeps only the last editor
                    // in the maps, though both rows stay on screen.
                    _answerEditors[question.Id] = cmbScore;
                    _questionLabels[question.Id] = lblQuestion;
                    // The provisional row pitch of 52 is the 42-pixel default label height plus a
                    // 10-pixel gap.
                    top += 52;
                }

                RelayoutQuestionEditors();
            }
            finally
            {
                _pnlQuestions.ResumeLayout();
            }
        }

        /// <summary>
        /// Positions every row from the panel's current width and scroll position, giving each
        /// label the height its wrapped text needs. Runs after each rebuild and on every panel
        /// resize.
        /// </summary>
        private void RelayoutQuestionEditors()
        {
            // Resize can fire before the panel exists or before questions are loaded, so there is
            // nothing to place yet.
            if (_pnlQuestions == null || _questions.Count == 0)
            {
                return;
            }

            // The width the vertical scrollbar takes from the client area when it is showing,
            // otherwise 0.
            int extraWidth = _pnlQuestions.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
            // Keeps the combo clear of the vertical scrollbar when it is showing, but never
            // further left than 320. Example: width 640 with a 17-pixel scrollbar gives 640 - 17 -
            // 132 - 2 = 489.
            int comboLeft = Math.Max(320, _pnlQuestions.ClientSize.Width - extraWidth - 132 - 2);
            // The label fills the space from its left edge at 18 up to 12 pixels before the combo,
            // but is never narrower than 220. With comboLeft 489 that is 489 - 30 = 459.
            int labelWidth = Math.Max(220, comboLeft - 18 - 12);
            // In an AutoScroll panel, Location is relative to the visible area, so subtracting the
            // scroll value puts rows at their content positions. Example: scrolled by 100, the
            // first row goes to 8 - 100 = -92.
            int scrollOffset = _pnlQuestions.VerticalScroll.Value;
            int top = 8 - scrollOffset;

            for (int i = 0; i < _questions.Count; i++)
            {
                AlertnessQuestion question = _questions[i];
                if (!_answerEditors.TryGetValue(question.Id, out ComboBox combo) ||
                    !_questionLabels.TryGetValue(question.Id, out Label label))
                {
                    continue;
                }

                label.Location = new System.Drawing.Point(18, top);
                label.Size = new System.Drawing.Size(labelWidth, CalculateQuestionLabelHeight(label, labelWidth));
                // Centres the 28-pixel combo against a taller label. A 60-pixel label gives an
                // offset of (60 - 28) / 2 = 16.
                combo.Location = new System.Drawing.Point(comboLeft, top + Math.Max(0, (label.Height - 28) / 2));
                // The size is reset on every pass so the combo stays 132 by 28, which is what both
                // the comboLeft formula and the centring assume.
                combo.Size = new System.Drawing.Size(132, 28);
                // Anchored top and right so that, between relayouts, the combo keeps its distance
                // from the panel's right edge.
                combo.Anchor = AnchorStyles.Top | AnchorStyles.Right;

                // A row is as tall as its taller control plus a 12-pixel gap, so long wrapped
                // questions push later rows down.
                top += Math.Max(label.Height, combo.Height) + 12;
            }

            // Gives the panel a scroll height that reaches the last row plus an 8-pixel margin.
            // Without it the absolutely placed rows would not make the panel scroll.
            _pnlQuestions.AutoScrollMinSize = new System.Drawing.Size(0, top + scrollOffset + 8);
        }

        /// <summary>
        /// Puts the sort order in front of the formatted content. Example: SortOrder 3 with content
        /// "abc" gives "3. abc". A null question gives "".
        /// </summary>
        private static string FormatQuestionText(AlertnessQuestion question)
        {
            if (question == null)
            {
                return string.Empty;
            }

            string content = FormatStructuredContent(question.Content);
            return $"{question.SortOrder}. {content}";
        }

        /// <summary>
        /// Trims the text, then starts a new line at each of six section markers, which come in a
        /// colon form and a bracket form. Null or whitespace-only content gives "".
        /// </summary>
        private static string FormatStructuredContent(string content)
        {
            string text = (content ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return string.Empty;
            }

            // Line endings are normalised to bare "\n" first so the next replace yields one
            // Environment.NewLine per break. Without this an existing "\r\n" would come out
            // doubled.
            text = text.Replace("\r\n", "\n");
            text = text.Replace("\n", Environment.NewLine);
            // Each section marker is moved onto its own line. For example "A核心指标：B" becomes "A", a
            // line break, then "核心指标：B".
            text = text.Replace("核心指标：", Environment.NewLine + "核心指标：");
            text = text.Replace("观察场景：", Environment.NewLine + "观察场景：");
            text = text.Replace("判定标准：", Environment.NewLine + "判定标准：");
            text = text.Replace("【核心指标】", Environment.NewLine + "【核心指标】");
            text = text.Replace("【观察场景】", Environment.NewLine + "【观察场景】");
            text = text.Replace("【判定标准】", Environment.NewLine + "【判定标准】");

            // When the source already had a break before a marker, the inserted one made a blank
            // line, so one doubled break is collapsed back. A marker at the very start leaves a
            // leading break that TrimStart removes.
            text = text.Replace(Environment.NewLine + Environment.NewLine + "核心指标：", Environment.NewLine + "核心指标：");
            text = text.Replace(Environment.NewLine + Environment.NewLine + "观察场景：", Environment.NewLine + "观察场景：");
            text = text.Replace(Environment.NewLine + Environment.NewLine + "判定标准：", Environment.NewLine + "判定标准：");
            text = text.Replace(Environment.NewLine + Environment.NewLine + "【核心指标】", Environment.NewLine + "【核心指标】");
            text = text.Replace(Environment.NewLine + Environment.NewLine + "【观察场景】", Environment.NewLine + "【观察场景】");
            text = text.Replace(Environment.NewLine + Environment.NewLine + "【判定标准】", Environment.NewLine + "【判定标准】");

            return text.TrimStart();
        }

        /// <summary>
        /// Returns the pixel height a label needs to show its text wrapped at the given width. With
        /// no label, or a width of zero or less, it returns the 42-pixel default.
        /// </summary>
        private static int CalculateQuestionLabelHeight(Label label, int width)
        {
            if (label == null || width <= 0)
            {
                return 42;
            }

            string text = label.Text ?? string.Empty;
            // Measuring with unlimited height returns the full wrapped height at the given width.
            // The result gets 8 pixels of padding and never drops below the 42-pixel default row.
            var proposedSize = new System.Drawing.Size(width, int.MaxValue);
            TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            System.Drawing.Size size = TextRenderer.MeasureText(text, label.Font, proposedSize, flags);
            // Example: text measuring 51 pixels high gives 59, while text measuring 20 gives 28,
            // which is raised to 42.
            return Math.Max(42, size.Height + 8);
        }

        /// <summary>
        /// Reads the score combos in question order. With requireAll false, unanswered questions
        /// are left out so a draft can be partial. With true, the first unanswered question throws.
        /// </summary>
        private List<AlertnessAnswerItem> CollectAnswers(bool requireAll)
        {
            var answers = new List<AlertnessAnswerItem>();
            foreach (AlertnessQuestion question in _questions)
            {
                if (!_answerEditors.TryGetValue(question.Id, out ComboBox combo))
                {
                    continue;
                }

                if (combo.SelectedIndex < 0)
                {
                    if (requireAll)
                    {
                        // This exception is thrown before any service call, so an incomplete
                        // submission sends nothing. Submit's catch shows it as a prompt naming the
                        // first unanswered question in sort order.
                        throw new InvalidOperationException($"第 {question.SortOrder} 题尚未作答。");
                    }
                    continue;
                }

                // Turns the item position back into a score (index 2 → 3). Reordering
                // _scoreOptions would change every stored answer.
                int score = combo.SelectedIndex + 1;
                answers.Add(new AlertnessAnswerItem
                {
                    QuestionId = question.Id,
                    QuestionCode = question.QuestionCode,
                    AnswerValue = score
                });
            }

            return answers;
        }

        /// <summary>
        /// Saves whatever is answered so far and passes the fixed source string "WINFORM". The
        /// service message is shown either way, with a warning icon on failure.
        /// </summary>
        private void SaveDraft()
        {
            try
            {
                OperationResult result = _service.SaveDraft(AppSession.CurrentUser, _evaluation.EvalId, CollectAnswers(false), "WINFORM");
                MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK,
                    result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                RefreshParentQrActionText();
            }
            catch (Exception ex)
            {
                // Exceptions from collecting answers or from the service land here and are shown
                // as a warning. The QR button text is then not refreshed.
                MessageBox.Show(ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Requires every question to be answered and submits. On success it renders the returned
        /// result at once, without a separate lookup.
        /// </summary>
        private void Submit()
        {
            try
            {
                OperationResult<AlertnessAssessmentResult> result = _service.Submit(AppSession.CurrentUser, _evaluation.EvalId, CollectAnswers(true), "WINFORM");
                MessageBox.Show(result.Message, result.Success ? "提示" : "错误", MessageBoxButtons.OK,
                    result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // A failed submit leaves the previous result text unchanged.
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
        /// Loads the stored result for this evaluation and renders it, or writes placeholder text
        /// when the service reports failure.
        /// </summary>
        private void LoadResult(bool showMessage = false)
        {
            OperationResult<AlertnessAssessmentResult> result = _service.GetResult(AppSession.CurrentUser, _evaluation.EvalId);
            if (!result.Success)
            {
                // A failed lookup is treated as "no result yet". The service message is shown only
                // when the user asked with the button.
                _txtResult.Text = "当前尚未生成评估结果。\r\n\r\n请先完成 20 题作答并提交。";
                if (showMessage)
                {
                    MessageBox.Show(result.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            RenderResult(result.Data);
        }

        /// <summary>
        /// Builds the result text from two sections cut out of the tagged conclusion, the strategy
        /// result and the four raw scores. A null result clears the box.
        /// </summary>
        private void RenderResult(AlertnessAssessmentResult result)
        {
            if (result == null)
            {
                _txtResult.Text = string.Empty;
                return;
            }

            // Abnormal data replaces the whole result text so no scores are shown.
            if (result.IsAbnormalData)
            {
                _txtResult.Text = "【数据异常】\r\n\r\n检测到四个维度的分数完全相同且都为异常值，评估数据不准确。\r\n\r\n请返回数据录入页面，重新填入正确的数据。";
                return;
            }

            // Both values are cut from the same Conclusion string at their tags. A missing tag
            // gives the default sentence used below.
            string arousalLevel = ExtractTaggedConclusion(result.Conclusion, "【警醒度异常结论】");
            string processingPattern = ExtractTaggedConclusion(result.Conclusion, "【类型诊断】");

            // The three text sections go through NormalizeSeverityDisplay, so a leading severity
            // word is followed by a comma instead of a colon. Scores are shown as stored.
            _txtResult.Text =
                $"姓名：{result.ChildName}\r\n\r\n" +
                $"警醒度：{NormalizeSeverityDisplay(string.IsNullOrWhiteSpace(arousalLevel) ? "未见明确高/低警醒度异常倾向。" : arousalLevel)}\r\n\r\n" +
                $"行为策略：{NormalizeSeverityDisplay(result.StrategyResult)}\r\n\r\n" +
                $"类型诊断：{NormalizeSeverityDisplay(string.IsNullOrWhiteSpace(processingPattern) ? "暂不建议进行类型判定，以通用观察和日常支持为主。" : processingPattern)}\r\n\r\n" +
                $"评估数据：\r\n" +
                $"感觉寻求型（Sensory Seeking）：{result.ScoreA}\r\n" +
                $"感觉注册不良型（Low Registration）：{result.ScoreB}\r\n" +
                $"感觉逃避型（Avoiding）：{result.ScoreC}\r\n" +
                $"感觉敏感型（Sensitivity）：{result.ScoreD}";
        }

        /// <summary>
        /// Returns the trimmed text between a tag and the next full-width opening bracket, using
        /// ordinal matching. Example: conclusion "【A】x【B】y" with tag "【A】" gives "x".
        /// </summary>
        private static string ExtractTaggedConclusion(string conclusion, string tag)
        {
            string text = (conclusion ?? string.Empty).Trim();
            if (text.Length == 0 || string.IsNullOrWhiteSpace(tag))
            {
                return string.Empty;
            }

            int start = text.IndexOf(tag, StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }

            start += tag.Length;
            // The tagged value runs from just after the tag up to the next "【". If no "【" comes
            // after it, the value runs to the end of the text. A missing tag or empty conclusion
            // yields "", which the caller replaces with default wording.
            int end = text.IndexOf("【", start, StringComparison.Ordinal);
            // When IndexOf finds a bracket, end is always at least start because the search began
            // there. A result of -1 takes the second branch.
            string value = end >= start
                ? text.Substring(start, end - start)
                : text.Substring(start);
            return value.Trim();
        }

        /// <summary>
        /// Swaps the colon after a leading severity word for a comma, for display only.
        /// </summary>
        private static string NormalizeSeverityDisplay(string text)
        {
            string value = (text ?? string.Empty).Trim();
            if (value.StartsWith("正常：", StringComparison.Ordinal) ||
                value.StartsWith("边缘：", StringComparison.Ordinal) ||
                value.StartsWith("异常：", StringComparison.Ordinal))
            {
                // Only the first full-width colon is replaced, so "异常：x：y" becomes "异常，x：y". Text
                // without one of the three prefixes is returned trimmed but otherwise unchanged,
                // and null becomes "".
                int index = value.IndexOf('：');
                if (index >= 0)
                {
                    return value.Substring(0, index) + "，" + value.Substring(index + 1);
                }
            }

            return value;
        }

        /// <summary>
        /// Checks the stored result, asks for a PDF path, has the service write the report and
        /// opens the file on success. Cancelling the dialog returns before the service call and
        /// before the QR text refresh.
        /// </summary>
        private void Export()
        {
            // Only a successfully loaded abnormal result blocks export. If the lookup fails,
            // export goes ahead and the service decides.
            OperationResult<AlertnessAssessmentResult> resultCheck = _service.GetResult(AppSession.CurrentUser, _evaluation.EvalId);
            if (resultCheck.Success && (resultCheck.Data?.IsAbnormalData ?? false))
            {
                MessageBox.Show(
                    "检测到四个维度的分数完全相同且都为异常值，评估数据不准确。\r\n\r\n请返回数据录入页面，重新填入正确的数据。",
                    "数据异常",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            string defaultFileName = BuildDefaultReportFileName();
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "PDF 文件 (*.pdf)|*.pdf";
                dialog.DefaultExt = "pdf";
                dialog.AddExtension = true;
                dialog.FileName = defaultFileName;
                // The dialog opens on the current user's desktop with the suggested name, and
                // AddExtension appends .pdf when the user leaves it off.
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The service receives the path the user chose and returns a path in Data. That
                // returned path is the one shown in the message and the one opened.
                OperationResult<string> result = _service.ExportReport(AppSession.CurrentUser, _evaluation.EvalId, dialog.FileName);
                MessageBox.Show(result.Message + (result.Success ? "\r\n\r\n文件：" + result.Data : string.Empty),
                    result.Success ? "提示" : "错误", MessageBoxButtons.OK,
                    result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

                // 如果导出成功，自动打开文件
                if (result.Success && File.Exists(result.Data))
                {
                    try
                    {
                        // Opens the file with its associated program. Failure is shown only as
                        // information, because the file has already been written.
                        System.Diagnostics.Process.Start(result.Data);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"文件已导出，但自动打开失败：{ex.Message}", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            // The parent QR button text is refreshed after each action so it reflects whatever
            // state ParentQrActionHelper reports.
            RefreshParentQrActionText();
        }

        /// <summary>
        /// Hands the form and the evaluation id to ParentQrActionHelper, then updates the button
        /// text through the same helper.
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
        /// Joins the trimmed child name, a fixed report title and the evaluation date as year,
        /// month and day into a .pdf name, then sanitises it.
        /// </summary>
        private string BuildDefaultReportFileName()
        {
            // A blank child name falls back to "未命名" so the default file name never starts with an
            // underscore.
            string childName = string.IsNullOrWhiteSpace(_evaluation.ChildName)
                ? "未命名"
                : _evaluation.ChildName.Trim();
            string evalDate = _evaluation.EvalTime.ToString("yyyy年MM月dd日");
            string raw = $"{childName}_感觉处理模式评估报告_{evalDate}.pdf";
            return SanitizeFileName(raw);
        }

        /// <summary>
        /// Only file-name characters are replaced. The input is expected to be a bare name, not a
        /// path, because separators would be turned into '_'.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            string result = fileName;
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                // Each character the file system rejects becomes '_', so a name such as "A/B"
                // becomes "A_B".
                result = result.Replace(invalid, '_');
            }
            return result;
        }

        /// <summary>
        /// Disposes the designer container when disposing. The dynamic question controls are
        /// children of the panel, so they are disposed with the form's control tree.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the fixed layout. A root table has an 82-pixel header row above a filling row.
        /// That row holds a table with a filling question column and a 450-pixel right column,
        /// which splits into a filling result area and a 154-pixel action area. The six action
        /// buttons flow into a three-column, two-row table.
        /// </summary>
        private void InitializeComponent()
        {
            _grpBasic = new GroupBox();
            _lblEvalId = new Label();
            _lblEvalIdValue = new Label();
            _lblChild = new Label();
            _lblChildValue = new Label();
            _lblEvalTime = new Label();
            _lblEvalTimeValue = new Label();
            _lblAssessor = new Label();
            _lblAssessorValue = new Label();
            _grpQuestions = new GroupBox();
            _lblQuestionHint = new Label();
            _grpResult = new GroupBox();
            _txtResult = new TextBox();
            _grpActions = new GroupBox();
            _btnSaveDraft = new Button();
            _btnSubmit = new Button();
            _btnViewResult = new Button();
            _btnExport = new Button();
            _btnParentQr = new Button();
            _btnClose = new Button();
            _layoutRoot = new TableLayoutPanel();
            _pnlMain = new Panel();
            _layoutMain = new TableLayoutPanel();
            _layoutRight = new TableLayoutPanel();
            _layoutLeft = new TableLayoutPanel();
            _pnlActionButtons = new TableLayoutPanel();
            _grpBasic.SuspendLayout();
            _grpQuestions.SuspendLayout();
            _grpResult.SuspendLayout();
            _grpActions.SuspendLayout();
            _layoutRoot.SuspendLayout();
            _pnlMain.SuspendLayout();
            _layoutMain.SuspendLayout();
            _layoutRight.SuspendLayout();
            _layoutLeft.SuspendLayout();
            _pnlActionButtons.SuspendLayout();
            SuspendLayout();
            // 
            // _layoutRoot
            // 
            _layoutRoot.ColumnCount = 1;
            _layoutRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layoutRoot.Controls.Add(_grpBasic, 0, 0);
            _layoutRoot.Controls.Add(_pnlMain, 0, 1);
            _layoutRoot.Dock = DockStyle.Fill;
            _layoutRoot.Location = new System.Drawing.Point(10, 10);
            _layoutRoot.Margin = new Padding(0);
            _layoutRoot.Name = "_layoutRoot";
            _layoutRoot.RowCount = 2;
            _layoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
            _layoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _layoutRoot.Size = new System.Drawing.Size(1060, 840);
            _layoutRoot.TabIndex = 0;
            // 
            // _pnlMain
            // 
            _pnlMain.Controls.Add(_layoutMain);
            _pnlMain.Dock = DockStyle.Fill;
            _pnlMain.Location = new System.Drawing.Point(0, 82);
            _pnlMain.Margin = new Padding(0, 4, 0, 0);
            _pnlMain.Name = "_pnlMain";
            _pnlMain.Size = new System.Drawing.Size(1060, 758);
            _pnlMain.TabIndex = 1;
            // 
            // _layoutMain
            // 
            _layoutMain.ColumnCount = 2;
            _layoutMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layoutMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 450F));
            _layoutMain.Controls.Add(_layoutLeft, 0, 0);
            _layoutMain.Controls.Add(_layoutRight, 1, 0);
            _layoutMain.Dock = DockStyle.Fill;
            _layoutMain.Location = new System.Drawing.Point(0, 0);
            _layoutMain.Margin = new Padding(0);
            _layoutMain.Name = "_layoutMain";
            _layoutMain.RowCount = 1;
            _layoutMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _layoutMain.Size = new System.Drawing.Size(1060, 758);
            _layoutMain.TabIndex = 0;
            // 
            // _layoutRight
            // 
            _layoutRight.ColumnCount = 1;
            _layoutRight.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layoutRight.Controls.Add(_grpResult, 0, 0);
            _layoutRight.Controls.Add(_grpActions, 0, 1);
            _layoutRight.Dock = DockStyle.Fill;
            _layoutRight.Location = new System.Drawing.Point(682, 0);
            _layoutRight.Margin = new Padding(12, 0, 0, 0);
            _layoutRight.Name = "_layoutRight";
            _layoutRight.RowCount = 2;
            _layoutRight.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _layoutRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 154F));
            _layoutRight.Size = new System.Drawing.Size(438, 758);
            _layoutRight.TabIndex = 1;
            // 
            // _layoutLeft
            // 
            _layoutLeft.ColumnCount = 1;
            _layoutLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _layoutLeft.Controls.Add(_grpQuestions, 0, 0);
            _layoutLeft.Dock = DockStyle.Fill;
            _layoutLeft.Location = new System.Drawing.Point(0, 0);
            _layoutLeft.Margin = new Padding(0);
            _layoutLeft.Name = "_layoutLeft";
            _layoutLeft.RowCount = 1;
            _layoutLeft.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _layoutLeft.Size = new System.Drawing.Size(670, 758);
            _layoutLeft.TabIndex = 0;
            // 
            // _grpBasic
            // 
            _grpBasic.Controls.Add(_lblEvalId);
            _grpBasic.Controls.Add(_lblEvalIdValue);
            _grpBasic.Controls.Add(_lblChild);
            _grpBasic.Controls.Add(_lblChildValue);
            _grpBasic.Controls.Add(_lblEvalTime);
            _grpBasic.Controls.Add(_lblEvalTimeValue);
            _grpBasic.Controls.Add(_lblAssessor);
            _grpBasic.Controls.Add(_lblAssessorValue);
            _grpBasic.Dock = DockStyle.Fill;
            _grpBasic.Location = new System.Drawing.Point(0, 0);
            _grpBasic.Name = "_grpBasic";
            _grpBasic.Margin = new Padding(0);
            _grpBasic.Size = new System.Drawing.Size(1060, 82);
            _grpBasic.TabIndex = 0;
            _grpBasic.TabStop = false;
            _grpBasic.Text = "评估信息";
            // 
            // _lblEvalId
            // 
            _lblEvalId.Location = new System.Drawing.Point(20, 28);
            _lblEvalId.Name = "_lblEvalId";
            _lblEvalId.Size = new System.Drawing.Size(72, 22);
            _lblEvalId.TabIndex = 0;
            _lblEvalId.Text = "评估编号";
            _lblEvalId.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _lblEvalIdValue
            // 
            _lblEvalIdValue.Location = new System.Drawing.Point(96, 28);
            _lblEvalIdValue.Name = "_lblEvalIdValue";
            _lblEvalIdValue.Size = new System.Drawing.Size(120, 22);
            _lblEvalIdValue.TabIndex = 1;
            _lblEvalIdValue.Text = "-";
            _lblEvalIdValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _lblChild
            // 
            _lblChild.Location = new System.Drawing.Point(236, 28);
            _lblChild.Name = "_lblChild";
            _lblChild.Size = new System.Drawing.Size(72, 22);
            _lblChild.TabIndex = 2;
            _lblChild.Text = "儿童姓名";
            _lblChild.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _lblChildValue
            // 
            _lblChildValue.Location = new System.Drawing.Point(312, 28);
            _lblChildValue.Name = "_lblChildValue";
            _lblChildValue.Size = new System.Drawing.Size(140, 22);
            _lblChildValue.TabIndex = 3;
            _lblChildValue.Text = "-";
            _lblChildValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _lblEvalTime
            // 
            _lblEvalTime.Location = new System.Drawing.Point(488, 28);
            _lblEvalTime.Name = "_lblEvalTime";
            _lblEvalTime.Size = new System.Drawing.Size(72, 22);
            _lblEvalTime.TabIndex = 4;
            _lblEvalTime.Text = "评估时间";
            _lblEvalTime.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _lblEvalTimeValue
            // 
            _lblEvalTimeValue.Location = new System.Drawing.Point(564, 28);
            _lblEvalTimeValue.Name = "_lblEvalTimeValue";
            _lblEvalTimeValue.Size = new System.Drawing.Size(160, 22);
            _lblEvalTimeValue.TabIndex = 5;
            _lblEvalTimeValue.Text = "-";
            _lblEvalTimeValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _lblAssessor
            // 
            _lblAssessor.Location = new System.Drawing.Point(752, 28);
            _lblAssessor.Name = "_lblAssessor";
            _lblAssessor.Size = new System.Drawing.Size(72, 22);
            _lblAssessor.TabIndex = 6;
            _lblAssessor.Text = "评估人员";
            _lblAssessor.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _lblAssessorValue
            // 
            _lblAssessorValue.Location = new System.Drawing.Point(828, 28);
            _lblAssessorValue.Name = "_lblAssessorValue";
            _lblAssessorValue.Size = new System.Drawing.Size(180, 22);
            _lblAssessorValue.TabIndex = 7;
            _lblAssessorValue.Text = "-";
            _lblAssessorValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _grpQuestions
            // 
            _grpQuestions.Controls.Add(_lblQuestionHint);
            _grpQuestions.Dock = DockStyle.Fill;
            _grpQuestions.Location = new System.Drawing.Point(0, 0);
            _grpQuestions.Margin = new Padding(0);
            _grpQuestions.Name = "_grpQuestions";
            _grpQuestions.Size = new System.Drawing.Size(670, 758);
            _grpQuestions.TabIndex = 1;
            _grpQuestions.TabStop = false;
            _grpQuestions.Text = "20 项评估题";
            // 
            // _lblQuestionHint
            // 
            _lblQuestionHint.ForeColor = System.Drawing.Color.FromArgb(75, 85, 99);
            _lblQuestionHint.Location = new System.Drawing.Point(18, 28);
            _lblQuestionHint.Name = "_lblQuestionHint";
            _lblQuestionHint.Dock = DockStyle.Top;
            _lblQuestionHint.Size = new System.Drawing.Size(664, 30);
            _lblQuestionHint.TabIndex = 0;
            _lblQuestionHint.Text = "每题请选择 1-5 分。提交时必须全部完成作答。";
            // 
            // _grpResult
            // 
            _grpResult.Controls.Add(_txtResult);
            _grpResult.Dock = DockStyle.Fill;
            _grpResult.Location = new System.Drawing.Point(0, 0);
            _grpResult.Margin = new Padding(0, 0, 0, 12);
            _grpResult.Name = "_grpResult";
            _grpResult.Size = new System.Drawing.Size(438, 592);
            _grpResult.TabIndex = 2;
            _grpResult.TabStop = false;
            _grpResult.Text = "评估结果";
            // 
            // _txtResult
            // 
            _txtResult.Dock = DockStyle.Fill;
            _txtResult.Location = new System.Drawing.Point(3, 19);
            _txtResult.Multiline = true;
            _txtResult.Name = "_txtResult";
            _txtResult.Size = new System.Drawing.Size(432, 570);
            _txtResult.TabIndex = 0;
            // 
            // _grpActions
            // 
            _grpActions.Controls.Add(_pnlActionButtons);
            _grpActions.Dock = DockStyle.Fill;
            _grpActions.Location = new System.Drawing.Point(0, 604);
            _grpActions.Margin = new Padding(0);
            _grpActions.Name = "_grpActions";
            _grpActions.Size = new System.Drawing.Size(438, 154);
            _grpActions.TabIndex = 3;
            _grpActions.TabStop = false;
            _grpActions.Text = "操作";
            // 
            // _btnSaveDraft
            // 
            _btnSaveDraft.Anchor = AnchorStyles.None;
            _btnSaveDraft.Margin = new Padding(3, 3, 3, 6);
            _btnSaveDraft.Name = "_btnSaveDraft";
            _btnSaveDraft.Size = new System.Drawing.Size(126, 42);
            _btnSaveDraft.TabIndex = 0;
            _btnSaveDraft.Text = "保存草稿";
            _btnSaveDraft.UseVisualStyleBackColor = true;
            // 
            // _btnSubmit
            // 
            _btnSubmit.Anchor = AnchorStyles.None;
            _btnSubmit.Margin = new Padding(3, 3, 3, 6);
            _btnSubmit.Name = "_btnSubmit";
            _btnSubmit.Size = new System.Drawing.Size(126, 42);
            _btnSubmit.TabIndex = 1;
            _btnSubmit.Text = "提交评估";
            _btnSubmit.UseVisualStyleBackColor = true;
            // 
            // _btnViewResult
            // 
            _btnViewResult.Anchor = AnchorStyles.None;
            _btnViewResult.Margin = new Padding(3, 3, 3, 6);
            _btnViewResult.Name = "_btnViewResult";
            _btnViewResult.Size = new System.Drawing.Size(126, 42);
            _btnViewResult.TabIndex = 2;
            _btnViewResult.Text = "查看结果";
            _btnViewResult.UseVisualStyleBackColor = true;
            // 
            // _btnExport
            // 
            _btnExport.Anchor = AnchorStyles.None;
            _btnExport.Margin = new Padding(3, 6, 3, 3);
            _btnExport.Name = "_btnExport";
            _btnExport.Size = new System.Drawing.Size(126, 42);
            _btnExport.TabIndex = 3;
            _btnExport.Text = "导出报告";
            _btnExport.UseVisualStyleBackColor = true;
            // 
            // _btnParentQr
            // 
            _btnParentQr.Anchor = AnchorStyles.None;
            _btnParentQr.Margin = new Padding(3, 6, 3, 3);
            _btnParentQr.Name = "_btnParentQr";
            _btnParentQr.Size = new System.Drawing.Size(162, 42);
            _btnParentQr.TabIndex = 4;
            _btnParentQr.Text = "生成二维码";
            _btnParentQr.UseVisualStyleBackColor = true;
            // 
            // _btnClose
            // 
            _btnClose.Anchor = AnchorStyles.None;
            _btnClose.Margin = new Padding(3, 6, 3, 3);
            _btnClose.Name = "_btnClose";
            _btnClose.Size = new System.Drawing.Size(114, 42);
            _btnClose.TabIndex = 5;
            _btnClose.Text = "关闭";
            _btnClose.UseVisualStyleBackColor = true;
            // 
            // _pnlActionButtons
            // 
            _pnlActionButtons.ColumnCount = 3;
            _pnlActionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            _pnlActionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            _pnlActionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            _pnlActionButtons.Controls.Add(_btnSaveDraft);
            _pnlActionButtons.Controls.Add(_btnSubmit);
            _pnlActionButtons.Controls.Add(_btnViewResult);
            _pnlActionButtons.Controls.Add(_btnExport);
            _pnlActionButtons.Controls.Add(_btnParentQr);
            _pnlActionButtons.Controls.Add(_btnClose);
            _pnlActionButtons.Dock = DockStyle.Fill;
            _pnlActionButtons.Location = new System.Drawing.Point(3, 19);
            _pnlActionButtons.Name = "_pnlActionButtons";
            _pnlActionButtons.Padding = new Padding(12, 15, 12, 10);
            _pnlActionButtons.RowCount = 2;
            _pnlActionButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            _pnlActionButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            _pnlActionButtons.Size = new System.Drawing.Size(432, 132);
            _pnlActionButtons.TabIndex = 0;
            _pnlActionButtons.SetColumnSpan(_btnSaveDraft, 1);
            _pnlActionButtons.SetColumnSpan(_btnSubmit, 1);
            _pnlActionButtons.SetColumnSpan(_btnViewResult, 1);
            _pnlActionButtons.SetColumnSpan(_btnExport, 1);
            _pnlActionButtons.SetColumnSpan(_btnParentQr, 1);
            _pnlActionButtons.SetColumnSpan(_btnClose, 1);
            // 
            // AlertnessAssessmentEntryForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(1080, 860);
            Controls.Add(_layoutRoot);
            Padding = new Padding(10);
            Name = "AlertnessAssessmentEntryForm";
            Text = "AlertnessAssessmentEntryForm";
            _grpBasic.ResumeLayout(false);
            _grpQuestions.ResumeLayout(false);
            _grpResult.ResumeLayout(false);
            _grpResult.PerformLayout();
            _grpActions.ResumeLayout(false);
            _layoutRoot.ResumeLayout(false);
            _pnlMain.ResumeLayout(false);
            _layoutMain.ResumeLayout(false);
            _layoutRight.ResumeLayout(false);
            _layoutLeft.ResumeLayout(false);
            _pnlActionButtons.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Only Text is shown in the combo. The item's position, not Value, gives the score.
        /// </summary>
        private sealed class ScoreOption
        {
            public int Value { get; set; }
            /// <summary>
            /// The string added to the combo for each option, in list order.
            /// </summary>
            public string Text { get; set; }
        }
    }
}
