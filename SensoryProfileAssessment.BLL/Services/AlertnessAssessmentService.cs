/*
 * Runs a 20-item alertness questionnaire from start to finish. It checks a caller's rights to an
 * evaluation, stores draft or final answers, totals them into four dimension scores A to D,
 * derives age-calibrated verdicts and conclusion text, and renders a PDF report. Submit and
 * SubmitByParent save the answers, call Calculate, which sums the scores and hands off to
 * ApplyDerivedResultFields, then persist the result and update submit counters. GetResult reloads
 * a stored result and reruns ApplyDerivedResultFields so older rows follow the current thresholds.
 * ExportReport goes through GetResult, picks intervention text from database templates or built-in
 * lists, and draws pages through closures that share one moving cursor.
 */
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// Public methods validate the evaluation before touching data. Only SubmitByParent skips the
    /// caller checks, because it takes no user context.
    /// </summary>
    public class AlertnessAssessmentService
    {
        /// <summary>
        /// A Remark must start with this marker for ResolveAssessorName to read an assessor name
        /// from it. The match is ordinal and case-sensitive.
        /// </summary>
        private const string AssessorMetaPrefix = "[ASSESSOR]";
        /// <summary>
        /// Report layouts chosen by DetectInterventionScenario: a single top dimension at abnormal
        /// level; exactly two tied top dimensions within one group, A with B or C with D; or
        /// anything else.
        /// </summary>
        private enum InterventionScenario
        {
            SingleDimensionAbnormal,
            IntraGroupTie,
            Other
        }

        /// <summary>
        /// Age-band thresholds produced by ResolveCalibrationRule. The single-dimension limits
        /// apply to one score. The Combined limits apply to the pair sums A+B, C+D, A+C and B+D.
        /// IsEstimated is true only when neither a birth date nor a stored age was available.
        /// </summary>
        private sealed class AlertnessCalibrationRule
        {
            public int AgeInMonths { get; set; }
            public string AgeGroupLabel { get; set; }
            public int BorderlineMin { get; set; }
            public int BorderlineMax { get; set; }
            public int AbnormalMin { get; set; }
            /// <summary>
            /// In every band this equals AbnormalMin. It is the level that A and D must both reach
            /// for the dual-risk warning.
            /// </summary>
            public int DualRiskThreshold { get; set; }
            public int CombinedBorderlineMin { get; set; }
            public int CombinedBorderlineMax { get; set; }
            public int CombinedAbnormalMin { get; set; }
            public bool IsEstimated { get; set; }
        }

        /// <summary>
        /// Outcome of ResolveDominantResolution. An empty Code together with
        /// HasCrossThresholdTieConflict marks a top-score tie that spans the A/B and C/D groups.
        /// Downstream code treats that case as having no automatic type.
        /// </summary>
        private sealed class DominantResolution
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public bool HasCrossThresholdTieConflict { get; set; }
        }

        /// <summary>
        /// Input source tags stored with the answers. NormalizeInputSource maps any other text back
        /// to one of these three values.
        /// </summary>
        public const string InputSourceWebForm = "WEBFORM";
        public const string InputSourceWinForm = "WINFORM";
        public const string InputSourceParent = "PARENT";
        /// <summary>
        /// The repositories are created with each service instance and are not injected.
        /// </summary>
        private readonly AlertnessAssessmentRepository _repository = new AlertnessAssessmentRepository();
        private readonly ChildProfileRepository _childRepository = new ChildProfileRepository();
        private readonly InterventionTemplateRepository _interventionTemplateRepository = new InterventionTemplateRepository();
        private readonly EvaluationRepository _evaluationRepository = new EvaluationRepository();
        private readonly OrganizationRepository _organizationRepository = new OrganizationRepository();
        private readonly ReportExportLogRepository _exportLogRepository = new ReportExportLogRepository();

        /// <summary>
        /// Returns the question list ordered by SortOrder, then QuestionCode, after the same
        /// evaluation access check used for answers.
        /// </summary>
        public OperationResult<List<AlertnessQuestion>> GetQuestions(CurrentUserContext currentUser, long evalId)
        {
            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return OperationResult<List<AlertnessQuestion>>.Fail(accessResult.Message);
            }

            return OperationResult<List<AlertnessQuestion>>.Ok(_repository.GetQuestions().OrderBy(q => q.SortOrder).ThenBy(q => q.QuestionCode).ToList());
        }

        public OperationResult<List<AlertnessAnswerItem>> GetAnswers(CurrentUserContext currentUser, long evalId)
        {
            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return OperationResult<List<AlertnessAnswerItem>>.Fail(accessResult.Message);
            }

            return OperationResult<List<AlertnessAnswerItem>>.Ok(_repository.GetAnswers(evalId));
        }

        /// <summary>
        /// Stores a partial answer set. It requires edit permission and evaluation access. Answers
        /// are cleaned by NormalizeAnswers and checked with requireAll false, so any count is
        /// accepted, including none.
        /// </summary>
        public OperationResult SaveDraft(CurrentUserContext currentUser, long evalId, List<AlertnessAnswerItem> answers, string inputSource = InputSourceWebForm)
        {
            if (currentUser == null || !currentUser.HasEditEvalPermission)
            {
                return OperationResult.Fail("无权限执行该操作（权限点：EVAL_EDIT）。");
            }

            // The permission check runs before the evaluation lookup, so a caller without edit
            // rights gets the permission message even for a missing evaluation.
            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return accessResult;
            }

            var normalizedAnswers = NormalizeAnswers(answers);
            var validationMessage = ValidateAnswerValues(normalizedAnswers, false);
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                return OperationResult.Fail(validationMessage);
            }

            // The source text is normalized, so an unknown or empty inputSource is stored as
            // WEBFORM.
            _repository.SaveAnswers(evalId, normalizedAnswers, NormalizeInputSource(inputSource));
            return OperationResult.Ok("草稿已保存。");
        }

        /// <summary>
        /// Final submission. It runs the same checks as SaveDraft but requires all 20 answers. The
        /// answers and then the computed result are saved before the submit counters run. A counter
        /// failure therefore returns an error while the saved answers and result stay in place.
        /// </summary>
        public OperationResult<AlertnessAssessmentResult> Submit(CurrentUserContext currentUser, long evalId, List<AlertnessAnswerItem> answers, string inputSource = InputSourceWebForm)
        {
            if (currentUser == null || !currentUser.HasEditEvalPermission)
            {
                return OperationResult<AlertnessAssessmentResult>.Fail("无权限执行该操作（权限点：EVAL_EDIT）。");
            }

            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return OperationResult<AlertnessAssessmentResult>.Fail(accessResult.Message);
            }

            // NormalizeAnswers drops items outside 1 to 5 before validation. On submit, such an
            // item lowers the count and produces the 20-answer message rather than the range
            // message.
            var normalizedAnswers = NormalizeAnswers(answers);
            var validationMessage = ValidateAnswerValues(normalizedAnswers, true);
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                return OperationResult<AlertnessAssessmentResult>.Fail(validationMessage);
            }

            _repository.SaveAnswers(evalId, normalizedAnswers, NormalizeInputSource(inputSource));
            // The evaluation is reloaded because Calculate needs its id, child name, birth date
            // and evaluation time to choose the age band.
            var eval = _evaluationRepository.GetById(evalId);
            // Questions are read from the repository so that each answer can be matched to its
            // dimension code.
            var result = Calculate(eval, normalizedAnswers, _repository.GetQuestions());
            _repository.SaveResult(result);

            var submitCounterResult = EnsureSubmitCounters(eval);
            if (!submitCounterResult.Success)
            {
                return OperationResult<AlertnessAssessmentResult>.Fail(submitCounterResult.Message);
            }

            return OperationResult<AlertnessAssessmentResult>.Ok(result, "");
        }

        /// <summary>
        /// Parent-facing submission with no user context. Only the evaluation id and type are
        /// checked, and the answers are always stored with the PARENT source tag. Otherwise it
        /// follows Submit step for step, including the counter call after the result is saved.
        /// </summary>
        public OperationResult<AlertnessAssessmentResult> SubmitByParent(long evalId, List<AlertnessAnswerItem> answers)
        {
            var accessResult = ValidateEvalForParent(evalId);
            if (!accessResult.Success)
            {
                return OperationResult<AlertnessAssessmentResult>.Fail(accessResult.Message);
            }

            var normalizedAnswers = NormalizeAnswers(answers);
            var validationMessage = ValidateAnswerValues(normalizedAnswers, true);
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                return OperationResult<AlertnessAssessmentResult>.Fail(validationMessage);
            }

            _repository.SaveAnswers(evalId, normalizedAnswers, InputSourceParent);
            var eval = _evaluationRepository.GetById(evalId);
            var result = Calculate(eval, normalizedAnswers, _repository.GetQuestions());
            _repository.SaveResult(result);

            var submitCounterResult = EnsureSubmitCounters(eval);
            if (!submitCounterResult.Success)
            {
                return OperationResult<AlertnessAssessmentResult>.Fail(submitCounterResult.Message);
            }

            return OperationResult<AlertnessAssessmentResult>.Ok(result, "");
        }

        /// <summary>
        /// Maps the repository's integer status to a result. Any value of zero or more counts as
        /// success. The values -1, -2 and -9 map to the quota, missing-assessor and
        /// database-upgrade messages, and any other negative value gets a generic retry message.
        /// </summary>
        private OperationResult EnsureSubmitCounters(EvaluationRecord eval)
        {
            if (eval == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            var affected = _evaluationRepository.ConsumeQuotaAndIncrementUserOnFirstSubmit(eval.EvalId, eval.OrgId, eval.AssessorUserId);
            if (affected >= 0)
            {
                return OperationResult.Ok();
            }

            if (affected == -1)
            {
                return OperationResult.Fail("机构授权数不足，提交失败。");
            }

            if (affected == -2)
            {
                return OperationResult.Fail("评估人员不存在，提交失败。");
            }

            if (affected == -9)
            {
                return OperationResult.Fail("数据库未完成升级，请先执行脚本 db/31_eval_submit_quota_counter.sql。");
            }

            return OperationResult.Fail("提交失败，请稍后重试。");
        }

        /// <summary>
        /// Loads a stored result and brings its derived fields in line with the current rules. It
        /// needs result-view permission plus evaluation access. A missing result is reported as not
        /// yet submitted.
        /// </summary>
        public OperationResult<AlertnessAssessmentResult> GetResult(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null || !currentUser.HasViewResultPermission)
            {
                return OperationResult<AlertnessAssessmentResult>.Fail("无权限执行该操作（权限点：RESULT_VIEW）。");
            }

            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return OperationResult<AlertnessAssessmentResult>.Fail(accessResult.Message);
            }

            var result = _repository.GetResult(evalId);
            if (result == null)
            {
                return OperationResult<AlertnessAssessmentResult>.Fail("当前评估尚未生成结果，请先提交评估。");
            }

            var eval = _evaluationRepository.GetById(evalId);
            // The scores are kept. Only the age band, verdict texts, dominant type and conclusion
            // are recomputed from them. The row is written back only when one of those fields
            // differs, so GetResult can save as a side effect.
            var normalizedChanged = NormalizeStoredResultByCurrentRule(result, eval);
            if (normalizedChanged)
            {
                _repository.SaveResult(result);
            }

            return OperationResult<AlertnessAssessmentResult>.Ok(result, "");
        }

        public OperationResult<string> ExportReport(CurrentUserContext currentUser, long evalId)
        {
            return ExportReport(currentUser, evalId, null);
        }

        /// <summary>
        /// Builds the PDF. It needs export permission and, through GetResult, result-view
        /// permission and evaluation access as well. On success it returns the final file path.
        /// </summary>
        public OperationResult<string> ExportReport(CurrentUserContext currentUser, long evalId, string targetFilePath)
        {
            if (currentUser == null || !currentUser.HasExportReportPermission)
            {
                return OperationResult<string>.Fail("无权限执行该操作（权限点：REPORT_EXPORT）。");
            }

            var getResultResult = GetResult(currentUser, evalId);
            if (!getResultResult.Success)
            {
                return OperationResult<string>.Fail(getResultResult.Message);
            }

            var result = getResultResult.Data;
            // Refuses to export when all four scores are equal and at the abnormal level, which is
            // the case ApplyDerivedResultFields flags as IsAbnormalData.
            if (result?.IsAbnormalData == true)
            {
                return OperationResult<string>.Fail("检测到四个维度的分数完全相同且都为异常值，评估数据不准确。");
            }
            string filePath = targetFilePath;
            // With no target path, the file goes to an Exports folder under the application base
            // directory. It is named from the child name passed through
            // PdfReportHelper.SanitizeFileName plus a local timestamp to the second.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                string childName = PdfReportHelper.SanitizeFileName(result.ChildName);
                string fileName = $"AlertnessReport_{childName}_{DateTime.Now:yyyyMMddHHmmss}.pdf";
                string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exports");
                // Directory creation here and below happens outside the try block. An I/O error at
                // this point therefore propagates to the caller instead of becoming a failed
                // result.
                Directory.CreateDirectory(directory);
                filePath = Path.Combine(directory, fileName);
            }
            else
            {
                // A bare file name has no directory part, so no folder is created and the path
                // stays relative to the current directory.
                string folder = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }

            // Forces a .pdf extension: out.txt becomes out.pdf and report becomes report.pdf. The
            // check ignores case, so OUT.PDF is kept as it is.
            if (!string.Equals(Path.GetExtension(filePath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                filePath = Path.ChangeExtension(filePath, ".pdf");
            }

            try
            {
                // Intervention text is resolved before anything is drawn. The template lookups
                // behind it go through the template repository.
                var interventionSections = GetInterventionSections(result);
                var eval = _evaluationRepository.GetById(evalId);
                var childProfile = eval == null ? null : _childRepository.GetById(eval.ChildId);
                var assessorName = ResolveAssessorName(eval);
                // Default organization label, used when the evaluation has no positive
                // organization id or the organization's name is blank.
                var organizationName = "机构名称";
                // The current time is used only when the evaluation record could not be reloaded.
                var evalTime = eval == null ? DateTime.Now : eval.EvalTime;
                if (eval != null && eval.OrgId > 0)
                {
                    var organization = _organizationRepository.GetById(eval.OrgId);
                    if (organization != null && !string.IsNullOrWhiteSpace(organization.OrgName))
                    {
                        organizationName = organization.OrgName.Trim();
                    }
                }

                BuildPdfReport(result, filePath, interventionSections, assessorName, organizationName, evalTime, childProfile);
                // The export log is written only after BuildPdfReport has saved the file. Any
                // exception during lookup, drawing or saving is caught and returned as a failed
                // result carrying the exception message.
                _exportLogRepository.Insert(evalId, "ALERTNESS_PDF", filePath, currentUser.UserId);
                return OperationResult<string>.Ok(filePath, "");
            }
            catch (Exception ex)
            {
                return OperationResult<string>.Fail("报告导出失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Checks run in this order: valid arguments, existing evaluation, alertness type, then the
        /// super-admin bypass, same organization, and finally that a non-org-admin is the
        /// evaluation's manager. Super admins skip the organization and manager checks but not the
        /// type check.
        /// </summary>
        private OperationResult ValidateEvalAccess(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null || evalId <= 0)
            {
                return OperationResult.Fail("评估参数无效。");
            }

            var eval = _evaluationRepository.GetById(evalId);
            if (eval == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            if (eval.EvalType != Model.Enums.EvalType.AlertnessAssessment)
            {
                return OperationResult.Fail("当前评估不是警醒度评估。");
            }

            if (currentUser.IsSuperAdmin)
            {
                return OperationResult.Ok();
            }

            if (eval.OrgId != currentUser.OrgId)
            {
                return OperationResult.Fail("无权访问其他机构评估。");
            }

            if (!currentUser.IsOrgAdmin && eval.ManagerUserId != currentUser.UserId)
            {
                return OperationResult.Fail("仅可访问本人管理的评估。");
            }

            return OperationResult.Ok();
        }

        /// <summary>
        /// Check for the parent path. It covers only a positive id, an existing evaluation and the
        /// alertness type, with no organization or manager test.
        /// </summary>
        private OperationResult ValidateEvalForParent(long evalId)
        {
            if (evalId <= 0)
            {
                return OperationResult.Fail("评估参数无效。");
            }

            var eval = _evaluationRepository.GetById(evalId);
            if (eval == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            if (eval.EvalType != Model.Enums.EvalType.AlertnessAssessment)
            {
                return OperationResult.Fail("当前评估不是警醒度评估。");
            }

            return OperationResult.Ok();
        }

        /// <summary>
        /// Returns an error message, or null when the answers pass. With requireAll, a null list or
        /// any count other than 20 fails. Without it, null and short lists pass. Every present
        /// value must be between 1 and 5.
        /// </summary>
        private static string ValidateAnswerValues(List<AlertnessAnswerItem> answers, bool requireAll)
        {
            if (answers == null)
            {
                return requireAll ? "请完成全部题目作答。" : null;
            }

            if (requireAll && answers.Count != 20)
            {
                return "20 道题必须全部作答。";
            }

            foreach (var answer in answers)
            {
                if (answer.AnswerValue < 1 || answer.AnswerValue > 5)
                {
                    return "题目答案必须在 1 到 5 之间。";
                }
            }

            return null;
        }

        /// <summary>
        /// Trims and upper-cases the input, so " winform " maps to WINFORM and "web" to WEBFORM.
        /// Anything unrecognized, empty or null also becomes WEBFORM.
        /// </summary>
        private static string NormalizeInputSource(string inputSource)
        {
            var normalized = (inputSource ?? string.Empty).Trim().ToUpperInvariant();
            switch (normalized)
            {
                case InputSourceWinForm:
                    return InputSourceWinForm;
                case InputSourceParent:
                    return InputSourceParent;
                case InputSourceWebForm:
                case "WEB":
                default:
                    return InputSourceWebForm;
            }
        }

        /// <summary>
        /// Cleans the raw answers. Null items, non-positive question ids and values outside 1 to 5
        /// are dropped. Duplicates keep the last entry for each question id in input order, and the
        /// list is sorted by question id. Example: (7,3), (7,5), (2,1) become (2,1), (7,5). A null
        /// list yields an empty list.
        /// </summary>
        private static List<AlertnessAnswerItem> NormalizeAnswers(List<AlertnessAnswerItem> answers)
        {
            if (answers == null)
            {
                return new List<AlertnessAnswerItem>();
            }

            return answers
                .Where(item => item != null && item.QuestionId > 0 && item.AnswerValue >= 1 && item.AnswerValue <= 5)
                .GroupBy(item => item.QuestionId)
                .Select(group => group.Last())
                .OrderBy(item => item.QuestionId)
                .ToList();
        }

        /// <summary>
        /// Sums the answer values per dimension. The inner join on question id drops answers to
        /// unknown questions and ignores unanswered questions. Dimension codes match
        /// case-insensitively, so a question coded "a" counts toward A. A question with any other
        /// code adds to no score.
        /// </summary>
        private static AlertnessAssessmentResult Calculate(EvaluationRecord eval, List<AlertnessAnswerItem> answers, List<AlertnessQuestion> questions)
        {
            var answerMap = questions
                .Join(
                    answers,
                    question => question.Id,
                    answer => answer.QuestionId,
                    (question, answer) => new
                    {
                        question.SortOrder,
                        question.DimensionCode,
                        AnswerValue = answer.AnswerValue
                    })
                .ToList();

            int scoreA = answerMap.Where(item => string.Equals(item.DimensionCode, "A", StringComparison.OrdinalIgnoreCase)).Sum(item => item.AnswerValue);
            int scoreB = answerMap.Where(item => string.Equals(item.DimensionCode, "B", StringComparison.OrdinalIgnoreCase)).Sum(item => item.AnswerValue);
            int scoreC = answerMap.Where(item => string.Equals(item.DimensionCode, "C", StringComparison.OrdinalIgnoreCase)).Sum(item => item.AnswerValue);
            int scoreD = answerMap.Where(item => string.Equals(item.DimensionCode, "D", StringComparison.OrdinalIgnoreCase)).Sum(item => item.AnswerValue);

            // Only the identity and scores are set here. Every verdict field is filled by
            // ApplyDerivedResultFields, so GetResult can later rerun the same derivation on stored
            // scores.
            var result = new AlertnessAssessmentResult
            {
                EvalId = eval.EvalId,
                ChildName = eval.ChildName ?? string.Empty,
                ScoreA = scoreA,
                ScoreB = scoreB,
                ScoreC = scoreC,
                ScoreD = scoreD
            };

            ApplyDerivedResultFields(result, eval);
            return result;
        }

        /// <summary>
        /// Composes the stored conclusion as tagged parts: an optional 【警醒度异常结论】 block followed by
        /// a blank line, then one 【类型诊断】 block. ExtractTaggedConclusion later splits the text on
        /// these tags, so their wording must stay stable. Severity follows maxScore against the
        /// single-dimension limits.
        /// </summary>
        private static string BuildConclusion(string childName, string dominantName, string dominantDesc, int maxScore, AlertnessCalibrationRule calibration, string arousalConclusionText, bool hasCrossThresholdTieConflict)
        {
            var sb = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(arousalConclusionText))
            {
                sb.AppendFormat("【警醒度异常结论】{0}", arousalConclusionText);
                sb.AppendLine();
                sb.AppendLine();
            }

            // With a cross-group tie the severity word is still given, but no type is named and
            // the text asks for manual confirmation.
            if (hasCrossThresholdTieConflict)
            {
                var typeDiagnosis = maxScore >= calibration.AbnormalMin
                    ? "异常"
                    : maxScore >= calibration.BorderlineMin ? "边缘" : "正常";
                sb.AppendFormat("【类型诊断】{0}（需复核）：暂不进行类型分型，建议结合场景观察与人工复核后再确定主导类型。", typeDiagnosis);
                return sb.ToString();
            }

            // Example in the over-30-month band: a maxScore of 17 reaches AbnormalMin 17 and reads
            // 异常. A score of 13 is at least 11, so it reads 边缘. A score of 10 falls through to 正常.
            if (maxScore >= calibration.AbnormalMin)
            {
                sb.AppendFormat("【类型诊断】异常：{0}，{1}。", dominantName, dominantDesc);
                return sb.ToString();
            }

            if (maxScore >= calibration.BorderlineMin)
            {
                sb.AppendFormat("【类型诊断】边缘：{0}，{1}。", dominantName, dominantDesc);
                return sb.ToString();
            }

            sb.Append("【类型诊断】正常：暂不建议进行类型判定，以通用观察和日常支持为主。");
            return sb.ToString();
        }

        /// <summary>
        /// Derives every verdict field from the four scores and the age band. A+B is compared with
        /// C+D for the threshold verdict and the arousal conclusion. A+C is compared with B+D for
        /// the behaviour strategy. This runs both on fresh submissions and on reloaded results, so
        /// it depends only on the scores and the evaluation record.
        /// </summary>
        private static void ApplyDerivedResultFields(AlertnessAssessmentResult result, EvaluationRecord eval)
        {
            if (result == null)
            {
                return;
            }

            // The stored AgeInMonths is passed along so that a result reloaded without a birth
            // date keeps its earlier age band.
            var calibration = ResolveCalibrationRule(eval, result);
            // The abnormal-data flag needs all four scores equal and at or above AbnormalMin.
            // Checking ScoreA alone is enough because all four scores are equal.
            bool allEqual = result.ScoreA == result.ScoreB && result.ScoreB == result.ScoreC && result.ScoreC == result.ScoreD;
            bool allAbnormal = result.ScoreA >= calibration.AbnormalMin;
            if (allEqual && allAbnormal)
            {
                result.IsAbnormalData = true;
            }

            int maxScore = Math.Max(Math.Max(result.ScoreA, result.ScoreB), Math.Max(result.ScoreC, result.ScoreD));
            var dominantResolution = ResolveDominantResolution(result, calibration);
            string dominantType = dominantResolution.Code;
            string dominantName = dominantResolution.Name;
            string dominantDesc = dominantResolution.Description;

            // Example: A=14, B=12, C=9, D=8 gives 26 against 17, so the high-threshold wording is
            // chosen. Equal sums give the balanced text.
            int highScore = result.ScoreA + result.ScoreB;
            int lowScore = result.ScoreC + result.ScoreD;
            string thresholdResult;
            if (highScore > lowScore)
            {
                thresholdResult = "高阈值（大胃王体质——大脑对刺激门槛太高，需要更多输入才能被激活）";
            }
            else if (lowScore > highScore)
            {
                thresholdResult = "低阈值（小杯子体质——大脑极易溢出，很少的输入就会过载）";
            }
            else
            {
                thresholdResult = "阈值均衡（高低阈值相当）";
            }

            int activeScore = result.ScoreA + result.ScoreC;
            int passiveScore = result.ScoreB + result.ScoreD;
            string strategyResult = BuildBehaviorStrategyConclusion(activeScore, passiveScore, calibration);
            // When no single dimension reaches BorderlineMin, this low-load text replaces whatever
            // the pair comparison chose.
            if (maxScore < calibration.BorderlineMin)
            {
                thresholdResult = "当前四维度分数整体处于较低水平，未见明确高阈值或低阈值偏向，神经阈值表现暂归为“阈值相对均衡（低负荷状态）”。现阶段以常规观察与日常支持为主。";
            }

            // Dual-risk warning: A and D must both be at or above DualRiskThreshold. In the
            // over-30-month band, A=17 with D=20 triggers it, while A=16 does not. Null means no
            // warning, and the PDF then omits the risk section.
            string warningText = result.ScoreA >= calibration.DualRiskThreshold && result.ScoreD >= calibration.DualRiskThreshold
                ? "矛盾多动型（A 寻求与 D 敏感同时极高），需人工复核并区分感觉寻求与应激性敏感。"
                : null;
            // This verdict uses the high/low pair sums, not the single maximum, so its severity
            // can differ from the type diagnosis.
            string arousalConclusion = BuildArousalAbnormalConclusion(highScore, lowScore, calibration);

            result.AgeInMonths = calibration.AgeInMonths;
            result.AgeGroup = calibration.AgeGroupLabel;
            result.ThresholdBasis = BuildThresholdBasis(calibration);
            result.DominantType = dominantType;
            result.DominantTypeName = dominantName;
            result.ThresholdResult = thresholdResult;
            result.StrategyResult = strategyResult;
            result.WarningText = warningText;
            result.Conclusion = BuildConclusion(result.ChildName, dominantName, dominantDesc, maxScore, calibration, arousalConclusion, dominantResolution.HasCrossThresholdTieConflict);
        }

        /// <summary>
        /// Picks the dominant dimension. Below BorderlineMin it returns A as a placeholder. A
        /// single top score wins outright. A tie that spans A/B and C/D is flagged as a conflict
        /// with an empty code. A tie within one group is broken by comparing the active sum A+C
        /// with the passive sum B+D.
        /// </summary>
        private static DominantResolution ResolveDominantResolution(AlertnessAssessmentResult result, AlertnessCalibrationRule calibration)
        {
            if (result == null)
            {
                return new DominantResolution
                {
                    Code = string.Empty,
                    Name = string.Empty,
                    Description = string.Empty,
                    HasCrossThresholdTieConflict = false
                };
            }

            var scores = new Dictionary<string, int>
            {
                { "A", result.ScoreA },
                { "B", result.ScoreB },
                { "C", result.ScoreC },
                { "D", result.ScoreD }
            };

            int maxScore = scores.Values.Max();
            // The placeholder A keeps DominantType non-empty below borderline. This is how
            // GetInterventionSections tells a low-score case apart from a cross-group tie.
            if (maxScore < calibration.BorderlineMin)
            {
                return new DominantResolution
                {
                    Code = "A",
                    Name = GetDominantTypeName("A"),
                    Description = GetDominantTypeDescription("A"),
                    HasCrossThresholdTieConflict = false
                };
            }

            // Sorted so that topCodes[0] is the alphabetically first tied code.
            var topCodes = scores
                .Where(item => item.Value == maxScore)
                .Select(item => item.Key)
                .OrderBy(item => item)
                .ToList();

            if (topCodes.Count == 1)
            {
                var singleTopCode = topCodes[0];
                return new DominantResolution
                {
                    Code = singleTopCode,
                    Name = GetDominantTypeName(singleTopCode),
                    Description = GetDominantTypeDescription(singleTopCode),
                    HasCrossThresholdTieConflict = false
                };
            }

            bool hasHighThresholdTop = topCodes.Any(code => code == "A" || code == "B");
            bool hasLowThresholdTop = topCodes.Any(code => code == "C" || code == "D");
            // Any mix of a high-group and a low-group code counts as cross-group, such as A with C
            // or B with D. So does any three- or four-way tie, since it must include both groups.
            if (hasHighThresholdTop && hasLowThresholdTop)
            {
                return new DominantResolution
                {
                    Code = string.Empty,
                    Name = "跨阈值并列（需复核）",
                    Description = string.Empty,
                    HasCrossThresholdTieConflict = true
                };
            }

            // Reached only when all tied codes sit in one group, A with B or C with D. Example:
            // A=B=18, C=10, D=12 gives active 28 against passive 30, so B is chosen. With C=13 the
            // active sum wins at 31 and A is chosen. Equal sums favour the active code.
            int activeScore = result.ScoreA + result.ScoreC;
            int passiveScore = result.ScoreB + result.ScoreD;
            string dominantCode;
            if (activeScore >= passiveScore)
            {
                dominantCode = topCodes.FirstOrDefault(code => code == "A" || code == "C");
            }
            else
            {
                dominantCode = topCodes.FirstOrDefault(code => code == "B" || code == "D");
            }

            if (string.IsNullOrWhiteSpace(dominantCode))
            {
                dominantCode = topCodes[0];
            }

            return new DominantResolution
            {
                Code = dominantCode,
                Name = GetDominantTypeName(dominantCode),
                Description = GetDominantTypeDescription(dominantCode),
                HasCrossThresholdTieConflict = false
            };
        }

        /// <summary>
        /// Display name for a dimension code. The lookup trims and ignores case, and unknown codes
        /// give an empty string. BuildBehaviorStrategyInterventionSections matches these names as
        /// substrings, so renaming them changes which advice is shown.
        /// </summary>
        private static string GetDominantTypeName(string code)
        {
            switch ((code ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "A": return "感觉寻求型（Sensory Seeking）";
                case "B": return "感觉注册不良型（Low Registration）";
                case "C": return "感觉逃避型（Avoiding）";
                case "D": return "感觉敏感型（Sensitivity）";
                default: return "";
            }
        }

        /// <summary>
        /// Short description appended after the type name in the 【类型诊断】 text. It follows the same
        /// lookup rules as the name.
        /// </summary>
        private static string GetDominantTypeDescription(string code)
        {
            switch ((code ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "A": return "代偿性多动，需提供强烈且受控的刺激";
                case "B": return "低能量状态，需通过强刺激唤醒大脑";
                case "C": return "高固执性，需环境预告和减压";
                case "D": return "应激状态，需首要安抚并减少刺激量";
                default: return "";
            }
        }

        /// <summary>
        /// Strategy verdict from the active (A+C) and passive (B+D) sums, judged by the larger sum
        /// against the combined limits. A null calibration falls back to 24 and 33. Abnormal
        /// results with a gap of at least 5 are stated firmly, smaller gaps are marked unclear, and
        /// equal sums cannot be judged. Example in the over-30 band: active 35 and passive 31 gives
        /// a maximum of 35, which is at least 33, with a gap of 4, so the unclear active wording is
        /// used.
        /// </summary>
        private static string BuildBehaviorStrategyConclusion(int activeScore, int passiveScore, AlertnessCalibrationRule calibration)
        {
            int maxScore = Math.Max(activeScore, passiveScore);
            int diff = Math.Abs(activeScore - passiveScore);
            int borderlineMin = calibration == null ? 24 : calibration.CombinedBorderlineMin;
            int abnormalMin = calibration == null ? 33 : calibration.CombinedAbnormalMin;

            if (maxScore < borderlineMin)
            {
                return "正常：行为策略未见异常。";
            }

            if (maxScore < abnormalMin)
            {
                if (activeScore == passiveScore)
                {
                    return "边缘：行为策略不明确。";
                }

                return activeScore > passiveScore ? "边缘：提示主动策略倾向。" : "边缘：提示被动策略倾向。";
            }

            if (activeScore == passiveScore)
            {
                return "异常：行为策略无法判断，建议由专业人员带领家长复评。";
            }

            if (diff >= 5)
            {
                return activeScore > passiveScore ? "异常：提示主动策略。" : "异常：提示被动策略。";
            }

            return activeScore > passiveScore
                ? "异常：提示主动策略倾向，但倾向不明确。"
                : "异常：提示被动策略倾向，但倾向不明确。";
        }

        /// <summary>
        /// Same scheme as the strategy verdict, applied to the high-threshold sum A+B and the
        /// low-threshold sum C+D. A larger A+B is reported as low arousal, and a larger C+D as high
        /// arousal. Example in the under-24 band: A+B=38 and C+D=31 gives a maximum of 38, at least
        /// 37, with a gap of 7, so the firm low-arousal abnormal text is used. With C+D=35 the gap
        /// of 3 gives the unclear variant.
        /// </summary>
        private static string BuildArousalAbnormalConclusion(int highThresholdScore, int lowThresholdScore, AlertnessCalibrationRule calibration)
        {
            int maxScore = Math.Max(highThresholdScore, lowThresholdScore);
            int diff = Math.Abs(highThresholdScore - lowThresholdScore);
            int borderlineMin = calibration == null ? 24 : calibration.CombinedBorderlineMin;
            int abnormalMin = calibration == null ? 33 : calibration.CombinedAbnormalMin;

            if (maxScore < borderlineMin)
            {
                return "正常：警醒度未见异常。";
            }

            if (maxScore < abnormalMin)
            {
                if (highThresholdScore == lowThresholdScore)
                {
                    return "边缘：警醒度总体边缘，但当前高/低警醒度倾向不明确，建议结合场景表现复评。";
                }

                return highThresholdScore > lowThresholdScore ? "边缘：提示低警醒度边缘。" : "边缘：提示高警醒度边缘。";
            }

            if (highThresholdScore == lowThresholdScore)
            {
                return "异常：警醒度异常，但不能区分高、低警醒度，建议由专业人员带领家长复评。";
            }

            if (diff >= 5)
            {
                return highThresholdScore > lowThresholdScore ? "异常：提示低警醒度异常。" : "异常：提示高警醒度异常。";
            }

            return highThresholdScore > lowThresholdScore
                ? "异常：提示低警醒度异常，但倾向不明确。"
                : "异常：提示高警醒度异常，但倾向不明确。";
        }

        /// <summary>
        /// Reruns the derivation on a stored result and reports whether any persisted derived text
        /// changed. Old values are captured with nulls turned into empty strings, so a
        /// null-versus-empty difference does not count as a change. DominantType is compared
        /// ignoring case and the other texts ordinally. IsAbnormalData is not part of the
        /// comparison.
        /// </summary>
        private static bool NormalizeStoredResultByCurrentRule(AlertnessAssessmentResult result, EvaluationRecord eval)
        {
            if (result == null)
            {
                return false;
            }

            var oldAgeInMonths = result.AgeInMonths;
            var oldAgeGroup = result.AgeGroup ?? string.Empty;
            var oldThresholdBasis = result.ThresholdBasis ?? string.Empty;
            var oldDominantType = result.DominantType ?? string.Empty;
            var oldDominantTypeName = result.DominantTypeName ?? string.Empty;
            var oldThresholdResult = result.ThresholdResult ?? string.Empty;
            var oldStrategyResult = result.StrategyResult ?? string.Empty;
            var oldWarningText = result.WarningText ?? string.Empty;
            var oldConclusion = result.Conclusion ?? string.Empty;

            ApplyDerivedResultFields(result, eval);

            return result.AgeInMonths != oldAgeInMonths
                || !string.Equals(oldAgeGroup, result.AgeGroup ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(oldThresholdBasis, result.ThresholdBasis ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(oldDominantType, result.DominantType ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(oldDominantTypeName, result.DominantTypeName ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(oldThresholdResult, result.ThresholdResult ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(oldStrategyResult, result.StrategyResult ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(oldWarningText, result.WarningText ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(oldConclusion, result.Conclusion ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Chooses the age band. Age comes from the evaluation's birth date and evaluation time,
        /// otherwise from a positive stored AgeInMonths, otherwise from a default of 24 months with
        /// IsEstimated set. The export helpers pass a null evaluation, so they rely on the stored
        /// age.
        /// </summary>
        private static AlertnessCalibrationRule ResolveCalibrationRule(EvaluationRecord eval, AlertnessAssessmentResult result = null)
        {
            int ageInMonths;
            bool isEstimated = true;
            // DateTime.MinValue is treated as an unset birth date.
            if (eval != null && eval.ChildBirthDate > DateTime.MinValue)
            {
                ageInMonths = CalculateAgeInMonths(eval.ChildBirthDate, eval.EvalTime);
                isEstimated = false;
            }
            else if (result != null && result.AgeInMonths > 0)
            {
                ageInMonths = result.AgeInMonths;
                isEstimated = false;
            }
            else
            {
                // Birthdate is unavailable; use a conservative default band.
                ageInMonths = 24;
            }

            // The bands are under 24 months, 24 to 30 inclusive, and over 30, so the 24-month
            // default lands in the middle band. For each older band, the single-dimension limits
            // fall by one point and the combined limits fall by two.
            if (ageInMonths < 24)
            {
                return new AlertnessCalibrationRule
                {
                    AgeInMonths = ageInMonths,
                    AgeGroupLabel = "<24个月",
                    BorderlineMin = 13,
                    BorderlineMax = 18,
                    AbnormalMin = 19,
                    DualRiskThreshold = 19,
                    CombinedBorderlineMin = 28,
                    CombinedBorderlineMax = 36,
                    CombinedAbnormalMin = 37,
                    IsEstimated = isEstimated
                };
            }

            if (ageInMonths <= 30)
            {
                return new AlertnessCalibrationRule
                {
                    AgeInMonths = ageInMonths,
                    AgeGroupLabel = "24-30个月",
                    BorderlineMin = 12,
                    BorderlineMax = 17,
                    AbnormalMin = 18,
                    DualRiskThreshold = 18,
                    CombinedBorderlineMin = 26,
                    CombinedBorderlineMax = 34,
                    CombinedAbnormalMin = 35,
                    IsEstimated = isEstimated
                };
            }

            return new AlertnessCalibrationRule
            {
                AgeInMonths = ageInMonths,
                AgeGroupLabel = ">30个月",
                BorderlineMin = 11,
                BorderlineMax = 16,
                AbnormalMin = 17,
                DualRiskThreshold = 17,
                CombinedBorderlineMin = 24,
                CombinedBorderlineMax = 32,
                CombinedAbnormalMin = 33,
                IsEstimated = isEstimated
            };
        }

        /// <summary>
        /// Counts whole months between birth and evaluation, counting a month only once its day has
        /// been reached. Example: born on the 15th and evaluated on the 10th of the same month two
        /// years later gives 24 − 1 = 23 months, which is the under-24 band. A birth date after the
        /// evaluation time gives 0.
        /// </summary>
        private static int CalculateAgeInMonths(DateTime birthDate, DateTime evalTime)
        {
            int months = (evalTime.Year - birthDate.Year) * 12 + (evalTime.Month - birthDate.Month);
            if (evalTime.Day < birthDate.Day)
            {
                months--;
            }

            return Math.Max(0, months);
        }

        /// <summary>
        /// Readable statement of the band in use, stored on the result. For a 40-month child it
        /// starts 月龄 40 个月，按“&gt;30个月”档执行. It then lists single limits 11-16 and ≥ 17, combined
        /// limits 24-32 and ≥ 33, and a dual-risk level of ≥ 17. An estimated band uses the
        /// missing-birth-date prefix instead.
        /// </summary>
        private static string BuildThresholdBasis(AlertnessCalibrationRule calibration)
        {
            string prefix = calibration.IsEstimated
                ? "缺少出生日期，系统按默认档执行"
                : $"月龄 {calibration.AgeInMonths} 个月，按“{calibration.AgeGroupLabel}”档执行";
            return $"{prefix}：单维度 {calibration.BorderlineMin}-{calibration.BorderlineMax} 分为边缘，≥ {calibration.AbnormalMin} 分为异常；组合维度 {calibration.CombinedBorderlineMin}-{calibration.CombinedBorderlineMax} 分为边缘，≥ {calibration.CombinedAbnormalMin} 分为异常；A 与 D 同时 ≥ {calibration.DualRiskThreshold} 触发双高风险预警";
        }

        /// <summary>
        /// 从数据库加载并拼接干预建议：异常 / 边缘分模板，与 calibration 阈值联动。
        /// </summary>
        private List<string> GetInterventionSections(AlertnessAssessmentResult result)
        {
            // The order of the checks below matters. An empty dominant type, which after
            // derivation means a cross-group tie, is handled first. Low scores then get
            // observation text, and an intra-group tie uses a combined AB or CD template. Only
            // after that is a single type's template looked up. The band comes from the stored age
            // only.
            var dominantScore = GetDominantScore(result);
            var dominantType = result == null ? null : result.DominantType;
            var calibration = ResolveCalibrationRule(null, result);

            if (string.IsNullOrWhiteSpace(dominantType))
            {
                return BuildTieConflictSections(result);
            }

            if (dominantScore < calibration.BorderlineMin)
            {
                return BuildObservationSections(result);
            }

            var scenario = DetectInterventionScenario(result);
            if (scenario == InterventionScenario.IntraGroupTie)
            {
                return BuildIntraGroupTieSections(result, dominantScore, calibration);
            }

            if (dominantScore >= calibration.AbnormalMin)
            {
                var template = GetAlertnessTemplate("Abnormal", dominantType);
                return template != null
                    ? ParseTemplateSections(template)
                    : BuildTemplateMissingSections("Abnormal", dominantType);
            }

            var borderlineTemplate = GetAlertnessTemplate("Borderline", dominantType);
            return borderlineTemplate != null
                ? ParseTemplateSections(borderlineTemplate)
                : BuildTemplateMissingSections("Borderline", dominantType);
        }

        /// <summary>
        /// Fixed text for a cross-group tie. The leading ### line becomes a bold subtitle in the
        /// PDF.
        /// </summary>
        private static List<string> BuildTieConflictSections(AlertnessAssessmentResult result)
        {
            var dominantScore = GetDominantScore(result);
            return new List<string>
            {
                "### 类型复核建议",
                $"当前最高维度得分为 {dominantScore} 分，但出现跨阈值并列最高分（高阈值组与低阈值组同时并列），互斥规则下暂不自动分型。",
                "建议结合课堂与家庭场景观察，优先确认触发条件与行为后果，再进行人工复核。"
            };
        }

        /// <summary>
        /// Recomputes the top codes from the scores rather than reading DominantType. Examples in
        /// the over-30 band: A=20 alone is SingleDimensionAbnormal, and A=B=15 is IntraGroupTie.
        /// B=D=15 is Other, and so is a single top score of 14, which is only borderline.
        /// </summary>
        private static InterventionScenario DetectInterventionScenario(AlertnessAssessmentResult result)
        {
            if (result == null)
            {
                return InterventionScenario.Other;
            }

            var calibration = ResolveCalibrationRule(null, result);
            var scores = new Dictionary<string, int>
            {
                { "A", result.ScoreA },
                { "B", result.ScoreB },
                { "C", result.ScoreC },
                { "D", result.ScoreD }
            };
            int maxScore = scores.Values.Max();
            if (maxScore < calibration.BorderlineMin)
            {
                return InterventionScenario.Other;
            }

            var topCodes = scores
                .Where(kv => kv.Value == maxScore)
                .Select(kv => kv.Key)
                .ToList();
            if (topCodes.Count == 1 && maxScore >= calibration.AbnormalMin)
            {
                return InterventionScenario.SingleDimensionAbnormal;
            }

            if (topCodes.Count == 2)
            {
                var isHighGroupTie = topCodes.Contains("A") && topCodes.Contains("B");
                var isLowGroupTie = topCodes.Contains("C") && topCodes.Contains("D");
                if (isHighGroupTie || isLowGroupTie)
                {
                    return InterventionScenario.IntraGroupTie;
                }
            }

            return InterventionScenario.Other;
        }

        /// <summary>
        /// Called only for an intra-group tie, so if A and B are not both at the top, then C and D
        /// are. Severity follows the tied score: 18 in the over-30 band picks the Abnormal
        /// template, and 12 picks the Borderline one.
        /// </summary>
        private List<string> BuildIntraGroupTieSections(AlertnessAssessmentResult result, int maxScore, AlertnessCalibrationRule calibration)
        {
            bool isHighThresholdGroupTie = result.ScoreA == maxScore && result.ScoreB == maxScore;
            bool isAbnormalGroup = maxScore >= calibration.AbnormalMin;
            var dominantType = isHighThresholdGroupTie ? "AB" : "CD";
            var severityLevel = isAbnormalGroup ? "Abnormal" : "Borderline";
            var template = GetAlertnessTemplate(severityLevel, dominantType);
            return template != null
                ? ParseTemplateSections(template)
                : BuildTemplateMissingSections(severityLevel, dominantType);
        }

        /// <summary>
        /// Returns the first active template for a dominant key, trying module names and severity
        /// labels in English and Chinese in a fixed order. For Abnormal and A the order is
        /// (Alertness, Abnormal), (警醒度评估, 异常), (Alertness, 异常), (警醒度评估, Abnormal). An empty key
        /// returns null without querying.
        /// </summary>
        private InterventionTemplate GetAlertnessTemplate(string severityLevel, string dominantType)
        {
            var normalizedSeverityLevel = NormalizeSeverityLevelKey(severityLevel);
            var chineseSeverityLevel = ToChineseSeverity(normalizedSeverityLevel);
            var dominantKey = (dominantType ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(dominantKey))
            {
                return null;
            }

            var moduleNames = new List<Tuple<string, string>>
            {
                Tuple.Create("Alertness", normalizedSeverityLevel),
                Tuple.Create("警醒度评估", chineseSeverityLevel),
                Tuple.Create("Alertness", chineseSeverityLevel),
                Tuple.Create("警醒度评估", normalizedSeverityLevel)
            };

            foreach (var moduleNameItem in moduleNames)
            {
                var template = _interventionTemplateRepository
                    .GetActiveTemplates(moduleNameItem.Item1, moduleNameItem.Item2, null, new List<string> { dominantKey })
                    .FirstOrDefault();
                if (template != null)
                {
                    return template;
                }
            }

            return null;
        }

        /// <summary>
        /// Splits template content into one trimmed section per non-blank line, and accepts both
        /// CRLF and LF line breaks. Lines starting with ### are later drawn as subtitles.
        /// </summary>
        private static List<string> ParseTemplateSections(InterventionTemplate template)
        {
            if (template == null || string.IsNullOrWhiteSpace(template.TemplateContent))
            {
                return new List<string>();
            }

            return template.TemplateContent
                .Replace("\r\n", "\n")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToList();
        }

        /// <summary>
        /// Placeholder sections for when no template exists. Any severity other than Borderline is
        /// worded as abnormal. Example: Borderline with "cd" gives the 边缘 message for dimension CD.
        /// </summary>
        private static List<string> BuildTemplateMissingSections(string severityLevel, string dominantType)
        {
            var chineseSeverity = string.Equals(NormalizeSeverityLevelKey(severityLevel), "Borderline", StringComparison.OrdinalIgnoreCase)
                ? "边缘"
                : "异常";
            var normalizedType = string.IsNullOrWhiteSpace(dominantType) ? "未识别维度" : dominantType.Trim().ToUpperInvariant();
            return new List<string>
            {
                $"当前未配置警醒度 {chineseSeverity}（维度 {normalizedType}）干预模板。",
                "请在模板管理中补充对应模板后重新导出报告。"
            };
        }

        /// <summary>
        /// Maps English or Chinese severity labels to Abnormal, Borderline or General, ignoring
        /// case and surrounding spaces. Any other text is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string NormalizeSeverityLevelKey(string severityLevel)
        {
            var normalized = (severityLevel ?? string.Empty).Trim();
            if (string.Equals(normalized, "Abnormal", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "异常", StringComparison.OrdinalIgnoreCase))
            {
                return "Abnormal";
            }

            if (string.Equals(normalized, "Borderline", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "边缘", StringComparison.OrdinalIgnoreCase))
            {
                return "Borderline";
            }

            if (string.Equals(normalized, "General", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "通用", StringComparison.OrdinalIgnoreCase))
            {
                return "General";
            }

            return normalized;
        }

        /// <summary>
        /// Reverse mapping to Chinese labels, used as the second severity form in template lookup.
        /// Unknown labels pass through unchanged.
        /// </summary>
        private static string ToChineseSeverity(string severityLevel)
        {
            if (string.Equals(severityLevel, "Abnormal", StringComparison.OrdinalIgnoreCase))
            {
                return "异常";
            }

            if (string.Equals(severityLevel, "Borderline", StringComparison.OrdinalIgnoreCase))
            {
                return "边缘";
            }

            if (string.Equals(severityLevel, "General", StringComparison.OrdinalIgnoreCase))
            {
                return "通用";
            }

            return severityLevel;
        }

        /// <summary>
        /// Highest of the four scores, or 0 for a null result.
        /// </summary>
        private static int GetDominantScore(AlertnessAssessmentResult result)
        {
            if (result == null)
            {
                return 0;
            }

            return new[] { result.ScoreA, result.ScoreB, result.ScoreC, result.ScoreD }.Max();
        }

        /// <summary>
        /// Display text by severity. Below borderline no type is named, borderline adds a tendency
        /// suffix, and abnormal shows the plain type name.
        /// </summary>
        private static string GetDominantDisplayText(AlertnessAssessmentResult result)
        {
            var score = GetDominantScore(result);
            var calibration = ResolveCalibrationRule(null, result);
            if (score < calibration.BorderlineMin)
            {
                return "暂不分型（以通用观察为主）";
            }

            if (score < calibration.AbnormalMin)
            {
                return $"{result?.DominantTypeName}（主导倾向）";
            }

            return result == null ? string.Empty : result.DominantTypeName;
        }

        /// <summary>
        /// Section title for the same three severity levels, using the band from the stored age.
        /// </summary>
        private static string GetRecommendationTitle(AlertnessAssessmentResult result)
        {
            var score = GetDominantScore(result);
            var calibration = ResolveCalibrationRule(null, result);
            if (score < calibration.BorderlineMin)
            {
                return "通用观察建议";
            }

            if (score < calibration.AbnormalMin)
            {
                return "主导倾向与轻量建议";
            }

            return "正式干预建议";
        }

        /// <summary>
        /// Returns the text after the tag up to the next 【 or to the end, trimmed. For a conclusion
        /// of 【警醒度异常结论】正常：警醒度未见异常。 followed by line breaks and 【类型诊断】…, the first tag yields
        /// 正常：警醒度未见异常。. A missing tag or empty input gives an empty string.
        /// </summary>
        private static string ExtractTaggedConclusion(string conclusion, string tag)
        {
            var normalized = (conclusion ?? string.Empty).Trim();
            if (normalized.Length == 0 || string.IsNullOrWhiteSpace(tag))
            {
                return string.Empty;
            }

            int start = normalized.IndexOf(tag, StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }

            start += tag.Length;
            int end = normalized.IndexOf("【", start, StringComparison.Ordinal);
            return (end >= start ? normalized.Substring(start, end - start) : normalized.Substring(start)).Trim();
        }

        /// <summary>
        /// Replaces the first full-width colon after a leading 正常, 边缘 or 异常 with a full-width
        /// comma, so 边缘：提示低警醒度边缘。 becomes 边缘，提示低警醒度边缘。. Other text is only trimmed.
        /// </summary>
        private static string NormalizeSeverityDisplay(string text)
        {
            var normalized = (text ?? string.Empty).Trim();
            if (normalized.StartsWith("正常：", StringComparison.Ordinal)
                || normalized.StartsWith("边缘：", StringComparison.Ordinal)
                || normalized.StartsWith("异常：", StringComparison.Ordinal))
            {
                int splitIndex = normalized.IndexOf('：');
                if (splitIndex >= 0)
                {
                    return normalized.Substring(0, splitIndex) + "，" + normalized.Substring(splitIndex + 1);
                }
            }

            return normalized;
        }

        /// <summary>
        /// Maps the arousal verdict text to advice by substring, testing the branches in order so
        /// that earlier matches win. For example, 异常：提示低警醒度异常，但倾向不明确。 contains 低警醒度异常 and takes
        /// that branch before the generic unclear-abnormal one. Wording changes in
        /// BuildArousalAbnormalConclusion must keep these substrings.
        /// </summary>
        private static List<string> BuildArousalInterventionSections(string arousalConclusion)
        {
            var normalized = (arousalConclusion ?? string.Empty).Trim();
            if (normalized.Contains("未见异常"))
            {
                return new List<string>
                {
                    "当前警醒度总体稳定，建议维持规律作息和结构化日常支持。",
                    "建议持续观察课堂参与、情绪稳定性与任务完成效率，作为后续复评基线。"
                };
            }

            if (normalized.Contains("边缘") && normalized.Contains("不明确"))
            {
                return new List<string>
                {
                    "当前警醒度处于边缘区间且高/低方向不明确，建议优先进行场景化观察记录。",
                    "建议由评估老师联合家长在 2-4 周内完成复评，避免过早套用单一方向干预。"
                };
            }

            if (normalized.Contains("低警醒度边缘"))
            {
                return new List<string>
                {
                    "低警醒度边缘：当前呈现轻度低唤醒倾向。",
                    "干预目标：以温和唤醒和节律激活为主，避免一次性过强刺激。",
                    "前庭觉：采用中等速度、可预测的节律运动（如短时蹦跳、节律摆动），逐步提升激活水平。",
                    "触觉：使用轻快但可控的触觉输入（如短时触觉刷或快速拍压），重点观察清醒度变化。",
                    "本体觉：安排低到中强度抗阻活动（推墙、搬运轻物、弹力带），提升任务进入状态。",
                    "执行建议：每次先激活后学习，单次 5-10 分钟，连续 1-2 周复核反应速度与专注时长。"
                };
            }

            if (normalized.Contains("高警醒度边缘"))
            {
                return new List<string>
                {
                    "高警醒度边缘：当前呈现轻度过度警觉/兴奋倾向。",
                    "干预目标：以降负荷和节律安抚为主，避免触发进一步过载。",
                    "本体觉：采用中等强度的稳定用力活动（推墙、抱重物行走、慢速抗阻），帮助降低兴奋度。",
                    "触觉：给予持续且可预测的深压输入（如深压拥抱、靠垫包裹、慢速滚压），减少惊跳反应。",
                    "前庭觉：采用缓慢线性摆动与呼吸配合（慢速秋千、摇椅），先稳后学。",
                    "执行建议：先安抚后任务，单次 5-10 分钟，连续 1-2 周观察情绪稳定和课堂进入效率。"
                };
            }

            if (normalized.Contains("不能区分高、低警醒度"))
            {
                return new List<string>
                {
                    "当前已达警醒度异常区间但方向不可区分，建议由专业人员带领家长复评。",
                    "复评前采用低风险、可逆的通用支持策略，避免直接进入单方向强化干预。"
                };
            }

            if (normalized.Contains("低警醒度异常"))
            {
                return new List<string>
                {
                    "低警醒度（昏沉/反应迟钝）：干预目标是唤醒与激活。",
                    "当前建议提供快而强、不规则的刺激。",
                    "前庭觉：采用快速、改变方向、不规则的运动，如快速荡秋千、蹦床弹跳、旋转或在大龙球上快速弹跳。",
                    "触觉：给予“轻而快”的刺激，如用羽毛或触觉刷快速扫过皮肤，以快速提升清醒度。",
                    "本体觉：进行突发性的用力活动，如用力抛接球或斜靠墙支撑。",
                    "辅助工具：使用 T 字椅（需主动平衡）或咀嚼条，通过口腔本体觉刺激提升警醒度。"
                };
            }

            if (normalized.Contains("高警醒度异常"))
            {
                return new List<string>
                {
                    "高警醒度（过度兴奋/焦虑）：干预目标是抑制与镇静。",
                    "当孩子处于焦躁不安、警觉性过高时，应提供重而慢、规律的刺激。",
                    "本体觉：进行高强度、费力的活动，如吊单杠、搬重物或推墙，以降低神经兴奋度。",
                    "触觉：给予“重而慢”的压力，如深度拥抱、大龙球在身上滚动，或使用重量背心（体重的 5%-10%）提供深压觉。",
                    "前庭觉：采用缓慢、有节奏的线性摆动，如慢速荡秋千或坐摇椅。"
                };
            }

            if (normalized.Contains("异常") && normalized.Contains("不明确"))
            {
                return new List<string>
                {
                    "当前已达警醒度异常区间，但方向倾向不明确，建议先进行短周期跟踪复核。",
                    "结合家庭与课堂双场景记录后，再确定高/低警醒度的主导干预方向。"
                };
            }

            return new List<string>
            {
                "建议结合多场景观察持续跟踪警醒度表现，并在复评后确定干预方向。"
            };
        }

        /// <summary>
        /// Maps the strategy verdict to advice, refined by the type diagnosis text. Unclear texts
        /// are caught before the active and passive branches. An active verdict paired with a
        /// seeking or avoiding type, or a passive verdict paired with a low-registration or
        /// sensitivity type, gets type-specific advice. Other pairings, including a cross-group tie
        /// with no type name, fall back to generic text.
        /// </summary>
        private static List<string> BuildBehaviorStrategyInterventionSections(string strategyResult, string typeDiagnosis)
        {
            var normalizedStrategy = (strategyResult ?? string.Empty).Trim();
            var normalizedType = (typeDiagnosis ?? string.Empty).Trim();

            if (normalizedStrategy.Contains("未见异常"))
            {
                return new List<string>
                {
                    "当前行为策略未见异常，建议保持现有支持方式并持续观察。"
                };
            }

            if (normalizedStrategy.Contains("无法判断"))
            {
                return new List<string>
                {
                    "当前行为策略方向无法判断，建议由专业人员带领家长复评。",
                    "复评前优先采用低风险通用支持策略，避免单方向干预导致过度矫正。"
                };
            }

            if (normalizedStrategy.Contains("不明确"))
            {
                return new List<string>
                {
                    "当前行为策略方向不明确，建议结合课堂与家庭双场景连续观察。",
                    "建议在 2-4 周内复评，确认主动/被动策略主导方向后再升级干预。"
                };
            }

            if (normalizedStrategy.Contains("主动策略"))
            {
                if (normalizedStrategy.Contains("提示主动策略"))
                {
                    if (normalizedType.Contains("感觉寻求型") || normalizedType.Contains("Sensory Seeking"))
                    {
                        return new List<string>
                        {
                            "主动行为策略（主动代偿）- 感觉寻求（高阈值+主动）：满足需求。",
                            "核心逻辑：由于大脑处于低激活状态，孩子会主动寻找强刺激；干预应在不产生怪异行为前提下，提供足量、高强度“感觉餐”。",
                            "建议：安排费力本体觉活动（如搬重物、攀爬），并使用 T 字椅、重量背心、咀嚼条等工具，将“乱动”转化为有目的的感官输入。"
                        };
                    }

                    if (normalizedType.Contains("感觉逃避型") || normalizedType.Contains("Avoiding"))
                    {
                        return new List<string>
                        {
                            "主动行为策略（主动代偿）- 感觉逃避（低阈值+主动）：减少过载。",
                            "核心逻辑：大脑易过载，孩子会通过固执、刻板或回避来保护神经系统。",
                            "建议：建立高度可预测流程，减少新异刺激；提供安静区域或遮光/降噪设备；允许孩子自主控制刺激开始与停止（如自行拿触觉刷）。"
                        };
                    }
                }

                return new List<string>
                {
                    "当前以主动策略表现为主，建议采用顺势引导而非惩罚压制。",
                    "可通过结构化活动和前馈提示，把主动行为转化为可控的任务参与。"
                };
            }

            if (normalizedStrategy.Contains("被动策略"))
            {
                if (normalizedStrategy.Contains("提示被动策略"))
                {
                    if (normalizedType.Contains("感觉注册不良型") || normalizedType.Contains("Low Registration"))
                    {
                        return new List<string>
                        {
                            "被动行为策略（病理/应激状态）- 感觉低注册（高阈值+被动）：唤醒激活。",
                            "核心逻辑：大脑“漏掉”刺激，导致反应迟钝和发呆；干预目标是提高刺激辨识度和强度。",
                            "建议：提供轻而快或不规则的强刺激，如快速旋转、弹跳、鲜艳视觉素材、响亮指令，或冰凉/振动触觉输入。"
                        };
                    }

                    if (normalizedType.Contains("感觉敏感型") || normalizedType.Contains("Sensitivity"))
                    {
                        return new List<string>
                        {
                            "被动行为策略（病理/应激状态）- 感觉敏感（低阈值+被动）：镇静组织。",
                            "核心逻辑：无法过滤干扰信息，使大脑长期过度警觉和焦虑；干预目标是降低警醒度并稳定神经状态。",
                            "建议：提供重而慢的镇静刺激，如深压觉（深抱、包裹）、缓慢规律直线摇晃、规律触觉刷与关节挤压，帮助过滤背景噪音。"
                        };
                    }
                }

                return new List<string>
                {
                    "当前以被动策略表现为主，建议提高提示显著性并降低任务进入门槛。",
                    "必要时尽早联合专业干预，避免长期功能受损累积。"
                };
            }

            return new List<string>
            {
                "建议结合行为观察记录持续复核策略方向，并按复评结果迭代干预计划。"
            };
        }

        /// <summary>
        /// Observation advice for when no dimension reaches borderline. Dimensions are ranked by
        /// score descending, with ties broken by code. Example: A=8, B=10, C=10, D=5 ranks B, C, A,
        /// D, so B is reported as highest and C as second.
        /// </summary>
        private static List<string> BuildObservationSections(AlertnessAssessmentResult result)
        {
            var rankedScores = new List<Tuple<string, string, int>>
            {
                new Tuple<string, string, int>("A", "感觉寻求", result == null ? 0 : result.ScoreA),
                new Tuple<string, string, int>("B", "感觉注册不良", result == null ? 0 : result.ScoreB),
                new Tuple<string, string, int>("C", "感觉逃避", result == null ? 0 : result.ScoreC),
                new Tuple<string, string, int>("D", "感觉敏感", result == null ? 0 : result.ScoreD)
            }.OrderByDescending(item => item.Item3).ThenBy(item => item.Item1).ToList();

            var primary = rankedScores[0];
            var secondary = rankedScores.Skip(1).FirstOrDefault();

            return new List<string>
            {
                "### 通用观察建议",
                $"当前最高维度得分为 {primary.Item3} 分，警醒度维度整体处于相对稳定范围，未见明显异常。",
                $"当前相对较高维度为：{primary.Item2}（{primary.Item3} 分）{(secondary == null ? string.Empty : $"；次高维度为：{secondary.Item2}（{secondary.Item3} 分）。")}",
                "本阶段不进入分型干预，建议把后续重点转向专项评估，以识别更隐性的功能短板。",
                "1. 优先开展感觉调节障碍评估：重点观察触觉、前庭觉、本体觉阈值是否正常。",
                "2. 补充开展感觉区辨障碍评估：重点观察触觉、前庭觉、本体觉的辨识准确性与反应效率。",
                "3. 维持基础支持：规律作息、减少突发刺激、使用可预期提示，并保持家校支持口径一致。",
                "4. 建议 4 到 8 周内完成上述专项评估并形成综合结论，再决定是否进入针对性训练。"
            };
        }

        /// <summary>
        /// Builds the lighter borderline advice list. Focus lines come from every dimension at or
        /// above BorderlineMin, or from the top dimension if none qualify. They are inserted at
        /// index 7, after the line naming the preferred approach and before the execution
        /// requirements, because nine lines precede the insert.
        /// </summary>
        private static List<string> BuildLightInterventionSections(AlertnessAssessmentResult result)
        {
            var calibration = ResolveCalibrationRule(null, result);
            var rankedScores = new List<Tuple<string, string, int, string, string>>
            {
                new Tuple<string, string, int, string, string>("A", "感觉寻求", result == null ? 0 : result.ScoreA, "增加可控的大肌肉活动，避免单纯压制动的需求。", "A 倾向：增加可控的大运动输入（课前短时运动、任务间活动休息），减少单纯压制。"),
                new Tuple<string, string, int, string, string>("B", "感觉注册不良", result == null ? 0 : result.ScoreB, "通过节奏、对比和明确提示提升唤醒度与参与度。", "B 倾向：提高任务提示显著性（清晰指令、节奏提醒、视觉标记），提升唤醒度与参与度。"),
                new Tuple<string, string, int, string, string>("C", "感觉逃避", result == null ? 0 : result.ScoreC, "提前预告变化，先建立可预测感和安全感。", "C 倾向：强化预告与可预测性（视觉日程、过渡提示），减少突发变化造成的应激。"),
                new Tuple<string, string, int, string, string>("D", "感觉敏感", result == null ? 0 : result.ScoreD, "优先降噪、降负荷，减少环境中的碎片化刺激。", "D 倾向：先降噪降负荷（简化刺激、分段任务、安静座位），再进入学习任务。")
            }.OrderByDescending(item => item.Item3).ThenBy(item => item.Item1).ToList();

            var primary = rankedScores[0];
            var secondary = rankedScores.Skip(1).FirstOrDefault();
            var focusDetails = rankedScores
                .Where(item => item.Item3 >= calibration.BorderlineMin)
                .Select(item => item.Item5)
                .ToList();
            if (focusDetails.Count == 0)
            {
                focusDetails.Add(primary.Item5);
            }

            var sections = new List<string>
            {
                "### 主导倾向与轻量建议",
                $"当前最高维度为：{primary.Item2}（{primary.Item3} 分），提示主导倾向。"
            };
            sections.Add(secondary == null
                ? $"本阶段建议围绕 {primary.Item2} 的表现进行轻量支持。"
                : $"次高维度为：{secondary.Item2}（{secondary.Item3} 分），建议同时留意双维度叠加带来的场景表现。");
            sections.Add("本阶段采用轻量、可逆、低成本支持策略，暂不进入警醒度正式干预。");
            sections.Add("建议同步开展感觉调节障碍评估，重点关注触觉、前庭觉、本体觉阈值是否正常。");
            sections.Add("建议同步开展感觉区辨障碍评估，重点关注触觉、前庭觉、本体觉的辨识准确性与反应效率。");
            sections.Add($"按主导倾向优先选用：{primary.Item4}");
            sections.Add("执行要求：每次仅调整 1 到 2 个变量，连续观察 1 到 2 周，并记录课堂参与、情绪稳定和任务完成变化。");
            sections.Add("升级条件：若复评后风险明显上升或功能受损明显增加，切换至对应类型正式干预，并安排人工复核。");
            sections.InsertRange(7, focusDetails);

            return sections;
        }

        /// <summary>
        /// Lays out the report top to bottom with a shared cursorY. The local lambdas share the
        /// page, graphics, formatter, page size and page number. ensureSpace starts a new page when
        /// the next block would cross the 40-point bottom margin. The order is title, subject info,
        /// core conclusions, score table, intervention advice, an optional risk warning, and a
        /// closing note.
        /// </summary>
        private static void BuildPdfReport(AlertnessAssessmentResult result, string filePath, List<string> interventionSections, string assessorName, string organizationName, DateTime evalTime, ChildProfile childProfile)
        {
            var document = new PdfDocument();
            document.Info.Title = "警醒度评估报告";
            document.Info.Author = "SensoryProfileAssessment";
            document.Info.Subject = "感觉处理模式（感统）评估报告";

            var titleFont = CreateFont(18, XFontStyleEx.Bold);
            var sectionFont = CreateFont(11, XFontStyleEx.Bold);
            var smallBoldFont = CreateBodyFont(10, XFontStyleEx.Bold);
            var bodyFont = CreateBodyFont(10.5, XFontStyleEx.Regular);

            PdfPage page = null;
            XGraphics graphics = null;
            XTextFormatter textFormatter = null;
            double pageWidth = 0;
            double pageHeight = 0;
            double cursorY = 0;
            int pageNumber = 0;

            // Draws the footer for the current page. It is called when a page opens and again
            // before that page's graphics are released.
            Action drawPageFooter = () =>
            {
                if (graphics == null || page == null)
                {
                    return;
                }

                PdfReportHelper.DrawFooter(graphics, pageNumber, organizationName, pageWidth, pageHeight, true);
            };

            // Finishes the previous page, drawing its footer and then disposing its graphics,
            // before adding a new A4 page. It resets the cursor to the 40-point top margin and
            // increments the page number.
            Action newPage = () =>
            {
                if (graphics != null)
                {
                    drawPageFooter();

                    graphics.Dispose();
                    graphics = null;
                    textFormatter = null;
                }

                page = document.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                graphics = XGraphics.FromPdfPage(page);
                textFormatter = new XTextFormatter(graphics);
                pageWidth = page.Width;
                pageHeight = page.Height;
                cursorY = 40;
                pageNumber++;
                drawPageFooter();
            };

            // This also creates the first page when none exists yet.
            Action<double> ensureSpace = requiredHeight =>
            {
                if (page == null || cursorY + requiredHeight > pageHeight - 40)
                {
                    newPage();
                }
            };

            // Draws a single-line block whose height is fixed by the caller rather than derived
            // from the text.
            Action<string, XFont, double> drawLine = (text, font, height) =>
            {
                ensureSpace(height);
                var rect = new XRect(40, cursorY, pageWidth - 80, height);
                textFormatter.DrawString(text ?? string.Empty, font, XBrushes.Black, rect, XStringFormats.TopLeft);
                cursorY += height;
            };

            // Paragraph block. The text is normalized, wrapped to pageWidth − 90 with an optional
            // first-line indent, and drawn line by line with baselines lineHeight − 2 below each
            // line top. The height is the larger of minHeight and lines × lineHeight + 4, so three
            // 16-point lines give 52. The whole block moves to a new page if it does not fit.
            Action<string, XFont, double, double, bool> drawWrappedText = (text, font, lineHeight, minHeight, indentFirstLine) =>
            {
                string normalized = NormalizeRenderText(PdfReportHelper.NormalizeReportParagraphs(text ?? string.Empty));
                double width = pageWidth - 90;
                var lines = WrapTextLines(graphics, font, normalized, width, indentFirstLine);
                int lineCount = Math.Max(1, lines.Count);

                double blockHeight = Math.Max(minHeight, lineCount * lineHeight + 4);
                ensureSpace(blockHeight);
                double textY = cursorY + 2;
                foreach (var line in lines)
                {
                    graphics.DrawString(line, font, XBrushes.Black, new XPoint(40d, textY + lineHeight - 2));
                    textY += lineHeight;
                }
                cursorY += blockHeight;
            };

            // Four-column row with widths 80, 60, 180 and 185, totalling 505 from x = 40. Each
            // cell is wrapped within its width minus 4 points of padding on each side. The row
            // height is the larger of 24 and the tallest cell's lines × 14 + 8, so three lines
            // give 50. Header rows get a grey fill drawn before the text.
            Action<string, string, string, string, XFont, bool> drawTableRow = (dimText, scoreText, clinicalText, logicText, rowFont, isHeader) =>
            {
                const double cellPadding = 4.0;
                const double rowLineHeight = 14.0;

                double left = 40;
                string safeDim = NormalizeRenderText(dimText ?? string.Empty);
                string safeScore = NormalizeRenderText(scoreText ?? string.Empty);
                string safeClinic = NormalizeRenderText(clinicalText ?? string.Empty);
                string safeLogic = NormalizeRenderText(logicText ?? string.Empty);

                double col1Width = 80;
                double col2Width = 60;
                double col3Width = 180;
                double col4Width = 185;

                // Pre-calculate row height by wrapped lines in each cell.
                var col1Lines = WrapTextLines(graphics, rowFont, safeDim, col1Width - cellPadding * 2);
                var col2Lines = WrapTextLines(graphics, rowFont, safeScore, col2Width - cellPadding * 2);
                var col3Lines = WrapTextLines(graphics, rowFont, safeClinic, col3Width - cellPadding * 2);
                var col4Lines = WrapTextLines(graphics, rowFont, safeLogic, col4Width - cellPadding * 2);
                int maxLines = Math.Max(1, Math.Max(Math.Max(col1Lines.Count, col2Lines.Count), Math.Max(col3Lines.Count, col4Lines.Count)));
                double rowHeight = Math.Max(24, maxLines * rowLineHeight + 8);

                ensureSpace(rowHeight);

                double x1 = left;
                double x2 = x1 + col1Width;
                double x3 = x2 + col2Width;
                double x4 = x3 + col3Width;
                double x5 = x4 + col4Width;

                if (isHeader)
                {
                    graphics.DrawRectangle(XBrushes.Gainsboro, new XRect(left, cursorY, x5 - left, rowHeight));
                }

                // Center each cell content vertically for a cleaner printed table.
                DrawCellLines(graphics, rowFont, col1Lines, x1 + cellPadding, cursorY, col1Width - cellPadding * 2, rowHeight, rowLineHeight);
                DrawCellLines(graphics, rowFont, col2Lines, x2 + cellPadding, cursorY, col2Width - cellPadding * 2, rowHeight, rowLineHeight);
                DrawCellLines(graphics, rowFont, col3Lines, x3 + cellPadding, cursorY, col3Width - cellPadding * 2, rowHeight, rowLineHeight);
                DrawCellLines(graphics, rowFont, col4Lines, x4 + cellPadding, cursorY, col4Width - cellPadding * 2, rowHeight, rowLineHeight);

                var borderPen = XPens.LightGray;
                graphics.DrawRectangle(borderPen, left, cursorY, x5 - left, rowHeight);
                graphics.DrawLine(borderPen, x2, cursorY, x2, cursorY + rowHeight);
                graphics.DrawLine(borderPen, x3, cursorY, x3, cursorY + rowHeight);
                graphics.DrawLine(borderPen, x4, cursorY, x4, cursorY + rowHeight);
                cursorY += rowHeight;
            };

            // The first page must exist before drawing starts, because graphics stays null until
            // newPage runs.
            newPage();
            graphics.DrawString("感觉处理模式（警醒度）评估报告", titleFont, XBrushes.Black, new XRect(40, cursorY, pageWidth - 80, 28), XStringFormats.TopCenter);
            cursorY += 30;
            graphics.DrawLine(XPens.Gray, 40, cursorY, pageWidth - 40, cursorY);
            cursorY += 6;

            // The helper returns the height it used, so the cursor can move past the subject
            // block.
            double subjectInfoHeight = PdfReportHelper.DrawAlignedSubjectInfo(
                graphics,
                bodyFont,
                XBrushes.Black,
                40,
                cursorY,
                pageWidth - 80,
                22,
                result.ChildName,
                childProfile == null ? (DateTime?)null : childProfile.BirthDate,
                childProfile == null ? (SensoryProfileAssessment.Model.Enums.Gender?)null : childProfile.Gender,
                assessorName,
                evalTime,
                organizationName);
            cursorY += subjectInfoHeight + 2;

            // The core conclusions are read back from the stored Conclusion text by tag, so they
            // reflect whatever ApplyDerivedResultFields last wrote.
            var arousalConclusionText = ExtractTaggedConclusion(result.Conclusion, "【警醒度异常结论】");
            var typeDiagnosisText = ExtractTaggedConclusion(result.Conclusion, "【类型诊断】");
            string normalizedArousalCore = NormalizeSeverityDisplay(string.IsNullOrWhiteSpace(arousalConclusionText) ? "未见明确结论" : arousalConclusionText);
            string normalizedBehaviorCore = NormalizeSeverityDisplay(result.StrategyResult);
            string normalizedTypeCore = NormalizeSeverityDisplay(string.IsNullOrWhiteSpace(typeDiagnosisText) ? "暂不建议进行类型判定，以通用观察和日常支持为主。" : typeDiagnosisText);

            drawLine("核心结论", sectionFont, 24);
            drawWrappedText(string.Format("警醒度：{0}", normalizedArousalCore), bodyFont, 16, 24, true);
            drawWrappedText(string.Format("行为策略：{0}", normalizedBehaviorCore), bodyFont, 16, 24, true);
            drawWrappedText(string.Format("类型诊断：{0}", normalizedTypeCore), bodyFont, 16, 24, true);

            drawLine("能量与策略图谱", sectionFont, 24);
            drawTableRow("维度", "得分", "临床定义", "行为逻辑", sectionFont, true);
            drawTableRow("A. 感觉寻求", $"{result.ScoreA} 分", "代偿性多动", "我不够，我要自己找", bodyFont, false);
            drawTableRow("B. 注册不良", $"{result.ScoreB} 分", "反应迟钝/呆滞", "我没听到，我没感觉到", bodyFont, false);
            drawTableRow("C. 感觉逃避", $"{result.ScoreC} 分", "固执/抗拒变化", "太多了，别过来", bodyFont, false);
            drawTableRow("D. 感觉敏感", $"{result.ScoreD} 分", "应激/抓狂", "我要崩溃了，救命", bodyFont, false);

            // Twelve points of space after the table. ensureSpace runs first so the gap does not
            // straddle a page break.
            ensureSpace(12);
            cursorY += 12;

            drawLine("正式干预建议", sectionFont, 24);
            // Unless exactly one dimension is at abnormal level, separate arousal and strategy
            // sections come before the type sections, which then get a numbered subtitle. With a
            // single abnormal dimension, only the type sections are shown.
            bool showSeparatedReportSections = DetectInterventionScenario(result) != InterventionScenario.SingleDimensionAbnormal;
            if (showSeparatedReportSections)
            {
                drawLine("（1）警醒度干预建议", smallBoldFont, 20);
                foreach (var stage in BuildArousalInterventionSections(arousalConclusionText))
                {
                    drawWrappedText(stage, bodyFont, 16, 22, true);
                }

                drawLine("（2）行为策略干预建议", smallBoldFont, 20);
                foreach (var stage in BuildBehaviorStrategyInterventionSections(result.StrategyResult, typeDiagnosisText))
                {
                    drawWrappedText(stage, bodyFont, 16, 22, true);
                }
            }

            if (showSeparatedReportSections)
            {
                drawLine("（3）类型诊断干预建议（主导倾向与轻量建议）", smallBoldFont, 20);
            }

            // Lines starting with ### become bold subtitles with the marker removed. All other
            // lines become indented paragraphs.
            foreach (var stage in interventionSections ?? new List<string>())
            {
                if (stage.StartsWith("### ", StringComparison.Ordinal))
                {
                    var subTitle = stage.Substring(4).Trim();
                    drawLine(subTitle, smallBoldFont, 20);
                }
                else
                {
                    drawWrappedText(stage, bodyFont, 16, 22, true);
                }
            }

            // The risk section appears only when the dual-risk warning was set during derivation.
            if (!string.IsNullOrWhiteSpace(result.WarningText))
            {
                drawLine("风险提示", sectionFont, 24);
                drawWrappedText(result.WarningText, bodyFont, 16, 28, true);
            }

            ensureSpace(12);
            cursorY += 12;
            drawLine("备注", sectionFont, 24);
            drawWrappedText("本报告用于临床筛查与干预讨论，不替代医生诊断。", bodyFont, 16, 22, true);

            // Closes the last page the same way newPage closes earlier ones.
            // PdfReportHelper.RefreshDocumentFooters then runs, and the document is saved to
            // filePath.
            if (graphics != null)
            {
                drawPageFooter();
                graphics.Dispose();
                graphics = null;
                textFormatter = null;
            }

            PdfReportHelper.RefreshDocumentFooters(document, organizationName);
            document.Save(filePath);
        }

        /// <summary>
        /// Counts lines the way WrapTextLines breaks them, measuring one character at a time. Each
        /// empty raw line counts as one, and the result is always at least one.
        /// </summary>
        private static int CountWrappedLines(XGraphics graphics, XFont font, string text, double maxWidth)
        {
            if (graphics == null || font == null || maxWidth <= 0)
            {
                return 1;
            }

            string normalized = text ?? string.Empty;
            if (string.IsNullOrEmpty(normalized))
            {
                return 1;
            }

            int count = 0;
            foreach (var rawLine in normalized.Replace("\r", string.Empty).Split('\n'))
            {
                if (string.IsNullOrEmpty(rawLine))
                {
                    count++;
                    continue;
                }

                var current = string.Empty;
                foreach (var ch in rawLine)
                {
                    var candidate = current + ch;
                    if (graphics.MeasureString(candidate, font).Width <= maxWidth)
                    {
                        current = candidate;
                    }
                    else
                    {
                        count++;
                        current = ch.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(current))
                {
                    count++;
                }
            }

            return Math.Max(count, 1);
        }

        /// <summary>
        /// Breaks text character by character. A character is added while the measured width stays
        /// within maxWidth; otherwise the current line is emitted and the character starts the next
        /// line. Explicit newlines start new raw lines, and each raw line gets the first-line
        /// indent when requested. A null graphics or font, a non-positive width, or empty text
        /// yields one empty line.
        /// </summary>
        private static List<string> WrapTextLines(XGraphics graphics, XFont font, string text, double maxWidth, bool indentFirstLine = false)
        {
            var lines = new List<string>();
            if (graphics == null || font == null || maxWidth <= 0)
            {
                lines.Add(string.Empty);
                return lines;
            }

            var normalized = NormalizeRenderText(text ?? string.Empty);
            if (string.IsNullOrEmpty(normalized))
            {
                lines.Add(string.Empty);
                return lines;
            }

            foreach (var rawLine in normalized.Replace("\r", string.Empty).Split('\n'))
            {
                if (string.IsNullOrEmpty(rawLine))
                {
                    lines.Add(string.Empty);
                    continue;
                }

                var current = string.Empty;
                // Declared inside the loop, so every paragraph split by a newline gets its own
                // first-line indent.
                bool firstCurrent = true;
                foreach (var ch in rawLine)
                {
                    var candidate = current + ch;
                    if (graphics.MeasureString(candidate, font).Width <= maxWidth)
                    {
                        current = candidate;
                    }
                    else
                    {
                        lines.Add(ApplyFirstLineIndent(current, indentFirstLine && firstCurrent));
                        current = ch.ToString();
                        firstCurrent = false;
                    }
                }

                lines.Add(ApplyFirstLineIndent(current, indentFirstLine && firstCurrent));
            }

            if (lines.Count == 0)
            {
                lines.Add(string.Empty);
            }

            return lines;
        }

        /// <summary>
        /// Closes up "&lt; 10" to "&lt;10" and trims trailing whitespace. Null or empty input
        /// becomes an empty string.
        /// </summary>
        private static string NormalizeRenderText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text
                .Replace("< 10", "<10")
                .TrimEnd();
        }

        /// <summary>
        /// Assessor name precedence: a Remark with the [ASSESSOR] prefix wins, giving the text up
        /// to the first '|', so [ASSESSOR]abc|xyz gives abc. Next comes the trimmed assessor user
        /// name, and otherwise 未署名. A blank name in the remark falls through to the user name.
        /// </summary>
        private static string ResolveAssessorName(EvaluationRecord evaluation)
        {
            if (evaluation == null)
            {
                return "未署名";
            }

            var userName = string.IsNullOrWhiteSpace(evaluation.AssessorUserName)
                ? string.Empty
                : evaluation.AssessorUserName.Trim();

            var remark = evaluation.Remark;
            if (!string.IsNullOrWhiteSpace(remark)
                && remark.StartsWith(AssessorMetaPrefix, StringComparison.Ordinal))
            {
                var body = remark.Substring(AssessorMetaPrefix.Length);
                var splitIndex = body.IndexOf('|');
                var metaName = splitIndex < 0 ? body : body.Substring(0, splitIndex);
                if (!string.IsNullOrWhiteSpace(metaName))
                {
                    return metaName.Trim();
                }
            }

            if (!string.IsNullOrWhiteSpace(userName))
            {
                return userName;
            }

            return "未署名";
        }

        /// <summary>
        /// Prefixes two ideographic spaces (U+3000) when asked. Empty text is never indented.
        /// </summary>
        private static string ApplyFirstLineIndent(string text, bool indentFirstLine)
        {
            if (!indentFirstLine || string.IsNullOrEmpty(text))
            {
                return text;
            }

            return "\u3000\u3000" + text;
        }

        /// <summary>
        /// Centers the lines vertically in the cell, using half the spare height as the top offset
        /// with a minimum of 2. Example: a 50-point row with three 14-point lines starts at top +
        /// 4, and one line in a 24-point row starts at top + 5.
        /// </summary>
        private static void DrawCellLines(XGraphics graphics, XFont font, List<string> lines, double left, double top, double width, double height, double lineHeight)
        {
            var safeLines = lines ?? new List<string> { string.Empty };
            double blockHeight = safeLines.Count * lineHeight;
            double startY = top + Math.Max(2, (height - blockHeight) / 2.0);
            foreach (var line in safeLines)
            {
                graphics.DrawString(line, font, XBrushes.Black, new XRect(left, startY, width, lineHeight), XStringFormats.TopLeft);
                startY += lineHeight;
            }
        }

        /// <summary>
        /// Heading font. Each family is tried with Unicode encoding first, then the same list
        /// without options. It throws only when every attempt fails, and construction errors are
        /// swallowed so the loop can move to the next family.
        /// </summary>
        private static XFont CreateFont(double size, XFontStyleEx style)
        {
            // Try encoded Unicode families first for embedded rendering stability.
            var options = new XPdfFontOptions(PdfFontEncoding.Unicode);
            string[] families =
            {
                "Microsoft YaHei",
                "SimSun",
                "SimHei",
                "Arial Unicode MS",
                "Arial"
            };

            foreach (var family in families)
            {
                try
                {
                    return new XFont(family, size, style, options);
                }
                catch
                {
                    // Try next family.
                }
            }

            foreach (var family in families)
            {
                try
                {
                    return new XFont(family, size, style);
                }
                catch
                {
                    // Try next family.
                }
            }

            throw new InvalidOperationException("未找到可用字体，请安装微软雅黑、宋体或黑体后重试。");
        }

        /// <summary>
        /// Body font with a FangSong-first family list, using the same two-pass fallback and final
        /// exception as CreateFont.
        /// </summary>
        private static XFont CreateBodyFont(double size, XFontStyleEx style)
        {
            var options = new XPdfFontOptions(PdfFontEncoding.Unicode);
            string[] families =
            {
                "FangSong",
                "仿宋",
                "STFangsong",
                "SimSun",
                "Microsoft YaHei",
                "Arial Unicode MS",
                "Arial"
            };

            foreach (var family in families)
            {
                try
                {
                    return new XFont(family, size, style, options);
                }
                catch
                {
                    // Try next family.
                }
            }

            foreach (var family in families)
            {
                try
                {
                    return new XFont(family, size, style);
                }
                catch
                {
                    // Try next family.
                }
            }

            throw new InvalidOperationException("未找到可用正文仿宋字体，请安装仿宋后重试。");
        }

        /// <summary>
        /// Built-in training advice for dimensions A to D, with a single generic line for any other
        /// code. The key is trimmed and upper-cased. The A to D lists each start with a ### line,
        /// the format the PDF renderer draws as a subtitle.
        /// </summary>
        private static List<string> BuildInterventionSections(string dominantType)
        {
            switch ((dominantType ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "A":
                    return new List<string>
                    {
                        "### A.感觉寻求型 (Sensory Seeking)训练项目建议",
                        "典型样貌：像个\"小马达\"，不停地动、摸东西、制造声音。",
                        "解读：这是代偿性多动。孩子动不是因为调皮，而是因为大脑饿了，需要通过动来维持清醒。",
                        "干预策略：",
                        "不要单纯禁止其活动（这会让他更难受）。",
                        "要提供高质量、大强度的感官运动（如蹦床、攀爬、深压觉）。",
                        "在学习前给予足够的感官满足，帮助其获得\"久旱逢甘霖\"的安静感。",
                        "核心训练逻辑：补——饱和式供给",
                        "训练目标：在安全、可控的前提下，提供高强度的感官输入，使大脑达到警醒水平，从而让孩子安静下来。",
                        "1. 前庭觉项目（解决\"多动\"与\"平衡需求\"）",
                        "\"太空旋转\" (Spinning)：",
                        "操作：使用专业感统转盘或吊缆秋千。",
                        "要求：快速旋转 10-15 圈，休息片刻，观察眼震，换方向继续。",
                        "数字化参数：频率（圈/秒）、持续时间。",
                        "\"蹦床投篮\" (Trampoline & Basket)：",
                        "操作：在蹦床上连续跳跃，并在最高点尝试将球投入远处的篮筐。",
                        "意义：结合了直线加速（前庭）与视觉空间判断。",
                        "2. 本体觉项目（解决\"手欠\"与\"力道失控\"）",
                        "\"小小搬运工\" (Heavy Work)：",
                        "操作：让孩子推/拉加重的推车，或者搬运重装的药球（Medicine Ball）。",
                        "要求：载荷应达到孩子体重的 10%-15%。",
                        "意义：强力的肌肉收缩能有效平定焦虑，产生组织感。",
                        "\"人体三明治\" (Deep Pressure)：",
                        "操作：孩子趴在软垫上，老师用另一个软垫盖在上面，给予适度的全身挤压。",
                        "意义：提供深层触觉和本体觉，快速降低其过度兴奋的状态。",
                        "3. 触觉项目（解决\"到处摸\"与\"无畏疼痛\"）",
                        "\"触觉球挤压\" (Tactile Massage)：",
                        "操作：使用带有硬质突起的感统按摩球，在孩子背部、四肢进行有力度的滚动。",
                        "要求：力量要沉，不要只是轻轻划过（轻触反而会诱发寻求行为）。",
                        "\"百宝箱寻宝\" (Textured Bin)：",
                        "操作：在装满干豆子、细砂或橡皮泥的箱子里，埋入不同形状的小积木。",
                        "要求：蒙住眼睛，仅靠触觉辨别并取出目标物。",
                        "4. 运动企划与综合训练",
                        "\"动物大迁徙\" (Animal Walks)：",
                        "操作：模仿螃蟹横行（手脚撑地肚皮朝天）、青蛙跳、壁虎爬。",
                        "意义：复杂的肢体协调动作能占用大量神经资源，抑制盲目的冲动行为。"
                    };

                case "B":
                    return new List<string>
                    {
                        "### B.感觉注册不良型 (Low Registration) 训练项目建议",
                        "典型样貌：呆滞、疲倦、像没睡醒，叫名字没反应，平衡感差。",
                        "解读：这是典型的低能量状态。神经系统无法有效提取外界信息。",
                        "干预策略：",
                        "增加刺激显著性：说话大声点、动作夸张点、色彩对比鲜明点。",
                        "唤醒练习：快节奏的律动、冷水洗脸、强力按摩。",
                        "核心训练逻辑：唤——显著性增强",
                        "训练目标：通过高频率、快节奏、具有\"惊吓感\"或强对比的刺激，强行拉高大脑的激活水平，将孩子从\"待机状态\"唤醒。",
                        "1. 强力前庭觉项目（打破大脑沉寂）",
                        "\"急停急起\"秋千 (Start-Stop Swing)：",
                        "操作：让孩子坐在秋千或大龙球上，进行快速的推行，然后突然毫无预兆地停住或改变方向。",
                        "意义：这种不可预测的减速和变向能产生极强的前庭加速度变化，瞬间\"震动\"神经系统。",
                        "\"蹦床炸弹\" (Crash & Jump)：",
                        "操作：在蹦床上放置大量软垫，让孩子在跳跃中故意\"摔倒\"在垫子里，再迅速爬起继续跳。",
                        "意义：身体的大面积撞击和快速的位置变换能提供强烈的重力变化感。",
                        "2. 触觉与温觉刺激（触达边缘神经）",
                        "\"冷热交替\"唤醒 (Thermal Contrast)：",
                        "操作：使用温水（约 38°C）和稍凉的水（约 20°C）交替擦拭孩子的手臂或背部，或者使用质地不同的刷子快速刷过肢体。",
                        "要求：动作要快，力度要鲜明，旨在产生生理性的\"激灵\"。",
                        "\"震动感官\" (Vibration Therapy)：",
                        "操作：使用震动按摩棒或震动球，按压孩子的掌心、脚心和肩部。",
                        "意义：高频震动能绕过普通的触觉通路，直接刺激深层感受器。",
                        "3. 本体觉项目（增加肌肉\"存在感\"）",
                        "\"阻力运动\" (High Resistance)：",
                        "操作：进行拔河比赛、推重物，或者佩戴沙包进行快速短跑。",
                        "意义：强力的肌肉收缩（本体觉）能增加神经冲动的频率，让孩子\"感觉到\"自己的身体。",
                        "\"蹦床接球\" (Reaction Jump)：",
                        "操作：孩子在蹦床上跳跃时，老师从不同角度快速抛出色彩鲜艳的软球，要求孩子接住。",
                        "要求：强调反应速度，缩短思考时间。",
                        "4. 环境交互与警醒度提升",
                        "\"寻宝猎人\" (High-Contrast Search)：",
                        "操作：在暗室里使用手电筒寻找反光的贴纸，或者在嘈杂背景音中辨别特定的哨音指令。",
                        "意义：强行提高环境背景与目标的对比度，强迫大脑进行信息提取。"
                    };

                case "C":
                    return new List<string>
                    {
                        "### C.感觉逃避型 (Avoiding)训练项目建议",
                        "典型样貌：极度固执，只穿特定衣服，只吃特定食物，害怕去人多的地方。",
                        "解读：孩子通过仪式化行为减少环境中的未知刺激，以此获得安全感。",
                        "干预策略：",
                        "建立预告：任何环境变化（如去新地方）都要提前通过视觉提示告知。",
                        "尊重边界：不要强迫其接受厌恶的刺激（如强行拥抱、强行脱标签）。",
                        "核心训练逻辑：稳——建立掌控感",
                        "训练目标：减少环境中的意外刺激，利用\"本体觉\"的镇静作用平息神经系统的警觉。",
                        "1. 深层触觉/本体觉项目（\"镇静剂\"逻辑）",
                        "\"三明治\"压力挤压 (The Sandwich)：",
                        "操作：让孩子趴在两个大软垫之间，老师在上方垫子上提供缓慢、均匀的全身挤压。",
                        "意义：深层的压力刺激能促进大脑分泌镇静类神经递质（如血清素），有效降低神经系统的过度警觉。",
                        "\"重力蚕茧\" (Weighted Wrap)：",
                        "操作：使用重力毯、重力背心或者弹性好的大块布料将孩子紧紧包裹住。",
                        "要求：模仿子宫内的包裹感，提供极高的心理安全感。",
                        "2. 干燥触觉脱敏（分阶式挑战）",
                        "\"干介质触觉盆\" (Dry Tactile Bin)：",
                        "操作：准备装满大米、干豆子或塑料球的盆。",
                        "过程：最初只要求孩子用脚踩或手摸，逐渐过渡到把喜欢的玩具埋在里面让孩子找。",
                        "注意：严禁使用湿冷刺激（如史莱姆、稀泥巴），那会立即触发他们的逃避反应。",
                        "3. 线性/慢速前庭觉（安抚神经）",
                        "\"摇篮式\"慢秋千 (Linear Slow Swing)：",
                        "操作：让孩子坐在封闭式的网兜秋千或吊床上，进行极其缓慢、规律的直线前后摇晃。",
                        "禁忌：严禁旋转、侧向摇晃或快速停启。",
                        "意义：这种单一维度的、可预见的变化能让大脑逐渐适应重力变化而不会产生威胁感。",
                        "4. 环境控制与视觉支持",
                        "\"冷静避风港\" (Quiet Corner)：",
                        "操作：在训练室或家里设立一个灯光暗淡、屏蔽外界噪音的小帐篷。",
                        "数字化功能：在你的系统中增加一个\"视觉课表\"生成器。",
                        "意义：感觉逃避的孩子最怕\"意外\"。告诉他\"先做 A，再做 B，最后结束\"，能极大缓解其焦虑。"
                    };

                case "D":
                    return new List<string>
                    {
                        "### D.感觉敏感型 (Sensitivity)训练项目建议",
                        "典型样貌：容易分心，一点声音就抓狂，表现出焦虑、暴怒的多动。",
                        "解读：孩子处于应激状态。其神经系统处于持续的\"战斗或逃跑\"警觉中，极易疲劳。",
                        "干预策略：",
                        "环境降噪：减少视觉杂乱，使用降噪耳机，提供\"安静角落\"。",
                        "安抚为主：先处理情绪和生理舒适度，再要求认知学习。",
                        "核心训练逻辑：定——降低负荷，回归中心",
                        "训练目标：强制关闭多余的感官通道，让过度激活的神经系统冷却下来，从\"应激态\"回归\"平稳态\"。",
                        "1. 深度组织控制（\"减压阀\"逻辑）",
                        "\"强力关节挤压\" (Joint Compression)：",
                        "操作：老师双手稳固地握住孩子的肩部、肘部或膝盖关节，进行有节律的、深层的、往复的按压。",
                        "意义：强有力的本体觉输入能有效阻断混乱的触觉和听觉信号，像给沸腾的神经系统\"降温\"。",
                        "\"大龙球深压\" (Ball Pressure)：",
                        "操作：孩子俯卧在垫子上，老师用大龙球在孩子背部缓慢、沉重地滚动压过。",
                        "要求：动作必须极度缓慢且沉稳，配合平静的呼吸指导。",
                        "2. 节奏性线性运动（平复前庭系统）",
                        "\"单向慢速秋千\" (Rhythmic Linear Movement)：",
                        "操作：使用吊床，让孩子平躺。老师以每分钟约 20-30 次的极慢频率，进行前后直线推动。",
                        "注意：杜绝任何左右晃动、旋转或突然的加减速。这种极其规律的刺激能模拟心脏跳动的节奏，平复心境。",
                        "3. \"窄窗式\"注意力训练（减少信息干扰）",
                        "\"黑箱探索\" (Black Box Task)：",
                        "操作：在完全遮光的纸箱里放入简单的物体，让孩子伸手进去通过触觉识别。",
                        "意义：这种活动强制关闭了视觉通道，减少了环境中的视觉碎片，让孩子的大脑一次只处理一种感官信息。",
                        "\"专注力聚焦\" (Flashlight Tracking)：",
                        "操作：在昏暗的房间里，让孩子用手电筒追踪墙上缓慢移动的光点。",
                        "4. 环境隔离与自我调节（SOS 方案）",
                        "\"感官避难所\" (Sensory Tent)：",
                        "操作：准备一个避光的帐篷，内部放置柔软的枕头和降噪耳机。",
                        "规则：只要孩子感觉到\"要抓狂了\"，允许他自主进入帐篷进行\"神经冷却\"。"
                    };

                default:
                    return new List<string>
                    {
                        "建议结合评估现场表现、家庭反馈与训练目标，制定分阶段个体化感觉调节方案并定期复评。"
                    };
            }
        }

        /// <summary>
        /// Replaces every invalid file-name character with an underscore. Blank input, or a blank
        /// result, becomes Child.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            var safe = string.IsNullOrWhiteSpace(value) ? "Child" : value.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(invalid, '_');
            }

            return string.IsNullOrWhiteSpace(safe) ? "Child" : safe;
        }
    }
}
