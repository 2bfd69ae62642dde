/*
 * Runs the sensory discrimination assessment for one evaluation: access checks, answer
 * normalization and validation, draft saving, scoring, reading stored results and PDF export.
 * Answers pass through NormalizeAnswers and ValidateAnswerValues before they are stored, and a
 * submit then recomputes the full result with Calculate and saves it. Scoring sums three five-item
 * dimensions (T, V and P codes) and grades each sum against thresholds chosen by the child's age
 * in months. GetResult regrades a stored result under the current thresholds and writes it back
 * when anything differs. ExportReport builds on GetResult, then draws the PDF page by page with
 * closures that share one cursor and graphics context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using SensoryProfileAssessment.DAL.Repositories;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// Each instance creates its own repositories, so the caller needs no setup, but data access
    /// cannot be replaced from outside.
    /// </summary>
    public class SensoryDiscriminationAssessmentService
    {
        private readonly SensoryDiscriminationAssessmentRepository _repository = new SensoryDiscriminationAssessmentRepository();
        private readonly ChildProfileRepository _childRepository = new ChildProfileRepository();
        private readonly EvaluationRepository _evaluationRepository = new EvaluationRepository();
        private readonly OrganizationRepository _organizationRepository = new OrganizationRepository();
        private readonly ReportExportLogRepository _exportLogRepository = new ReportExportLogRepository();
        /// <summary>
        /// This one is static because the static template lookup used while building intervention
        /// advice reads it, so all instances share it.
        /// </summary>
        private static readonly InterventionTemplateRepository TemplateRepository = new InterventionTemplateRepository();

        /// <summary>
        /// Observation mode codes; NormalizeObserveMode maps every value other than a
        /// case-insensitive "B" to the visual code.
        /// </summary>
        private const string ModeVisual = "V";
        private const string ModeBlind = "B";
        /// <summary>
        /// A remark that starts with this marker carries an assessor name up to the first '|' or
        /// the end, and ResolveAssessorName prefers it over the assessor column.
        /// </summary>
        private const string AssessorMetaPrefix = "[ASSESSOR]";
        /// <summary>
        /// Accepted input-source tags; NormalizeInputSource turns any other value, including null,
        /// into the web form tag.
        /// </summary>
        public const string InputSourceWebForm = "WEBFORM";
        public const string InputSourceWinForm = "WINFORM";
        public const string InputSourceParent = "PARENT";

        /// <summary>
        /// Needs only evaluation access, not edit permission, so viewers can load the
        /// questionnaire.
        /// </summary>
        public OperationResult<List<SensoryDiscriminationQuestion>> GetQuestions(CurrentUserContext currentUser, long evalId)
        {
            var guard = ValidateEvalAccess(currentUser, evalId);
            if (!guard.Success)
            {
                return OperationResult<List<SensoryDiscriminationQuestion>>.Fail(guard.Message);
            }

            var rawQuestions = _repository.GetQuestions();
            // SensoryDiscriminationQuestionOrderPolicy sets the display order and is given the
            // evaluation id; scoring later joins answers by QuestionId, so this order does not
            // affect scores.
            var ordered = SensoryDiscriminationQuestionOrderPolicy.BuildFixedOrder(rawQuestions, evalId);
            return OperationResult<List<SensoryDiscriminationQuestion>>.Ok(ordered, "操作成功");
        }

        /// <summary>
        /// Returns the stored answers as they are, so a saved draft can be partially filled.
        /// </summary>
        public OperationResult<List<SensoryDiscriminationAnswerItem>> GetAnswers(CurrentUserContext currentUser, long evalId)
        {
            var guard = ValidateEvalAccess(currentUser, evalId);
            if (!guard.Success)
            {
                return OperationResult<List<SensoryDiscriminationAnswerItem>>.Fail(guard.Message);
            }

            return OperationResult<List<SensoryDiscriminationAnswerItem>>.Ok(_repository.GetAnswers(evalId), "操作成功");
        }

        /// <summary>
        /// A draft may be incomplete: only edit permission, evaluation access and the per-item
        /// range are checked, and no result is calculated or stored.
        /// </summary>
        public OperationResult SaveDraft(CurrentUserContext currentUser, long evalId, List<SensoryDiscriminationAnswerItem> answers, string inputSource = InputSourceWebForm)
        {
            if (currentUser == null || !currentUser.HasEditEvalPermission)
            {
                return OperationResult.Fail("无权限执行该操作（权限点：EVAL_EDIT）。");
            }

            var guard = ValidateEvalAccess(currentUser, evalId);
            if (!guard.Success)
            {
                return guard;
            }

            // Normalization drops invalid items before validation, so a draft that holds only bad
            // items saves an empty list rather than failing.
            var normalized = NormalizeAnswers(answers);
            var validateMessage = ValidateAnswerValues(normalized, requireAll: false);
            if (!string.IsNullOrWhiteSpace(validateMessage))
            {
                return OperationResult.Fail(validateMessage);
            }

            // The draft overwrites or adds answers through the repository under the normalized
            // input-source tag; a raw value such as " winform " is stored as WINFORM.
            _repository.SaveAnswers(evalId, normalized, NormalizeInputSource(inputSource));
            return OperationResult.Ok("草稿已保存。");
        }

        /// <summary>
        /// Same checks as SaveDraft, but all 15 answers are required, and the result is recomputed
        /// and saved before the submit counters are updated.
        /// </summary>
        public OperationResult<SensoryDiscriminationAssessmentResult> Submit(CurrentUserContext currentUser, long evalId, List<SensoryDiscriminationAnswerItem> answers, string inputSource = InputSourceWebForm)
        {
            if (currentUser == null || !currentUser.HasEditEvalPermission)
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail("无权限执行该操作（权限点：EVAL_EDIT）。");
            }

            var guard = ValidateEvalAccess(currentUser, evalId);
            if (!guard.Success)
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail(guard.Message);
            }

            var normalized = NormalizeAnswers(answers);
            var validateMessage = ValidateAnswerValues(normalized, requireAll: true);
            if (!string.IsNullOrWhiteSpace(validateMessage))
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail(validateMessage);
            }

            // The order is fixed: answers are saved, the evaluation is reloaded for birth date,
            // name and remark, then the result is calculated from the normalized answers and the
            // full question list.
            _repository.SaveAnswers(evalId, normalized, NormalizeInputSource(inputSource));
            var evaluation = _evaluationRepository.GetById(evalId);
            var calculated = Calculate(evaluation, normalized, _repository.GetQuestions());
            _repository.SaveResult(calculated);
            // This runs after the answers and result are saved, so when it fails the caller gets
            // an error while both are already stored.
            var consumeResult = EnsureSubmitCounters(evaluation);
            if (!consumeResult.Success)
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail(consumeResult.Message);
            }

            return OperationResult<SensoryDiscriminationAssessmentResult>.Ok(calculated, string.Empty);
        }

        /// <summary>
        /// Parent entry point with no user context: only the evaluation id and type are checked,
        /// and the input source is always PARENT.
        /// </summary>
        public OperationResult<SensoryDiscriminationAssessmentResult> SubmitByParent(long evalId, List<SensoryDiscriminationAnswerItem> answers)
        {
            var guard = ValidateEvalForParent(evalId);
            if (!guard.Success)
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail(guard.Message);
            }

            var normalized = NormalizeAnswers(answers);
            var validateMessage = ValidateAnswerValues(normalized, requireAll: true);
            if (!string.IsNullOrWhiteSpace(validateMessage))
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail(validateMessage);
            }

            // Apart from the guard and the fixed tag, this follows the same save, calculate,
            // save-result and counter order as Submit.
            _repository.SaveAnswers(evalId, normalized, InputSourceParent);
            var evaluation = _evaluationRepository.GetById(evalId);
            var calculated = Calculate(evaluation, normalized, _repository.GetQuestions());
            _repository.SaveResult(calculated);
            var consumeResult = EnsureSubmitCounters(evaluation);
            if (!consumeResult.Success)
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail(consumeResult.Message);
            }

            return OperationResult<SensoryDiscriminationAssessmentResult>.Ok(calculated, string.Empty);
        }

        /// <summary>
        /// 首次提交时消耗机构授权并累加评估人员计数。
        /// </summary>
        private OperationResult EnsureSubmitCounters(EvaluationRecord eval)
        {
            if (eval == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            // The repository returns a status code: any non-negative value is success, -1 and -2
            // map to quota and assessor messages, -9 to a database upgrade message, and any other
            // negative to a generic retry message.
            var consumeStatus = _evaluationRepository.ConsumeQuotaAndIncrementUserOnFirstSubmit(eval.EvalId, eval.OrgId, eval.AssessorUserId);
            if (consumeStatus >= 0)
            {
                return OperationResult.Ok("操作成功");
            }

            if (consumeStatus == -1)
            {
                return OperationResult.Fail("机构授权数不足，提交失败。");
            }

            if (consumeStatus == -2)
            {
                return OperationResult.Fail("评估人员不存在，提交失败。");
            }

            if (consumeStatus == -9)
            {
                return OperationResult.Fail("数据库未完成升级，请先执行脚本 db/31_eval_submit_quota_counter.sql。");
            }

            return OperationResult.Fail("提交失败，请稍后重试。");
        }

        /// <summary>
        /// Needs the RESULT_VIEW permission on top of evaluation access; a missing stored result is
        /// reported as not yet submitted.
        /// </summary>
        public OperationResult<SensoryDiscriminationAssessmentResult> GetResult(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null || !currentUser.HasViewResultPermission)
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail("无权限执行该操作（权限点：RESULT_VIEW）。");
            }

            var guard = ValidateEvalAccess(currentUser, evalId);
            if (!guard.Success)
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail(guard.Message);
            }

            var result = _repository.GetResult(evalId);
            if (result == null)
            {
                return OperationResult<SensoryDiscriminationAssessmentResult>.Fail("当前评估尚未生成结果，请先提交评估。");
            }

            var eval = _evaluationRepository.GetById(evalId);
            // Regrades the stored sums with the current age rule and writes the result back only
            // when a derived field changed, so a read can also update the stored result.
            if (NormalizeStoredResultByCurrentRule(result, eval))
            {
                _repository.SaveResult(result);
            }

            return OperationResult<SensoryDiscriminationAssessmentResult>.Ok(result, string.Empty);
        }

        /// <summary>
        /// Needs REPORT_EXPORT and, through GetResult, also RESULT_VIEW and evaluation access, so
        /// export fails unless all three checks pass.
        /// </summary>
        public OperationResult<string> ExportReport(CurrentUserContext currentUser, long evalId, string targetFilePath)
        {
            if (currentUser == null || !currentUser.HasExportReportPermission)
            {
                return OperationResult<string>.Fail("无权限执行该操作（权限点：REPORT_EXPORT）。");
            }

            // Reusing GetResult means the PDF always shows the regraded levels and conclusion, not
            // the values stored at submit time.
            var resultResult = GetResult(currentUser, evalId);
            if (!resultResult.Success)
            {
                return OperationResult<string>.Fail(resultResult.Message);
            }

            var result = resultResult.Data;
            string savePath = targetFilePath;
            // With no target path, the file goes to an Exports folder under the application base
            // directory, named from the sanitized child name and a local timestamp down to the
            // second.
            if (string.IsNullOrWhiteSpace(savePath))
            {
                string fileName = string.Format("SensoryDiscriminationReport_{0}_{1:yyyyMMddHHmmss}.pdf",
                    PdfReportHelper.SanitizeFileName(result.ChildName),
                    DateTime.Now);
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string exportDirectory = Path.Combine(baseDirectory, "Exports");
                Directory.CreateDirectory(exportDirectory);
                savePath = Path.Combine(exportDirectory, fileName);
            }

            // Forces a .pdf extension on any path: "report.txt" becomes "report.pdf" and "report"
            // becomes "report.pdf".
            if (!string.Equals(Path.GetExtension(savePath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                savePath = Path.ChangeExtension(savePath, ".pdf");
            }

            try
            {
                var evaluation = _evaluationRepository.GetById(evalId);
                // A missing evaluation leaves the child profile null, and the report then prints
                // no birth date or gender; its time falls back to now.
                var childProfile = evaluation == null ? null : _childRepository.GetById(evaluation.ChildId);
                var assessorName = ResolveAssessorName(evaluation);
                var organizationName = ResolveOrgName(evaluation);
                var evalTime = evaluation == null ? DateTime.Now : evaluation.EvalTime;
                BuildPdfReport(result, savePath, assessorName, organizationName, evalTime, childProfile);
                // The export is logged only after the PDF has been written, so a failed build
                // leaves no log row.
                _exportLogRepository.Insert(
                    evalId,
                    "SENSORY_DISCRIMINATION_PDF",
                    savePath,
                    currentUser.UserId);
                return OperationResult<string>.Ok(savePath, string.Empty);
            }
            catch (Exception ex)
            {
                // Any exception from lookups, drawing, saving or logging becomes a failed result
                // whose message includes the exception text.
                return OperationResult<string>.Fail("报告导出失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Checks run in this order: valid arguments, existing record, discrimination evaluation
        /// type, then scope, so type errors are reported even to super admins.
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

            if (eval.EvalType != EvalType.DiscriminationDisorderAssessment)
            {
                return OperationResult.Fail("当前评估不是区辨障碍评估。");
            }

            // Super admins skip the organization and manager checks entirely.
            if (currentUser.IsSuperAdmin)
            {
                return OperationResult.Ok("操作成功");
            }

            if (eval.OrgId != currentUser.OrgId)
            {
                return OperationResult.Fail("无权访问其他机构评估。");
            }

            // Within their own organization, org admins see every evaluation, and other users only
            // those whose ManagerUserId is their own id.
            if (!currentUser.IsOrgAdmin && eval.ManagerUserId != currentUser.UserId)
            {
                return OperationResult.Fail("仅可访问本人管理的评估。");
            }

            return OperationResult.Ok("操作成功");
        }

        /// <summary>
        /// Parent access checks only that the id is positive, the record exists and its type
        /// matches; no user or organization check is made.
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

            if (eval.EvalType != EvalType.DiscriminationDisorderAssessment)
            {
                return OperationResult.Fail("当前评估不是区辨障碍评估。");
            }

            return OperationResult.Ok("操作成功");
        }

        /// <summary>
        /// Returns an error message, or null when the answers are acceptable; callers treat any
        /// non-blank message as failure.
        /// </summary>
        private static string ValidateAnswerValues(List<SensoryDiscriminationAnswerItem> answers, bool requireAll)
        {
            if (answers == null)
            {
                return requireAll ? "请完成全部题目作答。" : null;
            }

            // Callers pass already normalized answers, so out-of-range or duplicate items are gone
            // by now and an incomplete set shows up here as a count other than 15.
            if (requireAll && answers.Count != 15)
            {
                return "15 道题必须全部作答。";
            }

            foreach (var item in answers)
            {
                if (item.AnswerValue < 1 || item.AnswerValue > 5)
                {
                    return "题目答案必须在 1 到 5 之间。";
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps only non-null items with a positive QuestionId and a value from 1 to 5, copies
        /// them with a normalized observe mode, keeps the last item for each QuestionId and sorts
        /// by QuestionId; null input gives an empty list.
        /// </summary>
        private static List<SensoryDiscriminationAnswerItem> NormalizeAnswers(List<SensoryDiscriminationAnswerItem> answers)
        {
            return answers == null
                ? new List<SensoryDiscriminationAnswerItem>()
                : answers
                    .Where(item => item != null && item.QuestionId > 0 && item.AnswerValue >= 1 && item.AnswerValue <= 5)
                    .Select(item => new SensoryDiscriminationAnswerItem
                    {
                        QuestionId = item.QuestionId,
                        ItemCode = item.ItemCode,
                        ObserveMode = NormalizeObserveMode(item.ObserveMode),
                        AnswerValue = item.AnswerValue
                    })
                    .GroupBy(item => item.QuestionId)
                    .Select(group => group.Last())
                    .OrderBy(item => item.QuestionId)
                    .ToList();
        }

        private static string NormalizeObserveMode(string mode)
        {
            return string.Equals(mode, ModeBlind, StringComparison.OrdinalIgnoreCase) ? ModeBlind : ModeVisual;
        }

        private static string NormalizeInputSource(string inputSource)
        {
            var normalized = (inputSource ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized == InputSourceWinForm)
            {
                return InputSourceWinForm;
            }

            if (normalized == InputSourceParent)
            {
                return InputSourceParent;
            }

            return InputSourceWebForm;
        }

        /// <summary>
        /// Builds a complete result from the answers: item scores by code, three dimension sums,
        /// age-based levels, overall level, flags, warning and conclusion.
        /// </summary>
        private static SensoryDiscriminationAssessmentResult Calculate(EvaluationRecord eval, List<SensoryDiscriminationAnswerItem> answers, List<SensoryDiscriminationQuestion> questions)
        {
            // The item code comes from the question row, not from the answer, so a client cannot
            // relabel an answer; matching codes ignore case, and the last one wins if two
            // questions share a code.
            var answerByCode = questions
                .Join(
                    answers,
                    question => question.QuestionId,
                    answer => answer.QuestionId,
                    (question, answer) => new { question.ItemCode, answer.AnswerValue })
                .GroupBy(x => x.ItemCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.Last().AnswerValue, StringComparer.OrdinalIgnoreCase);

            // An item code with no answer scores 0, so a dimension sum counts only the items that
            // were answered.
            Func<string, int> get = code => answerByCode.ContainsKey(code) ? answerByCode[code] : 0;

            int t1 = get("T1");
            int t2 = get("T2");
            int t3 = get("T3");
            int t4 = get("T4");
            int t5 = get("T5");

            int v1 = get("V1");
            int v2 = get("V2");
            int v3 = get("V3");
            int v4 = get("V4");
            int v5 = get("V5");

            int p1 = get("P1");
            int p2 = get("P2");
            int p3 = get("P3");
            int p4 = get("P4");
            int p5 = get("P5");

            // With all five items answered at 1 to 5, each sum lies between 5 and 25.
            int scoreTs = t1 + t2 + t3 + t4 + t5;
            int scoreVs = v1 + v2 + v3 + v4 + v5;
            int scorePs = p1 + p2 + p3 + p4 + p5;

            // One calibration rule grades all three sums; for a child aged 50 months, a sum of 11
            // is normal, 12 to 16 is borderline and 17 or more is abnormal.
            var calibration = ResolveCalibrationRule(eval);
            var levelTs = GetLevel(scoreTs, calibration);
            var levelVs = GetLevel(scoreVs, calibration);
            var levelPs = GetLevel(scorePs, calibration);
            var overallLevel = ResolveOverallLevel(levelTs, levelVs, levelPs);

            // High risk looks only at items T1, V3 and P1, whatever the dimension levels are.
            var highRiskFlags = BuildHighRiskFlags(t1, v3, p1);
            // SDD-S is flagged only when the tactile and proprioceptive sums are both abnormal;
            // the vestibular sum plays no part.
            var sddsFlag = IsAbnormal(scoreTs, calibration) && IsAbnormal(scorePs, calibration);
            // The arousal flag comes from the evaluation remark text, not from the answers.
            var arousalInterferenceFlag = HasArousalInterference(eval == null ? null : eval.Remark);
            var warningText = BuildWarningText(highRiskFlags, sddsFlag);
            var conclusion = BuildConclusion(eval == null ? null : eval.ChildName, overallLevel, scoreTs, scoreVs, scorePs, levelTs, levelVs, levelPs, sddsFlag, calibration);

            return new SensoryDiscriminationAssessmentResult
            {
                EvalId = eval == null ? 0 : eval.EvalId,
                ChildName = eval == null ? string.Empty : eval.ChildName,
                ScoreT1 = t1,
                ScoreT2 = t2,
                ScoreT3 = t3,
                ScoreT4 = t4,
                ScoreT5 = t5,
                ScoreV1 = v1,
                ScoreV2 = v2,
                ScoreV3 = v3,
                ScoreV4 = v4,
                ScoreV5 = v5,
                ScoreP1 = p1,
                ScoreP2 = p2,
                ScoreP3 = p3,
                ScoreP4 = p4,
                ScoreP5 = p5,
                ScoreTS = scoreTs,
                ScoreVS = scoreVs,
                ScorePS = scorePs,
                LevelTS = levelTs,
                LevelVS = levelVs,
                LevelPS = levelPs,
                AgeInMonths = calibration.AgeInMonths,
                AgeGroup = calibration.AgeGroupLabel,
                ThresholdBasis = BuildThresholdBasis(calibration),
                OverallLevel = overallLevel,
                HighRiskFlags = highRiskFlags,
                VisualCompensationFlags = null,
                SddsFlag = sddsFlag,
                ArousalInterferenceFlag = arousalInterferenceFlag,
                WarningText = warningText,
                Conclusion = conclusion
            };
        }

        /// <summary>
        /// Each listed item scoring 4 or 5 is added in the fixed order T1, V3, P1 and joined with
        /// '/', so T1=4, V3=2, P1=5 gives "T1/P1"; no hits give null.
        /// </summary>
        private static string BuildHighRiskFlags(int scoreT1, int scoreV3, int scoreP1)
        {
            var flags = new List<string>();
            if (scoreT1 >= 4)
            {
                flags.Add("T1");
            }

            if (scoreV3 >= 4)
            {
                flags.Add("V3");
            }

            if (scoreP1 >= 4)
            {
                flags.Add("P1");
            }

            return flags.Count > 0 ? string.Join("/", flags) : null;
        }

        /// <summary>
        /// True when the remark contains either of two fixed phrases anywhere; a null or blank
        /// remark is false.
        /// </summary>
        private static bool HasArousalInterference(string remark)
        {
            if (string.IsNullOrWhiteSpace(remark))
            {
                return false;
            }

            return remark.IndexOf("警醒度过低", StringComparison.OrdinalIgnoreCase) >= 0
                || remark.IndexOf("松软无力", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Joins the high-risk line and the SDD-S line with '\n' in that order, or returns null
        /// when neither applies; the PDF splits this text on '\n' again.
        /// </summary>
        private static string BuildWarningText(string highRiskFlags, bool sddsFlag)
        {
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(highRiskFlags))
            {
                lines.Add("高风险项命中（" + highRiskFlags + "）：核心区辨素质较弱。");
            }

            if (sddsFlag)
            {
                lines.Add("疑似躯体运用障碍（SDD-S）：该幼儿可能存在身体地图模糊，导致学习新动作（如跳操、穿衣）速度远慢于同龄人。");
            }

            return lines.Count > 0 ? string.Join("\n", lines) : null;
        }

        /// <summary>
        /// childName is not used in the text; the wording depends only on the overall level and,
        /// for the abnormal case, on which sums reach the abnormal threshold.
        /// </summary>
        private static string BuildConclusion(string childName, string overallLevel, int scoreTS, int scoreVS, int scorePS, string levelTS, string levelVS, string levelPS, bool sddsFlag, SensoryDiscriminationCalibrationRule calibration)
        {
            if (string.Equals(overallLevel, "正常", StringComparison.OrdinalIgnoreCase))
            {
                return "总体判定为“正常”，幼儿感觉区辨能力发育正常，能较精准判读触觉、前庭觉及本体觉信息。建议维持丰富户外活动和精细手工游戏。";
            }

            if (string.Equals(overallLevel, "边缘", StringComparison.OrdinalIgnoreCase))
            {
                // Lists only the borderline dimensions, in tactile, vestibular, proprioceptive
                // order; borderline overall means no dimension is abnormal.
                var dims = JoinDimensionNames(GetDimensionNamesByLevel(levelTS, levelVS, levelPS, "边缘"));
                return $"总体判定为“边缘”，幼儿{dims}处于边缘状态。";
            }

            // Abnormal overall shows detail text only for the dimensions that are abnormal;
            // borderline dimensions are not mentioned in this case.
            var abnormalDetails = new List<string>();
            if (IsAbnormal(scoreTS, calibration))
            {
                abnormalDetails.Add("【触觉区辨异常】触觉判读存在显著困难，常见摸黑辨物失败、触觉定位不准、残留感知不足。");
            }
            if (IsAbnormal(scoreVS, calibration))
            {
                abnormalDetails.Add("【前庭觉区辨异常】空间位置与动态平衡判读偏差明显，常见姿势不稳、速度预判失误、体位转换恢复慢。");
            }
            if (IsAbnormal(scorePS, calibration))
            {
                abnormalDetails.Add("【本体觉区辨异常】力量分寸和身体边界感不足，常出现用力控制困难、碰撞和动作模仿不到位。");
            }

            return $"总体判定为“异常”。{string.Join(string.Empty, abnormalDetails)}{(sddsFlag ? "【SDD-S】该幼儿可能存在身体地图模糊，导致学习新动作（如跳操、穿衣）速度远慢于同龄人。" : string.Empty)}";
        }

        /// <summary>
        /// Both bounds are exclusive minimums checked in order: below BorderlineMin is normal,
        /// below AbnormalMin is borderline, and anything else is abnormal.
        /// </summary>
        private static string GetLevel(int score, SensoryDiscriminationCalibrationRule calibration)
        {
            if (score < calibration.BorderlineMin) return "正常";
            if (score < calibration.AbnormalMin) return "边缘";
            return "异常";
        }

        private static bool IsAbnormal(int score, SensoryDiscriminationCalibrationRule calibration)
        {
            return score >= calibration.AbnormalMin;
        }

        /// <summary>
        /// Regrades from the stored dimension sums only: the item scores, HighRiskFlags and
        /// ArousalInterferenceFlag are kept as stored, while levels, SDD-S, warning, conclusion,
        /// age and basis text are rebuilt.
        /// </summary>
        private static bool NormalizeStoredResultByCurrentRule(SensoryDiscriminationAssessmentResult result, EvaluationRecord eval)
        {
            if (result == null)
            {
                return false;
            }

            // Passing the stored result lets the stored age stand in when the evaluation no longer
            // has a birth date.
            var calibration = ResolveCalibrationRule(eval, result);
            var levelTs = GetLevel(result.ScoreTS, calibration);
            var levelVs = GetLevel(result.ScoreVS, calibration);
            var levelPs = GetLevel(result.ScorePS, calibration);
            var overallLevel = ResolveOverallLevel(levelTs, levelVs, levelPs);
            var sddsFlag = IsAbnormal(result.ScoreTS, calibration) && IsAbnormal(result.ScorePS, calibration);
            // The warning reuses the stored high-risk flags, so only its SDD-S line can change
            // here.
            var warningText = BuildWarningText(result.HighRiskFlags, sddsFlag);
            var conclusion = BuildConclusion(result.ChildName, overallLevel, result.ScoreTS, result.ScoreVS, result.ScorePS, levelTs, levelVs, levelPs, sddsFlag, calibration);
            var thresholdBasis = BuildThresholdBasis(calibration);

            // Null stored strings count as empty, so a null field and an empty recomputed value do
            // not trigger a save.
            var changed = result.AgeInMonths != calibration.AgeInMonths
                || !string.Equals(result.AgeGroup ?? string.Empty, calibration.AgeGroupLabel, StringComparison.Ordinal)
                || !string.Equals(result.ThresholdBasis ?? string.Empty, thresholdBasis, StringComparison.Ordinal)
                || !string.Equals(result.LevelTS ?? string.Empty, levelTs, StringComparison.Ordinal)
                || !string.Equals(result.LevelVS ?? string.Empty, levelVs, StringComparison.Ordinal)
                || !string.Equals(result.LevelPS ?? string.Empty, levelPs, StringComparison.Ordinal)
                || !string.Equals(result.OverallLevel ?? string.Empty, overallLevel, StringComparison.Ordinal)
                || result.SddsFlag != sddsFlag
                || !string.Equals(result.WarningText ?? string.Empty, warningText ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(result.Conclusion ?? string.Empty, conclusion ?? string.Empty, StringComparison.Ordinal);

            if (!changed)
            {
                return false;
            }

            result.AgeInMonths = calibration.AgeInMonths;
            result.AgeGroup = calibration.AgeGroupLabel;
            result.ThresholdBasis = thresholdBasis;
            result.LevelTS = levelTs;
            result.LevelVS = levelVs;
            result.LevelPS = levelPs;
            result.OverallLevel = overallLevel;
            result.SddsFlag = sddsFlag;
            result.WarningText = warningText;
            result.Conclusion = conclusion;
            return true;
        }

        /// <summary>
        /// Age source in priority order: the evaluation birth date and time, then a positive stored
        /// age, then a default of 48 months marked as estimated.
        /// </summary>
        private static SensoryDiscriminationCalibrationRule ResolveCalibrationRule(EvaluationRecord eval, SensoryDiscriminationAssessmentResult result = null)
        {
            var ageInMonths = 0;
            var defaultAssessment = true;
            // DateTime.MinValue, the default for an unset DateTime, is treated as no birth date.
            if (eval != null && eval.ChildBirthDate > DateTime.MinValue)
            {
                ageInMonths = CalculateAgeInMonths(eval.ChildBirthDate, eval.EvalTime);
                defaultAssessment = false;
            }
            else if (result != null && result.AgeInMonths > 0)
            {
                ageInMonths = result.AgeInMonths;
                defaultAssessment = false;
            }
            else
            {
                // The default age of 48 months falls in the 4-5 band, because the first band
                // covers only ages below 48.
                ageInMonths = 48;
            }

            // Bands: under 48 months, 48 to 60 months inclusive, and over 60; each older band
            // lowers every threshold by one point.
            if (ageInMonths < 48)
            {
                return new SensoryDiscriminationCalibrationRule
                {
                    AgeInMonths = ageInMonths,
                    AgeGroupLabel = "<4岁",
                    BorderlineMin = 13,
                    BorderlineMax = 18,
                    AbnormalMin = 18,
                    IsEstimated = defaultAssessment
                };
            }

            if (ageInMonths <= 60)
            {
                return new SensoryDiscriminationCalibrationRule
                {
                    AgeInMonths = ageInMonths,
                    AgeGroupLabel = "4-5岁",
                    BorderlineMin = 12,
                    BorderlineMax = 17,
                    AbnormalMin = 17,
                    IsEstimated = defaultAssessment
                };
            }

            return new SensoryDiscriminationCalibrationRule
            {
                AgeInMonths = ageInMonths,
                AgeGroupLabel = ">5岁",
                BorderlineMin = 11,
                BorderlineMax = 16,
                AbnormalMin = 16,
                IsEstimated = defaultAssessment
            };
        }

        /// <summary>
        /// Counts whole calendar months and subtracts one if the day of month has not yet been
        /// reached: born on the 15th and assessed on the 10th four years later gives 48 - 1 = 47
        /// months.
        /// </summary>
        private static int CalculateAgeInMonths(DateTime birthDate, DateTime evalTime)
        {
            var months = ((evalTime.Year - birthDate.Year) * 12) + (evalTime.Month - birthDate.Month);
            // Time of day is ignored; only the day numbers are compared.
            if (evalTime.Day < birthDate.Day)
            {
                months -= 1;
            }

            return Math.Max(0, months);
        }

        /// <summary>
        /// Produces the basis text stored with the result; when the age is estimated, it states
        /// that the default band was used instead of giving the month count.
        /// </summary>
        private static string BuildThresholdBasis(SensoryDiscriminationCalibrationRule calibration)
        {
            var ageSegment = calibration.IsEstimated
                ? "缺少出生日期，系统按默认档执行"
                : string.Format("月龄 {0} 个月，按“{1}”档执行", calibration.AgeInMonths, calibration.AgeGroupLabel);

            return string.Format("{0}：单系统 {1}-{2} 分为边缘，≥ {3} 分为异常", ageSegment, calibration.BorderlineMin, calibration.BorderlineMax, calibration.AbnormalMin);
        }

        /// <summary>
        /// Thresholds for one age band together with the age that chose it; IsEstimated is set only
        /// when no birth date or stored age was found.
        /// </summary>
        private sealed class SensoryDiscriminationCalibrationRule
        {
            public int AgeInMonths { get; set; }
            public string AgeGroupLabel { get; set; }
            public int BorderlineMin { get; set; }
            public int BorderlineMax { get; set; }
            public int AbnormalMin { get; set; }
            public bool IsEstimated { get; set; }
        }

        /// <summary>
        /// The worst level wins: any abnormal level gives abnormal, otherwise any borderline level
        /// gives borderline, otherwise normal.
        /// </summary>
        private static string ResolveOverallLevel(params string[] levels)
        {
            if (levels.Any(level => string.Equals(level, "异常", StringComparison.OrdinalIgnoreCase)))
            {
                return "异常";
            }

            if (levels.Any(level => string.Equals(level, "边缘", StringComparison.OrdinalIgnoreCase)))
            {
                return "边缘";
            }

            return "正常";
        }

        /// <summary>
        /// Blank input gives a placeholder name, and each character invalid in file names becomes
        /// '_'.
        /// </summary>
        private static string SanitizeFileName(string raw)
        {
            var safe = string.IsNullOrWhiteSpace(raw) ? "未命名" : raw.Trim();
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(ch, '_');
            }

            return safe;
        }

        /// <summary>
        /// A name from the remark prefix beats the assessor column; a blank name in either source
        /// falls through, and a placeholder is returned last.
        /// </summary>
        private static string ResolveAssessorName(EvaluationRecord evaluation)
        {
            if (evaluation == null)
            {
                return "未署名";
            }

            var fromColumn = string.IsNullOrWhiteSpace(evaluation.AssessorUserName)
                ? string.Empty
                : evaluation.AssessorUserName.Trim();

            var remark = evaluation.Remark;
            // For a remark of "[ASSESSOR]abc|more", the payload is "abc|more" and the name is
            // "abc"; with no '|', the whole payload is used.
            if (!string.IsNullOrWhiteSpace(remark) && remark.StartsWith(AssessorMetaPrefix, StringComparison.Ordinal))
            {
                var payload = remark.Substring(AssessorMetaPrefix.Length);
                var separatorIndex = payload.IndexOf('|');
                var encodedName = separatorIndex < 0 ? payload : payload.Substring(0, separatorIndex);
                if (!string.IsNullOrWhiteSpace(encodedName))
                {
                    return encodedName.Trim();
                }
            }

            if (!string.IsNullOrWhiteSpace(fromColumn))
            {
                return fromColumn;
            }

            return "未署名";
        }

        /// <summary>
        /// A missing evaluation, a non-positive org id, or an organization with a blank name all
        /// give the same placeholder label.
        /// </summary>
        private string ResolveOrgName(EvaluationRecord evaluation)
        {
            if (evaluation == null || evaluation.OrgId <= 0)
            {
                return "机构名称";
            }

            var org = _organizationRepository.GetById(evaluation.OrgId);
            if (org != null && !string.IsNullOrWhiteSpace(org.OrgName))
            {
                return org.OrgName.Trim();
            }

            return "机构名称";
        }

        /// <summary>
        /// Draws the report onto A4 pages through local closures that share page, graphics,
        /// formatter, size, cursorY and pageNo; every drawing call must come after the first
        /// newPage, because graphics starts out null.
        /// </summary>
        private static void BuildPdfReport(SensoryDiscriminationAssessmentResult result, string filePath, string assessorName, string organizationName, DateTime evalTime, SensoryProfileAssessment.Model.Entities.ChildProfile childProfile)
        {
            var document = new PdfDocument();
            document.Info.Title = "幼儿感觉区辨障碍评估报告";
            document.Info.Author = "SensoryProfileAssessment";

            PdfPage page = null;
            XGraphics graphics = null;
            XTextFormatter formatter = null;
            var pageWidth = 0d;
            var pageHeight = 0d;
            var cursorY = 0d;
            var pageNo = 0;

            var titleFont = CreateFont(18, XFontStyleEx.Bold);
            var headerFont = CreateFont(12, XFontStyleEx.Bold);
            var bodyFont = CreateBodyFont(10.5, XFontStyleEx.Regular);

            // Draws the footer for the current page number; it is called both when a page opens
            // and again just before the page is closed.
            Action drawFooter = () =>
            {
                if (graphics == null)
                {
                    return;
                }

                PdfReportHelper.DrawFooter(
                    graphics,
                    pageNo,
                    organizationName,
                    pageWidth,
                    pageHeight,
                    includeGenerationTime: true);
            };

            // Closes the current page by drawing its footer and disposing its graphics, then adds
            // an A4 page, resets the cursor to 36 points and increments the page number.
            Action newPage = () =>
            {
                if (graphics != null)
                {
                    drawFooter();
                    graphics.Dispose();
                    graphics = null;
                    formatter = null;
                }

                page = document.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                pageWidth = page.Width;
                pageHeight = page.Height;
                graphics = XGraphics.FromPdfPage(page);
                formatter = new XTextFormatter(graphics);
                cursorY = 36;
                pageNo++;
                drawFooter();
            };

            // Starts a new page when there is no page yet or when the requested height would cross
            // the 40-point bottom margin.
            Action<double> ensureSpace = required =>
            {
                if (page == null || cursorY + required > pageHeight - 40)
                {
                    newPage();
                }
            };

            // Reserves 26 points but advances 24, keeping a little space so a heading is less
            // likely to end at the very bottom of a page.
            Action<string> drawHeading = text =>
            {
                ensureSpace(26);
                formatter.DrawString(text, headerFont, XBrushes.Black, new XRect(40, cursorY, pageWidth - 80, 24));
                cursorY += 24;
            };

            // Each wrapped line reserves 22 points and advances 16, with 6 more points after the
            // paragraph; indentFirstLine adds two full-width spaces in front.
            Action<string, bool> drawParagraph = (text, indentFirstLine) =>
            {
                var paragraphText = PdfReportHelper.NormalizeReportParagraphs(text ?? string.Empty);
                if (indentFirstLine && !string.IsNullOrWhiteSpace(paragraphText))
                {
                    paragraphText = "　　" + paragraphText.TrimStart();
                }

                // Wraps to 90 points less than the page width, 10 narrower than the 80 points used
                // for headings.
                var lines = WrapTextLines(graphics, bodyFont, paragraphText, pageWidth - 90);
                if (lines.Count == 0)
                {
                    lines.Add(string.Empty);
                }

                foreach (var line in lines)
                {
                    ensureSpace(22);
                    graphics.DrawString(line, bodyFont, XBrushes.Black, new XPoint(40, cursorY + 14));
                    cursorY += 16;
                }

                cursorY += 6;
            };

            // Opens the first page, which creates the graphics and formatter that the title and
            // subject block use directly.
            newPage();

            graphics.DrawString("幼儿感觉区辨障碍评估报告", titleFont, XBrushes.Black, new XRect(40, cursorY, pageWidth - 80, 30), XStringFormats.TopCenter);
            cursorY += 34;

            graphics.DrawLine(XPens.Gray, 40, cursorY, pageWidth - 40, cursorY);
            cursorY += 10;

            // Reserves space before the subject block, which then reports its own height so the
            // cursor can move past it.
            ensureSpace(48);
            var subjectH = PdfReportHelper.DrawAlignedSubjectInfo(
                graphics,
                bodyFont,
                XBrushes.Black,
                40,
                cursorY,
                pageWidth - 80,
                22,
                result.ChildName,
                childProfile == null ? (DateTime?)null : childProfile.BirthDate,
                childProfile == null ? (Gender?)null : childProfile.Gender,
                assessorName,
                evalTime,
                organizationName);
            cursorY += subjectH + 2;

            drawHeading("核心结论");
            drawParagraph(BuildPdfConclusionText(result), true);

            drawHeading("维度评分图谱");
            drawParagraph($"触觉得分（TS）：{result.ScoreTS}（{result.LevelTS}）", true);
            drawParagraph($"前庭觉得分（VS）：{result.ScoreVS}（{result.LevelVS}）", true);
            drawParagraph($"本体觉得分（PS）：{result.ScorePS}（{result.LevelPS}）", true);

            drawHeading("干预建议");
            var interventionAdvice = BuildInterventionAdviceText(result);
            var indentedAdvice = IndentEachParagraph(interventionAdvice);
            drawParagraph(indentedAdvice, false);

            // Each stored warning line becomes its own indented paragraph, and the section is left
            // out when there is no warning.
            if (!string.IsNullOrWhiteSpace(result.WarningText))
            {
                drawHeading("风险提示");
                var warningLines = result.WarningText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in warningLines)
                {
                    drawParagraph(line.Trim(), true);
                }
            }

            drawHeading("备注");
            drawParagraph("本报告用于筛查与干预讨论，不替代医疗诊断。", true);

            // Closes the last page the same way newPage does, so it also gets its footer and the
            // graphics are disposed before the document is saved.
            if (graphics != null)
            {
                drawFooter();
                graphics.Dispose();
                graphics = null;
                formatter = null;
            }

            // Runs once all pages exist, just before saving, so it sees the whole document.
            PdfReportHelper.RefreshDocumentFooters(document, organizationName);
            document.Save(filePath);
        }

        /// <summary>
        /// Any abnormal dimension selects abnormal advice and skips borderline advice; borderline
        /// advice is used only when nothing is abnormal; otherwise a next-stage text is returned.
        /// </summary>
        private static string BuildInterventionAdviceText(SensoryDiscriminationAssessmentResult result)
        {
            if (result == null)
            {
                return "建议进行下一个阶段评估。";
            }

            if (string.Equals(result.LevelPS, "异常", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result.LevelVS, "异常", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result.LevelTS, "异常", StringComparison.OrdinalIgnoreCase))
            {
                return BuildAbnormalInterventionAdviceText(result);
            }

            if (string.Equals(result.LevelPS, "边缘", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result.LevelVS, "边缘", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result.LevelTS, "边缘", StringComparison.OrdinalIgnoreCase))
            {
                return BuildBorderlineInterventionAdviceText(result);
            }

            return "建议进行下一个阶段评估。";
        }

        /// <summary>
        /// Adds one template per borderline dimension in PS, VS, TS order, separated by blank
        /// lines; if no template is found, a fixed fallback sentence is used.
        /// </summary>
        private static string BuildBorderlineInterventionAdviceText(SensoryDiscriminationAssessmentResult result)
        {
            var adviceLines = new List<string>();

            if (string.Equals(result.LevelPS, "边缘", StringComparison.OrdinalIgnoreCase))
            {
                var tmpl = GetSensoryDiscriminationTemplate("Borderline", "PS");
                if (tmpl != null)
                {
                    adviceLines.Add($"【{tmpl.TemplateTitle}】\n{tmpl.TemplateContent ?? string.Empty}");
                }
            }

            if (string.Equals(result.LevelVS, "边缘", StringComparison.OrdinalIgnoreCase))
            {
                var tmpl = GetSensoryDiscriminationTemplate("Borderline", "VS");
                if (tmpl != null)
                {
                    adviceLines.Add($"【{tmpl.TemplateTitle}】\n{tmpl.TemplateContent ?? string.Empty}");
                }
            }

            if (string.Equals(result.LevelTS, "边缘", StringComparison.OrdinalIgnoreCase))
            {
                var tmpl = GetSensoryDiscriminationTemplate("Borderline", "TS");
                if (tmpl != null)
                {
                    adviceLines.Add($"【{tmpl.TemplateTitle}】\n{tmpl.TemplateContent ?? string.Empty}");
                }
            }

            return adviceLines.Count > 0 ? string.Join("\n\n", adviceLines) : "建议根据边缘维度调整训练计划，进行阶段性复评。";
        }

        /// <summary>
        /// Adds one template per abnormal dimension in PS, VS, TS order, plus a fixed SDD-S
        /// paragraph when TS and PS are both abnormal.
        /// </summary>
        private static string BuildAbnormalInterventionAdviceText(SensoryDiscriminationAssessmentResult result)
        {
            var adviceLines = new List<string>();

            if (string.Equals(result.LevelPS, "异常", StringComparison.OrdinalIgnoreCase))
            {
                var tmpl = GetSensoryDiscriminationTemplate("Abnormal", "PS");
                if (tmpl != null)
                {
                    adviceLines.Add($"【{tmpl.TemplateTitle}】\n{tmpl.TemplateContent ?? string.Empty}");
                }
            }

            if (string.Equals(result.LevelVS, "异常", StringComparison.OrdinalIgnoreCase))
            {
                var tmpl = GetSensoryDiscriminationTemplate("Abnormal", "VS");
                if (tmpl != null)
                {
                    adviceLines.Add($"【{tmpl.TemplateTitle}】\n{tmpl.TemplateContent ?? string.Empty}");
                }
            }

            if (string.Equals(result.LevelTS, "异常", StringComparison.OrdinalIgnoreCase))
            {
                var tmpl = GetSensoryDiscriminationTemplate("Abnormal", "TS");
                if (tmpl != null)
                {
                    adviceLines.Add($"【{tmpl.TemplateTitle}】\n{tmpl.TemplateContent ?? string.Empty}");
                }
            }

            // Uses the stored levels rather than recomputing from the sums, which matches SddsFlag
            // because both come from the same calibration.
            if (string.Equals(result.LevelTS, "异常", StringComparison.OrdinalIgnoreCase)
                && string.Equals(result.LevelPS, "异常", StringComparison.OrdinalIgnoreCase))
            {
                adviceLines.Add("【SDD-S 提示】该幼儿可能存在身体地图模糊，导致学习新动作（如跳操、穿衣）速度远慢于同龄人。");
            }

            return adviceLines.Count > 0
                ? string.Join("\n\n", adviceLines)
                : "建议根据异常维度（触觉/前庭觉/本体觉）分别制定 IEP 训练方案，并进行每 4-8 周动态复评。";
        }

        /// <summary>
        /// Queries active templates by category, severity and one dimension code, and returns the
        /// first match or null.
        /// </summary>
        private static SensoryProfileAssessment.Model.Entities.InterventionTemplate GetSensoryDiscriminationTemplate(string severityLevel, string dimensionCode)
        {
            var templates = TemplateRepository.GetActiveTemplates(
                "SensoryDiscrimination",
                severityLevel,
                null,
                new List<string> { dimensionCode });

            return templates.FirstOrDefault();
        }

        /// <summary>
        /// Removes carriage returns and puts two full-width spaces in front of each non-blank line,
        /// which is why the advice paragraph is drawn with indentFirstLine false.
        /// </summary>
        private static string IndentEachParagraph(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            var lines = text.Replace("\r", string.Empty).Split(new[] { '\n' });
            for (var i = 0; i < lines.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                {
                    lines[i] = "　　" + lines[i].TrimStart();
                }
            }

            return string.Join("\n", lines);
        }

        private static string BuildPdfConclusionText(SensoryDiscriminationAssessmentResult result)
        {
            return result?.Conclusion ?? string.Empty;
        }

        /// <summary>
        /// Returns the dimension names whose level equals the target, in tactile, vestibular,
        /// proprioceptive order.
        /// </summary>
        private static List<string> GetDimensionNamesByLevel(string levelTs, string levelVs, string levelPs, string targetLevel)
        {
            var names = new List<string>();
            if (string.Equals(levelTs, targetLevel, StringComparison.OrdinalIgnoreCase)) names.Add("触觉区辨");
            if (string.Equals(levelVs, targetLevel, StringComparison.OrdinalIgnoreCase)) names.Add("前庭觉区辨");
            if (string.Equals(levelPs, targetLevel, StringComparison.OrdinalIgnoreCase)) names.Add("本体觉区辨");
            return names;
        }

        /// <summary>
        /// Joins names in list style: one name alone, two with the conjunction, three as "a、b与c";
        /// an empty list gives a generic phrase.
        /// </summary>
        private static string JoinDimensionNames(List<string> dimensions)
        {
            if (dimensions == null || dimensions.Count == 0) return "相关维度";
            if (dimensions.Count == 1) return dimensions[0];
            if (dimensions.Count == 2) return dimensions[0] + "与" + dimensions[1];
            return string.Join("、", dimensions.Take(dimensions.Count - 1)) + "与" + dimensions.Last();
        }

        /// <summary>
        /// Breaks text character by character, measuring each growing prefix, so CJK text without
        /// spaces still wraps; each '\n' starts a new paragraph, and empty paragraphs are kept as
        /// blank lines.
        /// </summary>
        private static List<string> WrapTextLines(XGraphics graphics, XFont font, string text, double maxWidth)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                lines.Add(string.Empty);
                return lines;
            }

            var paragraphs = text.Replace("\r", string.Empty).Split(new[] { '\n' });
            foreach (var paragraph in paragraphs)
            {
                if (string.IsNullOrEmpty(paragraph))
                {
                    lines.Add(string.Empty);
                    continue;
                }

                var current = string.Empty;
                foreach (var ch in paragraph)
                {
                    // A character that would push the line past maxWidth starts the next line, so
                    // no line is measured wider than the limit unless a single character already
                    // is.
                    var next = current + ch;
                    var size = graphics.MeasureString(next, font);
                    if (size.Width <= maxWidth)
                    {
                        current = next;
                        continue;
                    }

                    lines.Add(current);
                    current = ch.ToString();
                }

                if (!string.IsNullOrEmpty(current))
                {
                    lines.Add(current);
                }
            }

            return lines;
        }

        /// <summary>
        /// Tries the listed families in order with Unicode encoding and returns the first that can
        /// be created; any exception moves on to the next, and if none works the export fails
        /// through this exception.
        /// </summary>
        private static XFont CreateFont(double size, XFontStyleEx style)
        {
            var options = new XPdfFontOptions(PdfFontEncoding.Unicode);
            var candidates = new[] { "Microsoft YaHei", "SimSun", "SimHei", "Arial Unicode MS", "Arial" };
            foreach (var familyName in candidates)
            {
                try
                {
                    return new XFont(familyName, size, style, options);
                }
                catch
                {
                    // Try next font candidate.
                }
            }

            throw new InvalidOperationException("未找到可用字体，请安装微软雅黑、宋体或黑体后重试。");
        }

        /// <summary>
        /// Same fallback scheme as CreateFont, with a different list of family names for body text.
        /// </summary>
        private static XFont CreateBodyFont(double size, XFontStyleEx style)
        {
            var options = new XPdfFontOptions(PdfFontEncoding.Unicode);
            var candidates = new[] { "FangSong", "仿宋", "STFangsong", "SimSun", "Microsoft YaHei", "Arial Unicode MS", "Arial" };
            foreach (var familyName in candidates)
            {
                try
                {
                    return new XFont(familyName, size, style, options);
                }
                catch
                {
                    // Try next font candidate.
                }
            }

            throw new InvalidOperationException("未找到可用正文字体，请安装仿宋、宋体或微软雅黑后重试。");
        }
    }
}
