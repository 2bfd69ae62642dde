/*
 * Scores a 25-item sensory regulation questionnaire for one evaluation, stores its answers and
 * derived result through the repositories, and renders that result as a PDF report. Staff
 * submissions pass ValidateEvalAccess and parent submissions pass ValidateEvalForParent. Both then
 * run NormalizeAnswers, ValidateAnswerValues, SaveAnswers, Calculate, SaveResult and
 * EnsureSubmitCounters in that order. Calculate and NormalizeStoredResultByCurrentRule share the
 * same age-band thresholds and dominance rules, so GetResult can rewrite a stored result whose
 * derived fields no longer match them. ExportReport reads through GetResult, picks intervention
 * text from templates, and draws the report with PdfSharp.
 */
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SensoryProfileAssessment.BLL.Services
{
    public class SensoryRegulationAssessmentService
    {
        /// <summary>
        /// ResolveAssessorName looks for this prefix at the very start of an evaluation remark. The
        /// text after it, up to the first '|', is taken as the assessor name shown on the report.
        /// </summary>
        private const string AssessorMetaPrefix = "[ASSESSOR]";
        /// <summary>
        /// Input-source tags stored with each answer save. NormalizeInputSource folds any other
        /// value onto InputSourceWebForm. SubmitByParent always passes InputSourceParent, whatever
        /// the caller sends.
        /// </summary>
        public const string InputSourceWebForm = "WEBFORM";
        public const string InputSourceWinForm = "WINFORM";
        public const string InputSourceParent = "PARENT";

        /// <summary>
        /// Each service instance creates its own repositories. The services hold no other state, so
        /// a caller can create a new instance per request.
        /// </summary>
        private readonly SensoryRegulationAssessmentRepository _repository = new SensoryRegulationAssessmentRepository();
        private readonly ChildProfileRepository _childRepository = new ChildProfileRepository();
        private readonly EvaluationRepository _evaluationRepository = new EvaluationRepository();
        private readonly OrganizationRepository _organizationRepository = new OrganizationRepository();
        private readonly ReportExportLogRepository _exportLogRepository = new ReportExportLogRepository();
        /// <summary>
        /// The template repository is static because every template helper that reads it
        /// (GetSensoryRegulationTemplate and its callers) is static. All instances share it.
        /// </summary>
        private static readonly InterventionTemplateRepository _templateRepository = new InterventionTemplateRepository();

        public OperationResult<List<SensoryRegulationQuestion>> GetQuestions(CurrentUserContext currentUser, long evalId)
        {
            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return OperationResult<List<SensoryRegulationQuestion>>.Fail(accessResult.Message);
            }

            // The question order for this evaluation is produced by
            // SensoryRegulationQuestionOrderPolicy.BuildFixedOrder from the repository's question
            // list and the evalId. The list is returned as that method builds it.
            var questions = SensoryRegulationQuestionOrderPolicy.BuildFixedOrder(_repository.GetQuestions(), evalId);
            return OperationResult<List<SensoryRegulationQuestion>>.Ok(questions);
        }

        /// <summary>
        /// Only the evaluation-access rules apply here. Unlike SaveDraft and Submit, no edit
        /// permission is checked before the stored answers are returned.
        /// </summary>
        public OperationResult<List<SensoryRegulationAnswerItem>> GetAnswers(CurrentUserContext currentUser, long evalId)
        {
            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return OperationResult<List<SensoryRegulationAnswerItem>>.Fail(accessResult.Message);
            }

            return OperationResult<List<SensoryRegulationAnswerItem>>.Ok(_repository.GetAnswers(evalId));
        }

        /// <summary>
        /// Saves a partial answer set without scoring. It needs the edit permission plus access to
        /// the evaluation. It does not create a result or touch the quota counters.
        /// </summary>
        public OperationResult SaveDraft(CurrentUserContext currentUser, long evalId, List<SensoryRegulationAnswerItem> answers, string inputSource = InputSourceWebForm)
        {
            if (currentUser == null || !currentUser.HasEditEvalPermission)
            {
                return OperationResult.Fail("无权限执行该操作（权限点：EVAL_EDIT）。");
            }

            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return accessResult;
            }

            // Normalizing before validating means bad items are dropped rather than rejected. For
            // example, input [Q3=4, Q3=2, Q7=9] keeps only Q3=2, because Q7 is out of range and
            // the later Q3 replaces the earlier one. The range check afterwards therefore sees
            // only values from 1 to 5.
            var normalizedAnswers = NormalizeAnswers(answers);
            var validateMessage = ValidateAnswerValues(normalizedAnswers, requireAll: false);
            if (!string.IsNullOrWhiteSpace(validateMessage))
            {
                return OperationResult.Fail(validateMessage);
            }

            _repository.SaveAnswers(evalId, normalizedAnswers, NormalizeInputSource(inputSource));
            return OperationResult.Ok("草稿已保存。");
        }

        /// <summary>
        /// Submits a complete answer set, scores it and records the result. Answers are saved
        /// first, then the result, then EnsureSubmitCounters runs. A counter failure is returned as
        /// Fail after both writes have already happened.
        /// </summary>
        public OperationResult<SensoryRegulationAssessmentResult> Submit(CurrentUserContext currentUser, long evalId, List<SensoryRegulationAnswerItem> answers, string inputSource = InputSourceWebForm)
        {
            if (currentUser == null || !currentUser.HasEditEvalPermission)
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail("无权限执行该操作（权限点：EVAL_EDIT）。");
            }

            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail(accessResult.Message);
            }

            // With requireAll, the count check runs on the normalized list. One duplicate question
            // id, or one value outside 1 to 5, among 25 submitted items leaves 24 entries and
            // fails with the 25-question message.
            var normalizedAnswers = NormalizeAnswers(answers);
            var validateMessage = ValidateAnswerValues(normalizedAnswers, requireAll: true);
            if (!string.IsNullOrWhiteSpace(validateMessage))
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail(validateMessage);
            }

            _repository.SaveAnswers(evalId, normalizedAnswers, NormalizeInputSource(inputSource));
            // The evaluation is re-read here so that Calculate can take the child's birth date and
            // evaluation time for the age band, and the child's name for the result.
            var evaluation = _evaluationRepository.GetById(evalId);
            var result = Calculate(evaluation, normalizedAnswers, _repository.GetQuestions());
            _repository.SaveResult(result);
            var counterResult = EnsureSubmitCounters(evaluation);
            if (!counterResult.Success)
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail(counterResult.Message);
            }
            return OperationResult<SensoryRegulationAssessmentResult>.Ok(result, "");
        }

        /// <summary>
        /// 家长端提交：不校验用户权限与机构归属，仅校验评估存在性、评估类型与答案合法域。
        /// </summary>
        public OperationResult<SensoryRegulationAssessmentResult> SubmitByParent(long evalId, List<SensoryRegulationAnswerItem> answers)
        {
            // Only existence and evaluation type are checked. Everything after validation mirrors
            // Submit except that the input source is fixed to the parent tag.
            var accessResult = ValidateEvalForParent(evalId);
            if (!accessResult.Success)
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail(accessResult.Message);
            }

            var normalizedAnswers = NormalizeAnswers(answers);
            var validateMessage = ValidateAnswerValues(normalizedAnswers, requireAll: true);
            if (!string.IsNullOrWhiteSpace(validateMessage))
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail(validateMessage);
            }

            _repository.SaveAnswers(evalId, normalizedAnswers, InputSourceParent);
            var evaluation = _evaluationRepository.GetById(evalId);
            var result = Calculate(evaluation, normalizedAnswers, _repository.GetQuestions());
            _repository.SaveResult(result);
            var counterResult = EnsureSubmitCounters(evaluation);
            if (!counterResult.Success)
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail(counterResult.Message);
            }
            return OperationResult<SensoryRegulationAssessmentResult>.Ok(result, "");
        }

        /// <summary>
        /// Turns the repository's integer outcome into a result. Any value of zero or more is
        /// success, -1 means the organisation's authorisation quota is insufficient, -2 means the
        /// assessor user is missing, and -9 means the database has not been upgraded. Any other
        /// negative value becomes a generic retry message. A null evaluation fails before the
        /// repository is called.
        /// </summary>
        private OperationResult EnsureSubmitCounters(EvaluationRecord eval)
        {
            if (eval == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            var result = _evaluationRepository.ConsumeQuotaAndIncrementUserOnFirstSubmit(
                eval.EvalId,
                eval.OrgId,
                eval.AssessorUserId);
            if (result >= 0)
            {
                return OperationResult.Ok("操作成功");
            }

            if (result == -1)
            {
                return OperationResult.Fail("机构授权数不足，提交失败。");
            }

            if (result == -2)
            {
                return OperationResult.Fail("评估人员不存在，提交失败。");
            }

            if (result == -9)
            {
                return OperationResult.Fail("数据库未完成升级，请先执行脚本 db/31_eval_submit_quota_counter.sql。");
            }

            return OperationResult.Fail("提交失败，请稍后重试。");
        }

        /// <summary>
        /// Needs the result-view permission and evaluation access. A read can also write: the
        /// stored result is re-derived under the current thresholds and saved back only when a
        /// derived field differs.
        /// </summary>
        public OperationResult<SensoryRegulationAssessmentResult> GetResult(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null || !currentUser.HasViewResultPermission)
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail("无权限执行该操作（权限点：RESULT_VIEW）。");
            }

            var accessResult = ValidateEvalAccess(currentUser, evalId);
            if (!accessResult.Success)
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail(accessResult.Message);
            }

            var result = _repository.GetResult(evalId);
            if (result == null)
            {
                return OperationResult<SensoryRegulationAssessmentResult>.Fail("当前评估尚未生成结果，请先提交评估。");
            }

            var evaluation = _evaluationRepository.GetById(evalId);
            // The evaluation supplies the birth date for the age band. If it is missing,
            // NormalizeStoredResultByCurrentRule falls back to the stored AgeInMonths.
            if (NormalizeStoredResultByCurrentRule(result, evaluation))
            {
                _repository.SaveResult(result);
            }

            return OperationResult<SensoryRegulationAssessmentResult>.Ok(result, "");
        }

        /// <summary>
        /// Convenience overload that lets ExportReport choose the default file location.
        /// </summary>
        public OperationResult<string> ExportReport(CurrentUserContext currentUser, long evalId)
        {
            return ExportReport(currentUser, evalId, null);
        }

        public OperationResult<string> ExportReport(CurrentUserContext currentUser, long evalId, string targetFilePath)
        {
            if (currentUser == null || !currentUser.HasExportReportPermission)
            {
                return OperationResult<string>.Fail("无权限执行该操作（权限点：REPORT_EXPORT）。");
            }

            // Export goes through GetResult, so it needs the result-view permission as well as the
            // export permission. An export can also persist a re-derived result as a side effect.
            var result = GetResult(currentUser, evalId);
            if (!result.Success)
            {
                return OperationResult<string>.Fail(result.Message);
            }

            var data = result.Data;
            var filePath = targetFilePath;
            // With no target path, the file goes to an Exports folder under the application base
            // directory, which is created if needed. The name is built from the sanitized child
            // name and the current local time to the second.
            if (String.IsNullOrWhiteSpace(filePath))
            {
                var safeChildName = PdfReportHelper.SanitizeFileName(data.ChildName);
                var fileName = String.Format("SensoryRegulationReport_{0}_{1:yyyyMMddHHmmss}.pdf", safeChildName, DateTime.Now);
                var exportDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exports");
                Directory.CreateDirectory(exportDir);
                filePath = Path.Combine(exportDir, fileName);
            }
            else
            {
                // For a caller-supplied path, only its parent directory is created. A bare file
                // name has no directory part, so nothing is created and the file is written
                // relative to the current directory.
                var directory = Path.GetDirectoryName(filePath);
                if (!String.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }

            // The extension is forced to .pdf in any letter case: "report.txt" becomes
            // "report.pdf" and "report" becomes "report.pdf". An existing ".PDF" is left as it is.
            if (!String.Equals(Path.GetExtension(filePath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                filePath = Path.ChangeExtension(filePath, ".pdf");
            }

            // Any exception from the lookups, drawing, saving or the log insert becomes a Fail
            // carrying the exception message. The export log row is written only after the
            // document has been saved.
            try
            {
                var evaluation = _evaluationRepository.GetById(evalId);
                var childProfile = evaluation == null ? null : _childRepository.GetById(evaluation.ChildId);
                var assessorName = ResolveAssessorName(evaluation);
                var organizationName = ResolveOrgName(evaluation);
                // If the evaluation has disappeared, the report still renders, with the current
                // time, no child profile, and placeholder assessor and organisation names.
                var evalTime = evaluation == null ? DateTime.Now : evaluation.EvalTime;
                BuildPdfReport(data, filePath, assessorName, organizationName, evalTime, childProfile, GetReportInterventionSections(data));
                _exportLogRepository.Insert(evalId, "SENSORY_REGULATION_PDF", filePath, currentUser.UserId);
                return OperationResult<string>.Ok(filePath, "");
            }
            catch (Exception ex)
            {
                return OperationResult<string>.Fail("报告导出失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: parameters, existence, evaluation type, a super-admin
        /// bypass, same organisation, then manager ownership. For example, an assessor in the right
        /// organisation who is not the evaluation's ManagerUserId is refused, while an org admin in
        /// that organisation is allowed.
        /// </summary>
        private OperationResult ValidateEvalAccess(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null || evalId <= 0)
            {
                return OperationResult.Fail("评估参数无效。");
            }

            var evaluation = _evaluationRepository.GetById(evalId);
            if (evaluation == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            if (evaluation.EvalType != EvalType.RegulationDisorderAssessment)
            {
                return OperationResult.Fail("当前评估不是调节障碍评估。");
            }

            if (currentUser.IsSuperAdmin)
            {
                return OperationResult.Ok();
            }

            if (evaluation.OrgId != currentUser.OrgId)
            {
                return OperationResult.Fail("无权访问其他机构评估。");
            }

            if (!currentUser.IsOrgAdmin && evaluation.ManagerUserId != currentUser.UserId)
            {
                return OperationResult.Fail("仅可访问本人管理的评估。");
            }

            return OperationResult.Ok();
        }

        /// <summary>
        /// Parent path: the same parameter, existence and type checks as ValidateEvalAccess, but
        /// with no user, organisation or ownership checks.
        /// </summary>
        private OperationResult ValidateEvalForParent(long evalId)
        {
            if (evalId <= 0)
            {
                return OperationResult.Fail("评估参数无效。");
            }

            var evaluation = _evaluationRepository.GetById(evalId);
            if (evaluation == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            if (evaluation.EvalType != EvalType.RegulationDisorderAssessment)
            {
                return OperationResult.Fail("当前评估不是调节障碍评估。");
            }

            return OperationResult.Ok();
        }

        /// <summary>
        /// Returns null when the answers are acceptable, otherwise the message to show. A null list
        /// is acceptable for a draft but not for a submission. A submission needs exactly 25
        /// entries, and every value must lie from 1 to 5.
        /// </summary>
        private static string ValidateAnswerValues(List<SensoryRegulationAnswerItem> answers, bool requireAll)
        {
            if (answers == null)
            {
                return requireAll ? "请完成全部题目作答。" : null;
            }

            if (requireAll && answers.Count != 25)
            {
                return "25 道题必须全部作答。";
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
        /// Drops null items, non-positive question ids and values outside 1 to 5. It then keeps one
        /// answer per question and sorts by question id. GroupBy keeps the input order inside each
        /// group, so Last picks the latest answer given for a question. A null input becomes an
        /// empty list, never null.
        /// </summary>
        private static List<SensoryRegulationAnswerItem> NormalizeAnswers(List<SensoryRegulationAnswerItem> answers)
        {
            if (answers == null)
            {
                return new List<SensoryRegulationAnswerItem>();
            }

            return answers
                .Where(item => item != null && item.QuestionId > 0 && item.AnswerValue >= 1 && item.AnswerValue <= 5)
                .GroupBy(item => item.QuestionId)
                .Select(group => group.Last())
                .OrderBy(item => item.QuestionId)
                .ToList();
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces: " winform " maps to WINFORM and "parent"
        /// maps to PARENT. Null, empty, "WEB" and any unknown value all map to WEBFORM.
        /// </summary>
        private static string NormalizeInputSource(string inputSource)
        {
            var normalized = (inputSource ?? String.Empty).Trim().ToUpperInvariant();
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
        /// Scores each type code as the sum of its answer values, derives a level per type from the
        /// age-band thresholds, and then picks the dominant type or types, the overall level and
        /// the report texts.
        /// </summary>
        private static SensoryRegulationAssessmentResult Calculate(EvaluationRecord eval, List<SensoryRegulationAnswerItem> answers, List<SensoryRegulationQuestion> questions)
        {
            // The inner join drops answers whose question id has no matching question. Questions
            // whose type code is not one of the five listed codes contribute to no score. The
            // query is deferred and re-enumerated by each Sum below.
            var scoreMap = questions
                .Join(answers,
                    question => question.QuestionId,
                    answer => answer.QuestionId,
                    (question, answer) => new { question.TypeCode, answer.AnswerValue });

            int scoreA1 = scoreMap.Where(item => String.Equals(item.TypeCode, "A1", StringComparison.OrdinalIgnoreCase)).Sum(item => item.AnswerValue);
            int scoreA2 = scoreMap.Where(item => String.Equals(item.TypeCode, "A2", StringComparison.OrdinalIgnoreCase)).Sum(item => item.AnswerValue);
            int scoreB1 = scoreMap.Where(item => String.Equals(item.TypeCode, "B1", StringComparison.OrdinalIgnoreCase)).Sum(item => item.AnswerValue);
            int scoreB2 = scoreMap.Where(item => String.Equals(item.TypeCode, "B2", StringComparison.OrdinalIgnoreCase)).Sum(item => item.AnswerValue);
            int scoreC1 = scoreMap.Where(item => String.Equals(item.TypeCode, "C1", StringComparison.OrdinalIgnoreCase)).Sum(item => item.AnswerValue);

            var typeScores = new List<KeyValuePair<string, int>>
            {
                new KeyValuePair<string, int>("A1", scoreA1),
                new KeyValuePair<string, int>("A2", scoreA2),
                new KeyValuePair<string, int>("B1", scoreB1),
                new KeyValuePair<string, int>("B2", scoreB2),
                new KeyValuePair<string, int>("C1", scoreC1)
            };

            var calibration = ResolveCalibrationRule(eval);
            var levelA1 = GetLevel(scoreA1, calibration);
            var levelA2 = GetLevel(scoreA2, calibration);
            var levelB1 = GetLevel(scoreB1, calibration);
            var levelB2 = GetLevel(scoreB2, calibration);
            var levelC1 = GetLevel(scoreC1, calibration);

            var severityRank = new List<Tuple<string, int, string>>
            {
                Tuple.Create("A1", scoreA1, levelA1),
                Tuple.Create("A2", scoreA2, levelA2),
                Tuple.Create("B1", scoreB1, levelB1),
                Tuple.Create("B2", scoreB2, levelB2),
                Tuple.Create("C1", scoreC1, levelC1)
            };
            // Abnormal types are ranked by score from high to low, with ties broken in A1, A2, B1,
            // B2, C1 order, and at most two are kept. Two or more abnormal types make the result
            // dual-dominant.
            var dominantLevelRank = severityRank
                .Where(item => String.Equals(item.Item3, "异常", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Item2)
                .ThenBy(item => GetTypeSortOrder(item.Item1))
                .Take(2)
                .Select(item => new KeyValuePair<string, int>(item.Item1, item.Item2))
                .ToList();

            // Collects the types that share the single highest score, in code order, capped at
            // two. For example, A2=14, B1=14, C1=14 keeps only A2 and B1.
            var topScore = severityRank.Max(item => item.Item2);
            var dominantScoreRank = severityRank
                .Where(item => item.Item2 == topScore)
                .OrderBy(item => GetTypeSortOrder(item.Item1))
                .Take(2)
                .Select(item => new KeyValuePair<string, int>(item.Item1, item.Item2))
                .ToList();

            // Worked cases in the 30-42 month band (borderline 12, abnormal 17). With A1=18, B2=20
            // and the rest 10, two types are abnormal, so the result is dual with DominantType
            // "B2/A1". With A1=14, B1=14 and the rest 9, nothing is abnormal but the top two tie
            // at 14, which is at least 12, so the result is a tie, "A1/B1". With every type at 8,
            // the tie is below 12, so the single highest-scoring type in code order is used, which
            // is A1.
            var isDualDominant = dominantLevelRank.Count >= 2;
            var isTieDominant = !isDualDominant
                && dominantScoreRank.Count >= 2
                && topScore >= calibration.BorderlineMin;
            var dominantItems = isDualDominant
                ? dominantLevelRank
                : (isTieDominant ? dominantScoreRank : typeScores
                    .OrderByDescending(item => item.Value)
                    .ThenBy(item => GetTypeSortOrder(item.Key))
                    .Take(1)
                    .ToList());
            var dominantCodes = dominantItems.Select(item => item.Key).ToList();
            // For a dual result this is the higher of the two dominant scores, which
            // BuildConclusion uses only in its tie and single sentences.
            var maxScore = dominantItems.Max(item => item.Value);
            var dominantType = String.Join("/", dominantCodes);
            var dominantTypeName = (isDualDominant || isTieDominant)
                ? String.Format("{0}（并列主导风险（双类型））", String.Join(" + ", dominantCodes.Select(GetTypeName)))
                : GetTypeName(dominantCodes.First());
            // The overall level is the worst of the five levels. One abnormal type makes the whole
            // evaluation abnormal.
            var overallLevel = ResolveOverallLevel(levelA1, levelA2, levelB1, levelB2, levelC1);
            var warningText = BuildWarningText(overallLevel, scoreA1, scoreA2, scoreB1, scoreB2, calibration, isDualDominant, isTieDominant, dominantCodes);
            var conclusion = BuildConclusion(
                eval == null ? null : eval.ChildName,
                dominantTypeName,
                maxScore,
                overallLevel,
                isDualDominant,
                isTieDominant,
                dominantItems,
                scoreA1,
                levelA1,
                scoreA2,
                levelA2,
                scoreB1,
                levelB1,
                scoreB2,
                levelB2,
                scoreC1,
                levelC1,
                calibration);
            // ThresholdBasis records the age and band used, so a reader of the stored result can
            // see which thresholds produced the levels.
            var thresholdBasis = BuildThresholdBasis(calibration);

            return new SensoryRegulationAssessmentResult
            {
                EvalId = eval == null ? 0 : eval.EvalId,
                ChildName = eval == null ? String.Empty : eval.ChildName,
                ScoreA1 = scoreA1,
                ScoreA2 = scoreA2,
                ScoreB1 = scoreB1,
                ScoreB2 = scoreB2,
                ScoreC1 = scoreC1,
                LevelA1 = levelA1,
                LevelA2 = levelA2,
                LevelB1 = levelB1,
                LevelB2 = levelB2,
                LevelC1 = levelC1,
                AgeInMonths = calibration.AgeInMonths,
                AgeGroup = calibration.AgeGroupLabel,
                ThresholdBasis = thresholdBasis,
                DominantType = dominantType,
                DominantTypeName = dominantTypeName,
                OverallLevel = overallLevel,
                WarningText = warningText,
                Conclusion = conclusion
            };
        }

        /// <summary>
        /// A normal overall level gives a fixed one-sentence conclusion. Otherwise one of three
        /// dominance sentences is chosen. The dual sentence lists each dominant type with its own
        /// score, while the tie and single sentences state maxScore. The chosen sentence is
        /// followed by the overall level.
        /// </summary>
        private static string BuildConclusion(
            string childName,
            string dominantName,
            int maxScore,
            string overallLevel,
            bool isDualDominant,
            bool isTieDominant,
            List<KeyValuePair<string, int>> dominantScoreItems,
            int scoreA1,
            string levelA1,
            int scoreA2,
            string levelA2,
            int scoreB1,
            string levelB1,
            int scoreB2,
            string levelB2,
            int scoreC1,
            string levelC1,
            SensoryRegulationCalibrationRule calibration)
        {
            if (String.Equals(overallLevel, "正常", StringComparison.OrdinalIgnoreCase))
            {
                return "总体判定为“正常”。";
            }

            string dominantSentence;
            if (isDualDominant)
            {
                dominantSentence = String.Format(
                    "本次感觉调节评估按并列主导风险（双类型）处理，主导类型为{0}，重点关注为{1}。",
                    dominantName,
                    String.Join("，", (dominantScoreItems ?? new List<KeyValuePair<string, int>>()).Select(item => String.Format("{0} {1} 分", GetTypeName(item.Key), item.Value))));
            }
            else if (isTieDominant)
            {
                dominantSentence = String.Format(
                    "本次感觉调节评估主导类型存在同分并列，主导类型为{0}，主导得分均为 {1} 分。",
                    dominantName,
                    maxScore);
            }
            else
            {
                dominantSentence = String.Format(
                    "本次感觉调节评估主导类型为{0}，得分 {1} 分。",
                    dominantName,
                    maxScore);
            }

            return String.Format("{0}总体判定为“{1}”。", dominantSentence, overallLevel);
        }

        /// <summary>
        /// Every code other than A1, A2, B1 and B2 maps to the proprioceptive name. That includes
        /// C1, unknown codes and null.
        /// </summary>
        private static string GetTypeName(string typeCode)
        {
            switch ((typeCode ?? String.Empty).Trim().ToUpperInvariant())
            {
                case "A1":
                    return "前庭觉敏感型";
                case "A2":
                    return "前庭觉迟钝型";
                case "B1":
                    return "触觉敏感型";
                case "B2":
                    return "触觉迟钝型";
                default:
                    return "本体觉调节障碍型";
            }
        }

        /// <summary>
        /// Maps a score onto the band's thresholds. For the 30-42 month band (borderline 12,
        /// abnormal 17), 11 is normal, 12 to 16 is borderline, and 17 or more is abnormal.
        /// </summary>
        private static string GetLevel(int score, SensoryRegulationCalibrationRule calibration)
        {
            if (score < calibration.BorderlineMin)
            {
                return "正常";
            }

            if (score < calibration.AbnormalMin)
            {
                return "边缘";
            }

            return "异常";
        }

        /// <summary>
        /// Tie-break order for dominance ranking. Unknown codes sort after all five known ones.
        /// </summary>
        private static int GetTypeSortOrder(string typeCode)
        {
            switch ((typeCode ?? String.Empty).Trim().ToUpperInvariant())
            {
                case "A1":
                    return 1;
                case "A2":
                    return 2;
                case "B1":
                    return 3;
                case "B2":
                    return 4;
                case "C1":
                    return 5;
                default:
                    return Int32.MaxValue;
            }
        }

        private static bool IsAbnormal(int score, SensoryRegulationCalibrationRule calibration)
        {
            return score >= calibration.AbnormalMin;
        }

        /// <summary>
        /// Re-derives every field that depends on the thresholds from the stored scores, using the
        /// same steps as Calculate. It updates the result in place and returns true only when
        /// something differed, which tells GetResult to save it. The scores themselves are never
        /// changed.
        /// </summary>
        private static bool NormalizeStoredResultByCurrentRule(SensoryRegulationAssessmentResult result, EvaluationRecord eval)
        {
            if (result == null)
            {
                return false;
            }

            // Passing the stored result lets a missing birth date fall back to the age recorded
            // when the result was first calculated, instead of the 36-month default.
            var calibration = ResolveCalibrationRule(eval, result);
            var levelA1 = GetLevel(result.ScoreA1, calibration);
            var levelA2 = GetLevel(result.ScoreA2, calibration);
            var levelB1 = GetLevel(result.ScoreB1, calibration);
            var levelB2 = GetLevel(result.ScoreB2, calibration);
            var levelC1 = GetLevel(result.ScoreC1, calibration);

            var severityRank = new List<Tuple<string, int, string>>
            {
                Tuple.Create("A1", result.ScoreA1, levelA1),
                Tuple.Create("A2", result.ScoreA2, levelA2),
                Tuple.Create("B1", result.ScoreB1, levelB1),
                Tuple.Create("B2", result.ScoreB2, levelB2),
                Tuple.Create("C1", result.ScoreC1, levelC1)
            };
            // These ranking and dominance steps must stay identical to Calculate's. Otherwise
            // every read would detect a difference and rewrite the stored result.
            var dominantLevelRank = severityRank
                .Where(item => String.Equals(item.Item3, "异常", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Item2)
                .ThenBy(item => GetTypeSortOrder(item.Item1))
                .Take(2)
                .Select(item => new KeyValuePair<string, int>(item.Item1, item.Item2))
                .ToList();

            var topScore = severityRank.Max(item => item.Item2);
            var dominantScoreRank = severityRank
                .Where(item => item.Item2 == topScore)
                .OrderBy(item => GetTypeSortOrder(item.Item1))
                .Take(2)
                .Select(item => new KeyValuePair<string, int>(item.Item1, item.Item2))
                .ToList();

            var isDualDominant = dominantLevelRank.Count >= 2;
            var isTieDominant = !isDualDominant
                && dominantScoreRank.Count >= 2
                && topScore >= calibration.BorderlineMin;
            // The single-type fallback ranks severityRank where Calculate ranks typeScores. Both
            // use the same scores and code order, so they pick the same type.
            var dominantItems = isDualDominant
                ? dominantLevelRank
                : (isTieDominant ? dominantScoreRank : severityRank
                    .OrderByDescending(item => item.Item2)
                    .ThenBy(item => GetTypeSortOrder(item.Item1))
                    .Take(1)
                    .Select(item => new KeyValuePair<string, int>(item.Item1, item.Item2))
                    .ToList());

            var dominantCodes = dominantItems.Select(item => item.Key).ToList();
            var normalizedDominantType = String.Join("/", dominantCodes);
            var normalizedDominantTypeName = (isDualDominant || isTieDominant)
                ? String.Format("{0}（并列主导风险（双类型））", String.Join(" + ", dominantCodes.Select(GetTypeName)))
                : GetTypeName(dominantCodes.First());
            var maxScore = dominantItems.Max(item => item.Value);
            var normalizedOverallLevel = ResolveOverallLevel(levelA1, levelA2, levelB1, levelB2, levelC1);
            var normalizedWarningText = BuildWarningText(
                normalizedOverallLevel,
                result.ScoreA1,
                result.ScoreA2,
                result.ScoreB1,
                result.ScoreB2,
                calibration,
                isDualDominant,
                isTieDominant,
                dominantCodes);
            var normalizedConclusion = BuildConclusion(
                result.ChildName,
                normalizedDominantTypeName,
                maxScore,
                normalizedOverallLevel,
                isDualDominant,
                isTieDominant,
                dominantItems,
                result.ScoreA1,
                levelA1,
                result.ScoreA2,
                levelA2,
                result.ScoreB1,
                levelB1,
                result.ScoreB2,
                levelB2,
                result.ScoreC1,
                levelC1,
                calibration);

            var normalizedThresholdBasis = BuildThresholdBasis(calibration);
            var normalizedAgeGroup = calibration.AgeGroupLabel;
            var normalizedAgeInMonths = calibration.AgeInMonths;

            // Missing stored strings count as empty. DominantType is compared ignoring case, so a
            // stored "a1" does not trigger a rewrite. All other texts must match exactly.
            var changed = !String.Equals(result.DominantType ?? String.Empty, normalizedDominantType, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(result.DominantTypeName ?? String.Empty, normalizedDominantTypeName, StringComparison.Ordinal)
                || !String.Equals(result.OverallLevel ?? String.Empty, normalizedOverallLevel, StringComparison.Ordinal)
                || result.AgeInMonths != normalizedAgeInMonths
                || !String.Equals(result.AgeGroup ?? String.Empty, normalizedAgeGroup, StringComparison.Ordinal)
                || !String.Equals(result.ThresholdBasis ?? String.Empty, normalizedThresholdBasis, StringComparison.Ordinal)
                || !String.Equals(result.LevelA1 ?? String.Empty, levelA1, StringComparison.Ordinal)
                || !String.Equals(result.LevelA2 ?? String.Empty, levelA2, StringComparison.Ordinal)
                || !String.Equals(result.LevelB1 ?? String.Empty, levelB1, StringComparison.Ordinal)
                || !String.Equals(result.LevelB2 ?? String.Empty, levelB2, StringComparison.Ordinal)
                || !String.Equals(result.LevelC1 ?? String.Empty, levelC1, StringComparison.Ordinal)
                || !String.Equals(result.WarningText ?? String.Empty, normalizedWarningText ?? String.Empty, StringComparison.Ordinal)
                || !String.Equals(result.Conclusion ?? String.Empty, normalizedConclusion ?? String.Empty, StringComparison.Ordinal);

            if (!changed)
            {
                return false;
            }

            result.DominantType = normalizedDominantType;
            result.DominantTypeName = normalizedDominantTypeName;
            result.AgeInMonths = normalizedAgeInMonths;
            result.AgeGroup = normalizedAgeGroup;
            result.ThresholdBasis = normalizedThresholdBasis;
            result.LevelA1 = levelA1;
            result.LevelA2 = levelA2;
            result.LevelB1 = levelB1;
            result.LevelB2 = levelB2;
            result.LevelC1 = levelC1;
            result.OverallLevel = normalizedOverallLevel;
            result.WarningText = normalizedWarningText;
            result.Conclusion = normalizedConclusion;
            return true;
        }

        /// <summary>
        /// Returns abnormal if any level is abnormal, otherwise borderline if any level is
        /// borderline, otherwise normal. With no levels at all it returns normal.
        /// </summary>
        private static string ResolveOverallLevel(params string[] levels)
        {
            if (levels.Any(level => String.Equals(level, "异常", StringComparison.OrdinalIgnoreCase)))
            {
                return "异常";
            }

            if (levels.Any(level => String.Equals(level, "边缘", StringComparison.OrdinalIgnoreCase)))
            {
                return "边缘";
            }

            return "正常";
        }

        /// <summary>
        /// Builds up to four warning lines joined by '\n', or returns null when none apply. The
        /// dual and tie lines cannot both appear, because a tie requires the result not to be dual.
        /// The paired checks cover A1 with A2 and B1 with B2 only, so C1 takes no part in them.
        /// BuildPdfReport splits on the same '\n'.
        /// </summary>
        private static string BuildWarningText(
            string overallLevel,
            int scoreA1,
            int scoreA2,
            int scoreB1,
            int scoreB2,
            SensoryRegulationCalibrationRule calibration,
            bool isDualDominant,
            bool isTieDominant,
            List<string> dominantCodes)
        {
            var warnings = new List<string>();
            if (String.Equals(overallLevel, "异常", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("存在明显调节异常，建议制定针对性干预计划并安排复评。");
            }
            else if (String.Equals(overallLevel, "边缘", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("部分维度处于边缘水平，建议进行家庭干预并持续观察。");
            }

            if (isDualDominant)
            {
                warnings.Add(String.Format(
                    "并列主导风险（双类型）：{0}。建议干预方案同步覆盖双类型重点。",
                    String.Join("、", dominantCodes.Select(GetTypeName))));
            }
            if (isTieDominant)
            {
                warnings.Add(String.Format(
                    "主导类型存在同分并列（双类型）：{0}。建议在后续观察与干预中同步关注双类型表现。",
                    String.Join("、", dominantCodes.Select(GetTypeName))));
            }

            if (scoreA1 >= calibration.AbnormalMin && scoreA2 >= calibration.AbnormalMin)
            {
                warnings.Add(String.Format(
                    "前庭系统反应波动显著（A1/A2 同时达到“{0}”档异常阈值 ≥ {1}），需人工复核场景诱因与测评一致性。",
                    calibration.AgeGroupLabel,
                    calibration.AbnormalMin));
            }

            if (scoreB1 >= calibration.AbnormalMin && scoreB2 >= calibration.AbnormalMin)
            {
                warnings.Add(String.Format(
                    "触觉防御与触觉低注册并存（B1/B2 同时达到“{0}”档异常阈值 ≥ {1}），建议结合访谈复核功能表现。",
                    calibration.AgeGroupLabel,
                    calibration.AbnormalMin));
            }

            return warnings.Count == 0 ? null : String.Join("\n", warnings);
        }

        /// <summary>
        /// Thresholds for one age band. IsEstimated is true only when no age was available and the
        /// 36-month default was used.
        /// </summary>
        private sealed class SensoryRegulationCalibrationRule
        {
            public int AgeInMonths { get; set; }
            public String AgeGroupLabel { get; set; }
            public int BorderlineMin { get; set; }
            public int BorderlineMax { get; set; }
            public int AbnormalMin { get; set; }
            public Boolean IsEstimated { get; set; }
        }

        /// <summary>
        /// The age comes from the evaluation's birth date and evaluation time when the birth date
        /// is set, otherwise from a positive stored result age, otherwise a default of 36 months.
        /// Bands are: under 30 months, 13/18; 30 to 42 months inclusive, 12/17; above 42 months,
        /// 11/16. For example, 29 months takes the first band, 42 the second and 43 the third. The
        /// 36-month default always lands in the middle band.
        /// </summary>
        private static SensoryRegulationCalibrationRule ResolveCalibrationRule(EvaluationRecord eval, SensoryRegulationAssessmentResult result = null)
        {
            var ageInMonths = 0;
            var estimated = true;

            // DateTime.MinValue is the default of an unset DateTime, so it is treated as a missing
            // birth date.
            if (eval != null && eval.ChildBirthDate > DateTime.MinValue)
            {
                ageInMonths = CalculateAgeInMonths(eval.ChildBirthDate, eval.EvalTime);
                estimated = false;
            }
            else if (result != null && result.AgeInMonths > 0)
            {
                ageInMonths = result.AgeInMonths;
                estimated = false;
            }
            else
            {
                ageInMonths = 36;
            }

            if (ageInMonths < 30)
            {
                return new SensoryRegulationCalibrationRule
                {
                    AgeInMonths = ageInMonths,
                    AgeGroupLabel = "<30个月",
                    BorderlineMin = 13,
                    BorderlineMax = 18,
                    AbnormalMin = 18,
                    IsEstimated = estimated
                };
            }

            if (ageInMonths <= 42)
            {
                return new SensoryRegulationCalibrationRule
                {
                    AgeInMonths = ageInMonths,
                    AgeGroupLabel = "30-42个月",
                    BorderlineMin = 12,
                    BorderlineMax = 17,
                    AbnormalMin = 17,
                    IsEstimated = estimated
                };
            }

            return new SensoryRegulationCalibrationRule
            {
                AgeInMonths = ageInMonths,
                AgeGroupLabel = ">42个月",
                BorderlineMin = 11,
                BorderlineMax = 16,
                AbnormalMin = 16,
                IsEstimated = estimated
            };
        }

        /// <summary>
        /// Counts whole calendar months, taking one off when the day of the month has not been
        /// reached. Born on day 20 and evaluated on day 10 three years later gives 36 - 1 = 35. An
        /// evaluation time before the birth date gives 0.
        /// </summary>
        private static int CalculateAgeInMonths(DateTime birthDate, DateTime evalTime)
        {
            var months = (evalTime.Year - birthDate.Year) * 12 + (evalTime.Month - birthDate.Month);
            if (evalTime.Day < birthDate.Day)
            {
                months -= 1;
            }

            return Math.Max(0, months);
        }

        /// <summary>
        /// Describes the band actually applied, for example "月龄 35 个月，按“30-42个月”档执行：单型 12-17 分为边缘，≥
        /// 17 分为异常". When the age was estimated, the age text instead says the birth date was
        /// missing.
        /// </summary>
        private static string BuildThresholdBasis(SensoryRegulationCalibrationRule calibration)
        {
            var ageText = calibration.IsEstimated
                ? "缺少出生日期，系统按默认档执行"
                : String.Format("月龄 {0} 个月，按“{1}”档执行", calibration.AgeInMonths, calibration.AgeGroupLabel);
            return String.Format("{0}：单型 {1}-{2} 分为边缘，≥ {3} 分为异常",
                ageText,
                calibration.BorderlineMin,
                calibration.BorderlineMax,
                calibration.AbnormalMin);
        }

        /// <summary>
        /// Replaces each character the file system forbids in a file name with '_'. A blank input
        /// becomes a fixed placeholder name.
        /// </summary>
        private static string SanitizeFileName(string raw)
        {
            var fileName = String.IsNullOrWhiteSpace(raw) ? "未命名" : raw.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }

            return fileName;
        }

        /// <summary>
        /// Prefers a name embedded in the remark: "[ASSESSOR]Name|extra" gives "Name", and a remark
        /// without '|' uses everything after the prefix. The prefix must match case-sensitively at
        /// position 0. Otherwise the trimmed AssessorUserName is used, then a placeholder.
        /// </summary>
        private static string ResolveAssessorName(EvaluationRecord evaluation)
        {
            if (evaluation == null)
            {
                return "未署名";
            }

            var userName = String.IsNullOrWhiteSpace(evaluation.AssessorUserName) ? String.Empty : evaluation.AssessorUserName.Trim();
            var remark = evaluation.Remark;
            if (!String.IsNullOrWhiteSpace(remark) && remark.StartsWith(AssessorMetaPrefix, StringComparison.Ordinal))
            {
                var start = AssessorMetaPrefix.Length;
                var suffix = remark.Substring(start);
                var splitIndex = suffix.IndexOf('|');
                var metaName = splitIndex < 0 ? suffix : suffix.Substring(0, splitIndex);
                if (!String.IsNullOrWhiteSpace(metaName))
                {
                    return metaName.Trim();
                }
            }

            if (!String.IsNullOrWhiteSpace(userName))
            {
                return userName;
            }

            return "未署名";
        }

        /// <summary>
        /// Falls back to a placeholder organisation name when there is no evaluation, the OrgId is
        /// not positive, or the organisation is missing or has a blank name.
        /// </summary>
        private String ResolveOrgName(EvaluationRecord evaluation)
        {
            if (evaluation == null || evaluation.OrgId <= 0)
            {
                return "机构名称";
            }

            var organization = _organizationRepository.GetById(evaluation.OrgId);
            if (organization != null && !String.IsNullOrWhiteSpace(organization.OrgName))
            {
                return organization.OrgName.Trim();
            }

            return "机构名称";
        }

        /// <summary>
        /// Chooses the report's intervention text by overall level. Normal gives a single
        /// next-stage suggestion, and abnormal uses the abnormal guides for the dominant types.
        /// Borderline, a null result and any other level use the borderline hints.
        /// </summary>
        private static List<string> GetReportInterventionSections(SensoryRegulationAssessmentResult result)
        {
            if (result != null && String.Equals(result.OverallLevel, "正常", StringComparison.OrdinalIgnoreCase))
            {
                return new List<string> { "建议进行下一个阶段评估。" };
            }

            if (result != null && String.Equals(result.OverallLevel, "异常", StringComparison.OrdinalIgnoreCase))
            {
                return GetAbnormalGuideSections(result.DominantType);
            }

            return GetInterventionHints(result == null ? null : result.DominantType);
        }

        /// <summary>
        /// DominantType is parsed back into codes, and C1 is assumed when none can be read. One
        /// code yields its hint lines directly. Two codes yield a header, then each type name
        /// followed by its hints indented by two spaces.
        /// </summary>
        private static List<string> GetInterventionHints(string dominantType)
        {
            var codes = ParseDominantTypeCodes(dominantType);
            if (codes.Count == 0)
            {
                codes.Add("C1");
            }

            if (codes.Count == 1)
            {
                return BuildSingleTypeIntervention(codes[0]);
            }

            var lines = new List<string> { "并列主导风险（双类型）干预建议：" };
            foreach (var code in codes)
            {
                lines.Add(String.Format("- {0}", GetTypeName(code)));
                lines.AddRange(BuildSingleTypeIntervention(code).Select(item => "  " + item));
            }

            return lines;
        }

        /// <summary>
        /// When both vestibular codes (A1 and A2) or both tactile codes (B1 and B2) are dominant, a
        /// combined abnormal template keyed "A1A2" or "B1B2" is tried first. Without it, each
        /// type's guide is appended in order, with an empty string between them, which the PDF
        /// draws as a blank block.
        /// </summary>
        private static List<string> GetAbnormalGuideSections(string dominantType)
        {
            var codes = ParseDominantTypeCodes(dominantType);
            if (codes.Count == 0)
            {
                codes.Add("C1");
            }

            var coexistingAbnormal = ResolveCoexistingAbnormalDimensionCode(codes);
            if (!String.IsNullOrWhiteSpace(coexistingAbnormal))
            {
                var combinedTemplate = GetSensoryRegulationTemplate("Abnormal", coexistingAbnormal);
                if (combinedTemplate != null)
                {
                    return BuildTemplateLines(combinedTemplate, includeTitle: true);
                }
            }

            var sections = new List<string>();
            foreach (var code in codes)
            {
                if (sections.Count > 0)
                {
                    sections.Add(String.Empty);
                }

                sections.AddRange(BuildAbnormalGuideForSingleType(code));
            }

            return sections;
        }

        /// <summary>
        /// A missing template yields a one-line notice naming the code as it was passed in, not the
        /// normalized form.
        /// </summary>
        private static List<string> BuildAbnormalGuideForSingleType(string dominantType)
        {
            var normalizedType = (dominantType ?? String.Empty).Trim().ToUpperInvariant();
            var template = GetSensoryRegulationTemplate("Abnormal", normalizedType);
            if (template == null)
            {
                return new List<string> { String.Format("未找到 {0} 类型的干预指南。", dominantType) };
            }

            return BuildTemplateLines(template, includeTitle: true);
        }

        /// <summary>
        /// The borderline template is used only when its content is non-blank, and its title is
        /// omitted. Otherwise a generic follow-up sentence is returned.
        /// </summary>
        private static List<string> BuildSingleTypeIntervention(string dominantType)
        {
            var normalizedType = (dominantType ?? String.Empty).Trim().ToUpperInvariant();
            var borderlineTemplate = GetSensoryRegulationTemplate("Borderline", normalizedType);
            if (borderlineTemplate != null && !String.IsNullOrWhiteSpace(borderlineTemplate.TemplateContent))
            {
                return BuildTemplateLines(borderlineTemplate, includeTitle: false);
            }

            return new List<string> { "建议根据该主导类型进行4-8周跟踪干预，并结合家庭训练持续观察。" };
        }

        /// <summary>
        /// Splits on '/', ',' or '|', uppercases the parts, keeps only the five known codes,
        /// removes repeats and caps the list at two. For example, "b2/A1/A1" gives ["B2","A1"], and
        /// "X" gives an empty list.
        /// </summary>
        private static List<string> ParseDominantTypeCodes(string dominantType)
        {
            return (dominantType ?? String.Empty)
                .Split(new[] { '/', ',', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim().ToUpperInvariant())
                .Where(item => item == "A1" || item == "A2" || item == "B1" || item == "B2" || item == "C1")
                .Distinct()
                .Take(2)
                .ToList();
        }

        /// <summary>
        /// The A1/A2 pair is checked before the B1/B2 pair. With at most two codes coming from
        /// ParseDominantTypeCodes, only one pair can ever match.
        /// </summary>
        private static string ResolveCoexistingAbnormalDimensionCode(IEnumerable<string> codes)
        {
            var set = new HashSet<string>((codes ?? Enumerable.Empty<string>())
                .Select(item => (item ?? String.Empty).Trim().ToUpperInvariant()));
            if (set.Contains("A1") && set.Contains("A2"))
            {
                return "A1A2";
            }

            if (set.Contains("B1") && set.Contains("B2"))
            {
                return "B1B2";
            }

            return null;
        }

        /// <summary>
        /// Carriage returns are removed, the content is split on line feeds, and each line is
        /// trimmed with blank lines dropped. The trimmed title comes first when includeTitle is set
        /// and the title is not blank.
        /// </summary>
        private static List<string> BuildTemplateLines(InterventionTemplate template, bool includeTitle)
        {
            var lines = new List<string>();
            if (template == null)
            {
                return lines;
            }

            if (includeTitle && !String.IsNullOrWhiteSpace(template.TemplateTitle))
            {
                lines.Add(template.TemplateTitle.Trim());
            }

            if (!String.IsNullOrWhiteSpace(template.TemplateContent))
            {
                lines.AddRange(template.TemplateContent
                    .Replace("\r", String.Empty)
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(item => item.Trim())
                    .Where(item => !String.IsNullOrWhiteSpace(item)));
            }

            return lines;
        }

        /// <summary>
        /// The lambdas below share the captured page, graphics, formatter, cursorY and pageNo.
        /// Every drawing step must go through ensureSpace so that cursorY and the current graphics
        /// stay consistent. newPage finishes the old page by drawing its footer and disposing its
        /// graphics, then opens an A4 page with the cursor at 36.
        /// </summary>
        private static void BuildPdfReport(
            SensoryRegulationAssessmentResult result,
            string filePath,
            string assessorName,
            string organizationName,
            DateTime evalTime,
            ChildProfile childProfile,
            List<string> interventions)
        {
            var document = new PdfDocument();
            document.Info.Title = "感觉调节障碍评估报告";
            document.Info.Author = "SensoryProfileAssessment";

            PdfPage page = null;
            XGraphics graphics = null;
            XTextFormatter formatter = null;
            double pageWidth = 0;
            double pageHeight = 0;
            double cursorY = 0;
            var titleFont = CreateFont(18, XFontStyleEx.Bold);
            var headerFont = CreateFont(12, XFontStyleEx.Bold);
            var bodyFont = CreateBodyFont(10.5, XFontStyleEx.Regular);
            var pageNo = 0;

            // The footer uses the current pageNo, so it must be drawn before pageNo is incremented
            // for the next page. It does nothing while no page is open.
            Action drawFooter = () =>
            {
                if (graphics == null)
                {
                    return;
                }

                PdfReportHelper.DrawFooter(graphics, pageNo, organizationName, pageWidth, pageHeight, includeGenerationTime: true);
            };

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
                pageNo += 1;
                drawFooter();
            };
            // Opens a page when none exists yet, or when the block would pass the bottom limit of
            // pageHeight - 40. On an A4 page about 842 points tall, a cursor at 800 needing 22
            // gives 822, which is more than 802, so a new page starts.
            Action<double> ensureSpace = required =>
            {
                if (page == null || cursorY + required > pageHeight - 40)
                {
                    newPage();
                }
            };
            // Reserves 26 points but advances 24, leaving the title's height plus a small margin
            // on the current page.
            Action<string> drawSectionTitle = text =>
            {
                ensureSpace(26);
                formatter.DrawString(text, headerFont, XBrushes.Black, new XRect(40, cursorY, pageWidth - 80, 24));
                cursorY += 24;
            };
            // Body paragraphs are wrapped to pageWidth - 90 at 16 points per line. The block
            // height is lines × 16 + 6 with a minimum of 22, so three lines need 54. The whole
            // block moves to a new page if it does not fit. An indented paragraph starts with two
            // full-width spaces.
            Action<string, bool> drawParagraph = (text, indentFirstLine) =>
            {
                var normalized = PdfReportHelper.NormalizeReportParagraphs(text ?? String.Empty);
                if (indentFirstLine && !String.IsNullOrWhiteSpace(normalized))
                {
                    normalized = "\u3000\u3000" + normalized.TrimStart();
                }
                var lines = WrapTextLines(graphics, bodyFont, normalized, pageWidth - 90);
                var blockHeight = Math.Max(22, lines.Count * 16 + 6);
                ensureSpace(blockHeight);
                var currentY = cursorY + 2;
                foreach (var line in lines)
                {
                    graphics.DrawString(line, bodyFont, XBrushes.Black, new XPoint(40, currentY + 12));
                    currentY += 16;
                }
                cursorY += blockHeight;
            };

            // The first page must exist before anything is drawn, because the title is drawn
            // straight on graphics without going through ensureSpace.
            newPage();
            graphics.DrawString("感觉调节障碍评估报告", titleFont, XBrushes.Black, new XRect(40, cursorY, pageWidth - 80, 30), XStringFormats.TopCenter);
            cursorY += 34;
            graphics.DrawLine(XPens.Gray, 40, cursorY, pageWidth - 40, cursorY);
            cursorY += 10;
            ensureSpace(48);
            // DrawAlignedSubjectInfo returns the height it used, and 2 more points are added to
            // that as spacing. Missing profile data is passed as null birth date and gender.
            cursorY += PdfReportHelper.DrawAlignedSubjectInfo(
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
                organizationName) + 2;

            drawSectionTitle("核心结论");
            drawParagraph(result.Conclusion ?? String.Empty, true);

            drawSectionTitle("类型评分图谱");
            drawParagraph(String.Format("A1 前庭觉敏感型：{0}（{1}）", result.ScoreA1, result.LevelA1), true);
            drawParagraph(String.Format("A2 前庭觉迟钝型：{0}（{1}）", result.ScoreA2, result.LevelA2), true);
            drawParagraph(String.Format("B1 触觉敏感型：{0}（{1}）", result.ScoreB1, result.LevelB1), true);
            drawParagraph(String.Format("B2 触觉迟钝型：{0}（{1}）", result.ScoreB2, result.LevelB2), true);
            drawParagraph(String.Format("C1 本体觉调节障碍型：{0}（{1}）", result.ScoreC1, result.LevelC1), true);

            drawSectionTitle("分型干预建议");
            // Each intervention line becomes its own paragraph. Empty separator strings from
            // GetAbnormalGuideSections become blank blocks of the minimum height.
            foreach (var intervention in interventions ?? new List<string>())
            {
                drawParagraph(intervention, true);
            }

            if (!String.IsNullOrWhiteSpace(result.WarningText))
            {
                drawSectionTitle("风险提示");
                // WarningText was joined with '\n' by BuildWarningText, so splitting on '\n'
                // restores the individual warnings.
                foreach (var warning in (result.WarningText ?? String.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    drawParagraph(warning.Trim(), true);
                }
            }

            drawSectionTitle("备注");
            drawParagraph("本报告用于筛查与干预讨论，不替代医疗诊断。", true);
            // The last page's footer is drawn and its graphics disposed before the document is
            // handed to RefreshDocumentFooters and saved.
            if (graphics != null)
            {
                drawFooter();
                graphics.Dispose();
                graphics = null;
                formatter = null;
            }

            PdfReportHelper.RefreshDocumentFooters(document, organizationName);
            document.Save(filePath);
        }

        /// <summary>
        /// Wraps character by character and measures each growing prefix, so a line can break
        /// anywhere. That suits Chinese text, which has no spaces. Blank text returns one empty
        /// line, and each empty paragraph between line feeds adds an empty line. When adding a
        /// character would exceed maxWidth, the current line is emitted and that character starts
        /// the next one.
        /// </summary>
        private static List<string> WrapTextLines(XGraphics graphics, XFont font, string text, double maxWidth)
        {
            var lines = new List<string>();
            if (String.IsNullOrWhiteSpace(text))
            {
                lines.Add(String.Empty);
                return lines;
            }

            var paragraphs = text.Replace("\r", String.Empty).Split(new[] { '\n' });
            foreach (var paragraph in paragraphs)
            {
                if (String.IsNullOrEmpty(paragraph))
                {
                    lines.Add(String.Empty);
                    continue;
                }

                var builder = new StringBuilder();
                foreach (var ch in paragraph)
                {
                    var testLine = builder + ch.ToString();
                    var width = graphics.MeasureString(testLine, font).Width;
                    if (width <= maxWidth)
                    {
                        builder.Append(ch);
                        continue;
                    }

                    lines.Add(builder.ToString());
                    builder.Clear();
                    builder.Append(ch);
                }

                if (builder.Length > 0)
                {
                    lines.Add(builder.ToString());
                }
            }

            return lines;
        }

        /// <summary>
        /// Tries each candidate family with Unicode encoding, then tries the same list again
        /// without options. A candidate is skipped only when constructing it throws. When every
        /// attempt fails, the method throws with an instruction to install a font.
        /// </summary>
        private static XFont CreateFont(double size, XFontStyleEx style)
        {
            var unicodeOptions = new XPdfFontOptions(PdfFontEncoding.Unicode);
            var candidates = new[] { "Microsoft YaHei", "SimSun", "SimHei", "Arial Unicode MS", "Arial" };
            foreach (var candidate in candidates)
            {
                try
                {
                    return new XFont(candidate, size, style, unicodeOptions);
                }
                catch
                {
                }
            }

            foreach (var candidate in candidates)
            {
                try
                {
                    return new XFont(candidate, size, style);
                }
                catch
                {
                }
            }

            throw new InvalidOperationException("未找到可用字体，请安装微软雅黑、宋体或黑体后重试。");
        }

        /// <summary>
        /// Same two-pass fallback as CreateFont, but with a body-text candidate list and its own
        /// error message.
        /// </summary>
        private static XFont CreateBodyFont(double size, XFontStyleEx style)
        {
            var unicodeOptions = new XPdfFontOptions(PdfFontEncoding.Unicode);
            var candidates = new[] { "FangSong", "仿宋", "STFangsong", "SimSun", "Microsoft YaHei", "Arial Unicode MS", "Arial" };
            foreach (var candidate in candidates)
            {
                try
                {
                    return new XFont(candidate, size, style, unicodeOptions);
                }
                catch
                {
                }
            }

            foreach (var candidate in candidates)
            {
                try
                {
                    return new XFont(candidate, size, style);
                }
                catch
                {
                }
            }

            throw new InvalidOperationException("未找到可用正文字体，请安装仿宋、宋体或微软雅黑后重试。");
        }

        /// <summary>
        /// Looks up the first active template for the type code, trying four category/severity
        /// pairs in order. For ("Abnormal", "a1"), it tries ("SensoryRegulation","Abnormal"), then
        /// ("感觉调节障碍","异常"), then ("SensoryRegulation","异常"), then ("感觉调节障碍","Abnormal"), each
        /// filtered to ["A1"]. A single miss can cost up to four repository queries.
        /// </summary>
        private static InterventionTemplate GetSensoryRegulationTemplate(string severityLevel, string typeCode)
        {
            var normalizedType = (typeCode ?? String.Empty).Trim().ToUpperInvariant();
            var normalizedSeverityKey = NormalizeSeverityLevelKey(severityLevel);
            var chineseSeverity = ToChineseSeverity(normalizedSeverityKey);

            var templateCategories = new List<Tuple<string, string>>
            {
                Tuple.Create("SensoryRegulation", normalizedSeverityKey),
                Tuple.Create("感觉调节障碍", chineseSeverity),
                Tuple.Create("SensoryRegulation", chineseSeverity),
                Tuple.Create("感觉调节障碍", normalizedSeverityKey)
            };

            foreach (var category in templateCategories)
            {
                var template = _templateRepository.GetActiveTemplates(
                        category.Item1,
                        category.Item2,
                        null,
                        new List<string> { normalizedType })
                    .FirstOrDefault();
                if (template != null)
                {
                    return template;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps either the English or the Chinese spelling of abnormal or borderline, in any case,
        /// onto the English key. Any other value is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string NormalizeSeverityLevelKey(string severityLevel)
        {
            var value = (severityLevel ?? String.Empty).Trim();
            if (String.Equals(value, "Abnormal", StringComparison.OrdinalIgnoreCase) || String.Equals(value, "异常", StringComparison.OrdinalIgnoreCase))
            {
                return "Abnormal";
            }

            if (String.Equals(value, "Borderline", StringComparison.OrdinalIgnoreCase) || String.Equals(value, "边缘", StringComparison.OrdinalIgnoreCase))
            {
                return "Borderline";
            }

            return value;
        }

        /// <summary>
        /// Inverse of NormalizeSeverityLevelKey for the two known keys. Any other value passes
        /// through unchanged, so two of the four lookup pairs in GetSensoryRegulationTemplate can
        /// repeat the same severity text.
        /// </summary>
        private static string ToChineseSeverity(string severityLevel)
        {
            if (String.Equals(severityLevel, "Abnormal", StringComparison.OrdinalIgnoreCase))
            {
                return "异常";
            }

            if (String.Equals(severityLevel, "Borderline", StringComparison.OrdinalIgnoreCase))
            {
                return "边缘";
            }

            return severityLevel;
        }

    }
}
