/*
 * Scores a child posture assessment, stores the answers and result, and renders the result as a
 * PDF report. Each public entry point first checks its permission flag and that the evaluation is
 * a posture assessment the caller may reach, then cleans the answer list into at most one item per
 * known input code. Submit turns the nine inputs into six dimension scores, a weighted total, a
 * plain sum, an overall level, a conclusion and advice, then updates submit counters. Timed items
 * use age-banded rules from a versioned template cached in static fields, falling back to fixed
 * tables; ExportReport rebuilds advice and draws the PDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// Each instance builds its own repositories, while the template rule cache, the requirements
    /// document cache and two template repositories are static, so they are shared by all instances
    /// and change only through EnsureTemplateRulesLoaded, InvalidateTemplateCache and
    /// GetRequirementDocText.
    /// </summary>
    public class PostureAssessmentService
    {
        /// <summary>
        /// Marker at the start of an evaluation remark; ResolveAssessorName takes the assessor name
        /// from the text that follows it, up to the first '|'.
        /// </summary>
        private const string AssessorMetaPrefix = "[ASSESSOR]";

        private readonly PostureAssessmentRepository _repository = new PostureAssessmentRepository();
        private readonly EvaluationRepository _evaluationRepository = new EvaluationRepository();
        private readonly ChildProfileRepository _childRepository = new ChildProfileRepository();
        private readonly OrganizationRepository _organizationRepository = new OrganizationRepository();
        private readonly ReportExportLogRepository _exportLogRepository = new ReportExportLogRepository();

        /// <summary>
        /// The six scored dimensions. Calculate, BuildConclusion and the advice builders walk this
        /// array, so its order is the order of dimensions in conclusion lists and advice sections;
        /// each entry must receive a value in scoreByCode, or the indexer lookups in Calculate
        /// throw.
        /// </summary>
        private static readonly string[] DimensionOrder = {
            "EMT", "PE", "PS", "SF", "BR", "OM"
        };

        /// <summary>V2.1 输入顺序：伸肌张力→近端稳定度→眼球动作→俯卧伸展→仰卧屈曲→平衡(4 子项)</summary>
        private static readonly string[] InputDimensionOrder = {
            "EMT", "PS", "OM", "PE", "SF", "BRS_EO", "BRS_EC", "BRD", "BRR"
        };

        private static readonly string[] BRSubDimensions = { "BRS_EO", "BRS_EC", "BRD", "BRR" };
        /// <summary>
        /// Source tags stored with the answers; NormalizeInputSource maps anything other than
        /// WINFORM, after trimming and upper-casing, to WEBFORM.
        /// </summary>
        public const string InputSourceWebForm = "WEBFORM";
        public const string InputSourceWinForm = "WINFORM";

        /// <summary>
        /// Looked for as docs/&lt;name&gt; by GetRequirementDocText; segments of this document
        /// supply the normal-level advice text.
        /// </summary>
        private const string RequirementDocFileName = "12_儿童姿势障碍评估_需求与实施设计.md";
        /// <summary>
        /// Separate locks for the document cache and the template rule cache, so loading one never
        /// waits on the other.
        /// </summary>
        private static readonly object RequirementDocLock = new object();
        private static readonly object TemplateRuleLock = new object();
        /// <summary>
        /// Set together under RequirementDocLock; once _requirementDocLoaded is true the cached
        /// text, including null when no file was found, is returned for the life of the process.
        /// </summary>
        private static string _cachedRequirementDocText;
        private static bool _requirementDocLoaded;
        /// <summary>
        /// Active template version the rule dictionaries were built from; EnsureTemplateRulesLoaded
        /// compares it with the repository's active version on each call and rebuilds when they
        /// differ.
        /// </summary>
        private static int _cachedTemplateVersion;
        private static bool _templateRulesLoaded;
        /// <summary>
        /// Keyed by normalized dimension code with case-insensitive comparison; the rule lists are
        /// stored in the sort order set in EnsureTemplateRulesLoaded.
        /// </summary>
        private static Dictionary<string, string> _cachedEvalMethodByCode;
        private static Dictionary<string, List<PostureScoreRuleText>> _cachedTextRulesByCode;
        private static Dictionary<string, List<PostureScoreRuleTimed>> _cachedTimedRulesByCode;
        /// <summary>
        /// Static repositories used by the static scoring and advice helpers, which have no
        /// instance through which to reach the per-instance repositories.
        /// </summary>
        private static readonly InterventionTemplateRepository TemplateRepository = new InterventionTemplateRepository();
        private static readonly PostureTemplateRepository PostureTemplateRepository = new PostureTemplateRepository();

        /// <summary>
        /// Returns the stored answers after the access check only; unlike the other reads it checks
        /// no permission flag.
        /// </summary>
        public OperationResult<List<PostureAssessmentAnswerItem>> GetAnswers(CurrentUserContext currentUser, long evalId)
        {
            OperationResult accessCheck = ValidateEvalAccess(currentUser, evalId);
            if (!accessCheck.Success)
            {
                return OperationResult<List<PostureAssessmentAnswerItem>>.Fail(accessCheck.Message);
            }

            return OperationResult<List<PostureAssessmentAnswerItem>>.Ok(_repository.GetAnswers(evalId));
        }

        /// <summary>
        /// Drops the cached rules and version so the next EnsureTemplateRulesLoaded call reloads
        /// from the repository; the empty dictionaries keep lookups working in the meantime.
        /// </summary>
        public static void InvalidateTemplateCache()
        {
            lock (TemplateRuleLock)
            {
                _cachedTemplateVersion = 0;
                _templateRulesLoaded = false;
                _cachedEvalMethodByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _cachedTextRulesByCode = new Dictionary<string, List<PostureScoreRuleText>>(StringComparer.OrdinalIgnoreCase);
                _cachedTimedRulesByCode = new Dictionary<string, List<PostureScoreRuleTimed>>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Saves partial answers: codes are normalized and deduplicated, timed items are not
        /// checked, and each non-timed item present must still carry a raw score from 1 to 5. No
        /// score is calculated and no counter is touched.
        /// </summary>
        public OperationResult SaveDraft(CurrentUserContext currentUser, long evalId, List<PostureAssessmentAnswerItem> answers, string inputSource = InputSourceWebForm)
        {
            if (currentUser == null || !currentUser.HasEditEvalPermission)
            {
                return OperationResult.Fail("无权限执行该操作（权限点：EVAL_EDIT）。");
            }

            OperationResult accessCheck = ValidateEvalAccess(currentUser, evalId);
            if (!accessCheck.Success)
            {
                return accessCheck;
            }

            List<PostureAssessmentAnswerItem> normalizedAnswers = NormalizeAnswers(answers);
            string validation = ValidateAnswers(normalizedAnswers, requireAll: false);
            if (!string.IsNullOrWhiteSpace(validation))
            {
                return OperationResult.Fail(validation);
            }

            // The whole normalized list goes to the repository together with the normalized source
            // tag.
            _repository.SaveAnswers(evalId, normalizedAnswers, NormalizeInputSource(inputSource));
            return OperationResult.Ok("草稿已保存。");
        }

        /// <summary>
        /// Requires all nine input items and a child aged at least 3 at the evaluation time, then
        /// saves the answers, computes and saves the result, and finally calls the submit counter.
        /// </summary>
        public OperationResult<PostureAssessmentResult> Submit(CurrentUserContext currentUser, long evalId, List<PostureAssessmentAnswerItem> answers, string inputSource = InputSourceWebForm)
        {
            if (currentUser == null || !currentUser.HasEditEvalPermission)
            {
                return OperationResult<PostureAssessmentResult>.Fail("无权限执行该操作（权限点：EVAL_EDIT）。");
            }

            OperationResult accessCheck = ValidateEvalAccess(currentUser, evalId);
            if (!accessCheck.Success)
            {
                return OperationResult<PostureAssessmentResult>.Fail(accessCheck.Message);
            }

            List<PostureAssessmentAnswerItem> normalizedAnswers = NormalizeAnswers(answers);
            string validation = ValidateAnswers(normalizedAnswers, requireAll: true);
            if (!string.IsNullOrWhiteSpace(validation))
            {
                return OperationResult<PostureAssessmentResult>.Fail(validation);
            }

            // ValidateEvalAccess has already confirmed that this evaluation exists, so eval is not
            // null here.
            EvaluationRecord eval = _evaluationRepository.GetById(evalId);
            ChildProfile child = _childRepository.GetById(eval.ChildId);
            if (child == null)
            {
                return OperationResult<PostureAssessmentResult>.Fail("儿童信息不存在。");
            }

            // Age is taken at the evaluation time rather than today, so the same answers always
            // fall into the same age band.
            int age = CalculateAgeYears(child.BirthDate, eval.EvalTime);
            if (age < 3)
            {
                return OperationResult<PostureAssessmentResult>.Fail(string.Format(
                    "姿势障碍评估仅适用于3岁及以上儿童，当前儿童年龄{0}岁不符合要求。",
                    age));
            }

            // Answers and result are both written before the counter call; if that call reports a
            // failure, the method returns an error while the saved answers and result remain in
            // place.
            _repository.SaveAnswers(evalId, normalizedAnswers, NormalizeInputSource(inputSource));
            PostureAssessmentResult result = Calculate(eval, child, normalizedAnswers);
            _repository.SaveResult(result);

            OperationResult quotaResult = EnsureSubmitCounters(eval);
            if (!quotaResult.Success)
            {
                return OperationResult<PostureAssessmentResult>.Fail(quotaResult.Message);
            }

            return OperationResult<PostureAssessmentResult>.Ok(result, "");
        }

        /// <summary>
        /// Plain repository lookup with no permission or access check.
        /// </summary>
        public bool HasResult(long evalId)
        {
            return _repository.HasResult(evalId);
        }

        /// <summary>
        /// A null input becomes WEBFORM, as does any value not equal to WINFORM.
        /// </summary>
        private static string NormalizeInputSource(string inputSource)
        {
            string normalized = (inputSource ?? string.Empty).Trim().ToUpperInvariant();
            return normalized == InputSourceWinForm ? InputSourceWinForm : InputSourceWebForm;
        }

        /// <summary>
        /// Maps the repository's integer result to a message: zero or more is success, -1 means the
        /// organization quota is used up, -2 that the assessor user is missing, -9 that the
        /// database lacks the counter script, and any other negative value gives a generic failure.
        /// </summary>
        private OperationResult EnsureSubmitCounters(EvaluationRecord eval)
        {
            if (eval == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            int incResult = _evaluationRepository.ConsumeQuotaAndIncrementUserOnFirstSubmit(eval.EvalId, eval.OrgId, eval.AssessorUserId);
            if (incResult >= 0)
            {
                return OperationResult.Ok();
            }

            if (incResult == -1)
            {
                return OperationResult.Fail("机构授权数不足，提交失败。");
            }

            if (incResult == -2)
            {
                return OperationResult.Fail("评估人员不存在，提交失败。");
            }

            if (incResult == -9)
            {
                return OperationResult.Fail("数据库未完成升级，请先执行脚本 db/31_eval_submit_quota_counter.sql。");
            }

            return OperationResult.Fail("提交失败，请稍后重试。");
        }

        /// <summary>
        /// Needs RESULT_VIEW and passes the same access check; a missing stored result is reported
        /// as not yet submitted.
        /// </summary>
        public OperationResult<PostureAssessmentResult> GetResult(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null || !currentUser.HasViewResultPermission)
            {
                return OperationResult<PostureAssessmentResult>.Fail("无权限执行该操作（权限点：RESULT_VIEW）。");
            }

            OperationResult accessCheck = ValidateEvalAccess(currentUser, evalId);
            if (!accessCheck.Success)
            {
                return OperationResult<PostureAssessmentResult>.Fail(accessCheck.Message);
            }

            PostureAssessmentResult result = _repository.GetResult(evalId);
            if (result == null)
            {
                return OperationResult<PostureAssessmentResult>.Fail("当前评估尚未生成结果，请先提交评估。");
            }

            return OperationResult<PostureAssessmentResult>.Ok(result, "");
        }

        /// <summary>
        /// Needs REPORT_EXPORT and, through GetResult, RESULT_VIEW as well, so a user holding only
        /// the export flag gets the view-permission failure message.
        /// </summary>
        public OperationResult<string> ExportReport(CurrentUserContext currentUser, long evalId, string targetFilePath)
        {
            if (currentUser == null || !currentUser.HasExportReportPermission)
            {
                return OperationResult<string>.Fail("无权限执行该操作（权限点：REPORT_EXPORT）。");
            }

            OperationResult<PostureAssessmentResult> result = GetResult(currentUser, evalId);
            if (!result.Success)
            {
                return OperationResult<string>.Fail(result.Message);
            }

            PostureAssessmentResult report = result.Data;
            // Fetched again for the evaluation time, the names and the child profile; if it is
            // null the current time is used and the names fall back to placeholder text.
            EvaluationRecord evaluation = _evaluationRepository.GetById(evalId);
            DateTime evalTime = evaluation == null ? DateTime.Now : evaluation.EvalTime;
            string outputPath = targetFilePath;

            // With no target path, the file goes to an Exports folder under the application base
            // directory, named from the cleaned child name and the evaluation date; the folder is
            // created when absent.
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                string safeChildName = PdfReportHelper.SanitizeFileName(report.ChildName);
                string fileName = string.Format("姿势障碍评估_{0}_{1:yyyy年MM月dd日}.pdf", safeChildName, evalTime);
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exports");
                Directory.CreateDirectory(dir);
                outputPath = Path.Combine(dir, fileName);
            }

            // Any other extension is replaced: 'a.txt' becomes 'a.pdf', and 'a' with no extension
            // becomes 'a.pdf'.
            if (!string.Equals(Path.GetExtension(outputPath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                outputPath = Path.ChangeExtension(outputPath, ".pdf");
            }

            // Everything from name lookup to the log insert sits in one try, so a missing advice
            // template, a missing font or a write error all come back as a failed result carrying
            // the exception message, and no log row is written.
            try
            {
                string organizationName = ResolveOrgName(evaluation);
                string assessorName = ResolveAssessorName(evaluation);
                ChildProfile childProfile = evaluation == null ? null : _childRepository.GetById(evaluation.ChildId);
                // Advice is rebuilt from the stored scores at export time, so template changes
                // made after submit appear in the PDF; the new text is set on the in-memory report
                // only, and this method does not save it back.
                Dictionary<string, decimal> scoreByCode = GetScoreByCode(report);
                report.InterventionAdvice = BuildInterventionAdvice(report, scoreByCode, report.TotalSum);
                BuildPdfReport(report, outputPath, assessorName, organizationName, evalTime, childProfile);
                // The log row records the final path, after any extension change, and the
                // exporting user.
                _exportLogRepository.Insert(evalId, "POSTURE_ASSESSMENT_PDF", outputPath, currentUser.UserId);
                return OperationResult<string>.Ok(outputPath, "");
            }
            catch (Exception ex)
            {
                return OperationResult<string>.Fail("报告导出失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Age-banded score for one timed code, using the same template-then-table path as
        /// Calculate. Non-timed codes return 0, outside the 1 to 5 range. No age floor applies
        /// here, so a child under 3 is scored in the youngest band.
        /// </summary>
        public int PreviewTimedScore(string dimensionCode, decimal seconds, DateTime childBirthDate, DateTime evalTime)
        {
            if (!IsTimedDimension(dimensionCode))
            {
                return 0;
            }

            int ageYears = CalculateAgeYears(childBirthDate, evalTime);
            return MapTimedScore(dimensionCode, seconds, ageYears);
        }

        /// <summary>
        /// Template text for the code when the active template has it, otherwise built-in text for
        /// the nine input codes; any other code gets the open-eyes one-foot stand text.
        /// </summary>
        public string GetDimensionEvalMethod(string dimensionCode)
        {
            // Loading is checked on every call, so a newly activated template version takes effect
            // on the next request.
            string key = NormalizeDimensionCode(dimensionCode);
            EnsureTemplateRulesLoaded();

            if (_cachedEvalMethodByCode != null && _cachedEvalMethodByCode.ContainsKey(key))
            {
                return _cachedEvalMethodByCode[key];
            }

            if (string.Equals(key, "EMT", StringComparison.OrdinalIgnoreCase))
            {
                return "无支撑坐姿观察 + 背部伸肌触诊。";
            }

            if (string.Equals(key, "PS", StringComparison.OrdinalIgnoreCase))
            {
                return "四点撑地位，评估者给予肩部/臀部侧向推力。";
            }

            if (string.Equals(key, "OM", StringComparison.OrdinalIgnoreCase))
            {
                return "头不动，眼球追踪 30cm 外移动目标。";
            }

            if (string.Equals(key, "PE", StringComparison.OrdinalIgnoreCase))
            {
                return "俯卧，头胸四肢同时抬离地面（小飞机）。";
            }

            if (string.Equals(key, "SF", StringComparison.OrdinalIgnoreCase))
            {
                return "仰卧卷曲成球，手抱膝，头抬离地面（小虫子）。";
            }

            if (string.Equals(key, "BRS_EO", StringComparison.OrdinalIgnoreCase))
            {
                return "单脚站立（睁眼），秒数计时并记录A/B/C类代偿。";
            }

            if (string.Equals(key, "BRS_EC", StringComparison.OrdinalIgnoreCase))
            {
                return "单脚站立（闭眼），秒数计时并记录A/B/C类代偿。";
            }

            if (string.Equals(key, "BRD", StringComparison.OrdinalIgnoreCase))
            {
                return "沿线行走，录入步数/距离主评分项并勾选质量观察。";
            }

            if (string.Equals(key, "BRR", StringComparison.OrdinalIgnoreCase))
            {
                return "大龙球四向干扰，录入基础评级并勾选防御/红线观察。";
            }

            return "睁眼单脚站立（Stork Stand）。";
        }

        /// <summary>
        /// Option labels for the 1 to 5 raw scores. Template rules are used only when at least five
        /// exist for the code; the five lowest score values are formatted as 'N分：text'. Otherwise
        /// built-in lists exist for EMT and PS, and every other code, including unknown ones, gets
        /// the eye-movement list.
        /// </summary>
        public string[] GetNonTimedScoreOptions(string dimensionCode)
        {
            string key = NormalizeDimensionCode(dimensionCode);
            EnsureTemplateRulesLoaded();

            if (_cachedTextRulesByCode != null && _cachedTextRulesByCode.ContainsKey(key))
            {
                string[] dbOptions = _cachedTextRulesByCode[key]
                    .OrderBy(r => r.ScoreValue)
                    .Take(5)
                    .Select(r => string.Format("{0}分：{1}", r.ScoreValue, r.RuleText ?? string.Empty))
                    .ToArray();
                // A template with fewer than five rules is ignored entirely rather than merged
                // with the built-in list.
                if (dbOptions.Length == 5)
                {
                    return dbOptions;
                }
            }

            if (string.Equals(key, "EMT", StringComparison.OrdinalIgnoreCase))
            {
                return new[]
                {
                    "1分：坐姿自然挺拔，脊柱曲线正常，肌肉触感有弹性",
                    "2分：偶尔塌腰，经提醒可主动修正",
                    "3分：习惯性 C 型坐姿，骨盆后倾，肌肉松软（低张）",
                    "4分：无法长时间维持坐姿，频繁寻找支撑或手撑地",
                    "5分：无法独立维持坐姿，呈软瘫或明显姿势畸形"
                };
            }

            if (string.Equals(key, "PS", StringComparison.OrdinalIgnoreCase))
            {
                return new[]
                {
                    "1分：稳固，受力后中轴无偏移",
                    "2分：轻微晃动，可迅速复位",
                    "3分：出现翼状肩胛，手臂微颤",
                    "4分：锁死肘关节代偿，受力偏离中心明显",
                    "5分：无法维持姿势，一推即倒"
                };
            }

            return new[]
            {
                "1分：平滑追踪，头眼分离完整",
                "2分：基本平滑，中线轻微跳跃",
                "3分：伴轻微转头代偿",
                "4分：必须转头才能追踪，频繁丢失视线",
                "5分：无法注视或追踪"
            };
        }

        /// <summary>
        /// Checks in order: usable arguments, an existing record, the posture evaluation type, then
        /// scope. Super admins pass right after the type check; everyone else must belong to the
        /// evaluation's organization.
        /// </summary>
        private OperationResult ValidateEvalAccess(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null || evalId <= 0)
            {
                return OperationResult.Fail("评估参数无效。");
            }

            EvaluationRecord evaluation = _evaluationRepository.GetById(evalId);
            if (evaluation == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            if (evaluation.EvalType != EvalType.PostureDisorderAssessment)
            {
                return OperationResult.Fail("当前评估不是姿势障碍评估。");
            }

            if (currentUser.IsSuperAdmin)
            {
                return OperationResult.Ok();
            }

            // Org admins may reach any evaluation in their organization; other users only those
            // they manage.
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
        /// Returns an error message or null. It runs after NormalizeAnswers, so with requireAll a
        /// count of nine means each input code is present exactly once.
        /// </summary>
        private static string ValidateAnswers(List<PostureAssessmentAnswerItem> answers, bool requireAll)
        {
            if (answers == null)
            {
                return requireAll ? "请完成全部维度作答。" : null;
            }

            if (requireAll && answers.Count != InputDimensionOrder.Length)
            {
                return string.Format("V2.1 共 {0} 个录入项必须全部完成。", InputDimensionOrder.Length);
            }

            foreach (PostureAssessmentAnswerItem item in answers)
            {
                // Timed items carry seconds instead of a raw score: on submit they need a positive
                // duration, and in drafts they are skipped so an unfinished timing can still be
                // stored.
                if (IsTimedDimension(item.DimensionCode))
                {
                    if (!requireAll)
                    {
                        continue;
                    }
                    if (item.DurationSeconds.HasValue && item.DurationSeconds.Value > 0M)
                    {
                        continue;
                    }
                    return GetDimensionName(item.DimensionCode) + "必须录入大于 0 的计时秒数。";
                }

                // Applies to every non-timed item, including BRR and including drafts, so a raw
                // score of 0 is rejected.
                if (item.RawScore < 1 || item.RawScore > 5)
                {
                    return "维度分值必须在 1 到 5 之间。";
                }
            }

            return null;
        }

        /// <summary>
        /// Builds new items, so the caller's objects are not modified; trims and upper-cases codes,
        /// drops null items, blank codes and codes outside InputDimensionOrder, keeps the last item
        /// for each code, and sorts by input order. Example: items 'ps'(2), 'XX'(1), 'PS'(4) give
        /// one PS item with score 4.
        /// </summary>
        private static List<PostureAssessmentAnswerItem> NormalizeAnswers(List<PostureAssessmentAnswerItem> answers)
        {
            if (answers == null)
            {
                return new List<PostureAssessmentAnswerItem>();
            }

            return answers
                .Where(item => item != null)
                .Where(item => !string.IsNullOrWhiteSpace(item.DimensionCode))
                .Select(item => new PostureAssessmentAnswerItem
                {
                    DimensionCode = NormalizeDimensionCode(item.DimensionCode),
                    RawScore = item.RawScore,
                    DurationSeconds = item.DurationSeconds,
                    HoldBreathFlag = item.HoldBreathFlag,
                    JointLockFlag = item.JointLockFlag,
                    TremorFlag = item.TremorFlag,
                    PE_L1_Tremor = item.PE_L1_Tremor,
                    PE_L1_SmallSwing = item.PE_L1_SmallSwing,
                    PE_L2_ShrugNeckRetraction = item.PE_L2_ShrugNeckRetraction,
                    PE_L2_DistalOverexertion = item.PE_L2_DistalOverexertion,
                    PE_L2_MidlineTwist = item.PE_L2_MidlineTwist,
                    PE_L3_BreathHolding = item.PE_L3_BreathHolding,
                    PE_L3_FacialColorAbnormal = item.PE_L3_FacialColorAbnormal,
                    PE_L3_SevereBreathHolding = item.PE_L3_SevereBreathHolding,
                    SF_BreathHolding = item.SF_BreathHolding,
                    SF_ProlongedBreathHolding = item.SF_ProlongedBreathHolding,
                    SF_NeckExtension = item.SF_NeckExtension,
                    SF_SevereShoulderElevation = item.SF_SevereShoulderElevation,
                    SF_SevereTremor = item.SF_SevereTremor,
                    SF_PelvisLiftOrCurlInsufficient = item.SF_PelvisLiftOrCurlInsufficient,
                    BR_A_BreathHolding = item.BR_A_BreathHolding,
                    BR_A_KneeHyperextension = item.BR_A_KneeHyperextension,
                    BR_A_PelvisTilt = item.BR_A_PelvisTilt,
                    BR_B_ArmMovement = item.BR_B_ArmMovement,
                    BR_B_FootRotation = item.BR_B_FootRotation,
                    BR_C_HeadShake = item.BR_C_HeadShake,
                    BR_C_FacialTension = item.BR_C_FacialTension,
                    BR_D_VisualDependence = item.BR_D_VisualDependence,
                    BR_D_UpperLimbCompensation = item.BR_D_UpperLimbCompensation,
                    BR_D_TrunkRigidity = item.BR_D_TrunkRigidity,
                    BR_D_SpatialJudgmentPoor = item.BR_D_SpatialJudgmentPoor,
                    BR_R_TactileDefense = item.BR_R_TactileDefense,
                    BR_R_ProtectiveExtensionAbsent = item.BR_R_ProtectiveExtensionAbsent,
                    BR_R_VisualFixation = item.BR_R_VisualFixation,
                    BR_R_AssociatedReaction = item.BR_R_AssociatedReaction
                })
                .Where(item => InputDimensionOrder.Contains(item.DimensionCode, StringComparer.OrdinalIgnoreCase))
                .GroupBy(item => item.DimensionCode, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .OrderBy(item => Array.IndexOf(InputDimensionOrder, item.DimensionCode))
                .ToList();
        }

        /// <summary>
        /// Codes are upper-cased with the invariant culture, so ' brs_eo ' becomes 'BRS_EO' and
        /// matches the constant arrays.
        /// </summary>
        private static string NormalizeDimensionCode(string code)
        {
            return (code ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Walks DimensionOrder to fill scoreByCode: balance from four sub-scores, PE and SF from
        /// seconds plus compensation flags, and EMT, PS and OM from the raw score. compensationTags
        /// gathers one text per flag rule that fired, in dimension order, and is joined into
        /// CompensationFlags.
        /// </summary>
        private static PostureAssessmentResult Calculate(EvaluationRecord eval, ChildProfile child, List<PostureAssessmentAnswerItem> answers)
        {
            int ageYears = CalculateAgeYears(child.BirthDate, eval.EvalTime);
            Dictionary<string, decimal> scoreByCode = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            List<string> compensationTags = new List<string>();

            foreach (string code in DimensionOrder)
            {
                // BR has no input item of its own; its four sub-items are looked up and scored,
                // and each sub-score is stored under its own code as well as feeding the parent.
                if (string.Equals(code, "BR", StringComparison.OrdinalIgnoreCase))
                {
                    PostureAssessmentAnswerItem brEo = answers.FirstOrDefault(item => string.Equals(item.DimensionCode, "BRS_EO", StringComparison.OrdinalIgnoreCase));
                    PostureAssessmentAnswerItem brEc = answers.FirstOrDefault(item => string.Equals(item.DimensionCode, "BRS_EC", StringComparison.OrdinalIgnoreCase));
                    PostureAssessmentAnswerItem brd = answers.FirstOrDefault(item => string.Equals(item.DimensionCode, "BRD", StringComparison.OrdinalIgnoreCase));
                    PostureAssessmentAnswerItem brr = answers.FirstOrDefault(item => string.Equals(item.DimensionCode, "BRR", StringComparison.OrdinalIgnoreCase));

                    int scoreEo = CalculateBRSScore(brEo, ageYears, "BRS_EO", compensationTags);
                    int scoreEc = CalculateBRSScore(brEc, ageYears, "BRS_EC", compensationTags);
                    int scoreBrd = CalculateBRDScore(brd, ageYears, compensationTags);
                    int scoreBrr = CalculateBRRScore(brr, compensationTags);
                    scoreByCode["BRS_EO"] = scoreEo;
                    scoreByCode["BRS_EC"] = scoreEc;
                    scoreByCode["BRD"] = scoreBrd;
                    scoreByCode["BRR"] = scoreBrr;

                    // The parent balance score is the worst, that is highest, sub-score:
                    // sub-scores 2, 4, 3 and 1 give BR 4.
                    int parentBr = Math.Max(Math.Max(scoreEo, scoreEc), Math.Max(scoreBrd, scoreBrr));
                    scoreByCode["BR"] = parentBr;
                    continue;
                }

                // After NormalizeAnswers there is at most one item per code, so FirstOrDefault
                // finds that item or null.
                PostureAssessmentAnswerItem answer = answers.FirstOrDefault(item => string.Equals(item.DimensionCode, code, StringComparison.OrdinalIgnoreCase));
                decimal score;
            if (string.Equals(code, "PE", StringComparison.OrdinalIgnoreCase))
            {
                score = CalculatePEScore(answer, ageYears, compensationTags);
            }
            else if (string.Equals(code, "SF", StringComparison.OrdinalIgnoreCase))
            {
                score = CalculateSFScore(answer, ageYears, compensationTags);
            }
            else
            {
                // For EMT, PS and OM the raw score is used; a missing answer counts as 1 for these
                // and as 5 for a timed code.
                score = answer == null ? (IsTimedDimension(code) ? 5M : 1M) : answer.RawScore;

                if (IsTimedDimension(code) && answer != null)
                {
                    if (answer.DurationSeconds.HasValue)
                    {
                        score = MapTimedScore(code, answer.DurationSeconds.Value, ageYears);
                    }
                }
            }

                scoreByCode[code] = score;
            }

            // Weighted total with weights summing to 1.00, rounded to two places. Example: EMT 2,
            // PS 1, BR 3, PE 2.5, SF 1, OM 1 gives 0.60 + 0.20 + 0.60 + 0.25 + 0.10 + 0.10 = 1.85.
            decimal weightedTotal = Math.Round(
                scoreByCode["EMT"] * 0.30M +
                scoreByCode["PS"] * 0.20M +
                scoreByCode["BR"] * 0.20M +
                scoreByCode["PE"] * 0.10M +
                scoreByCode["SF"] * 0.10M +
                scoreByCode["OM"] * 0.10M,
                2,
                MidpointRounding.AwayFromZero);

            // The sum, the level and the advice count the six dimensions, not the balance sub-items.
            Dictionary<string, decimal> dimensionScores = DimensionOrder.ToDictionary(code => code, code => scoreByCode[code], StringComparer.OrdinalIgnoreCase);
            // Plain sum of the six scores, which can carry a half from PE; the example above sums
            // to 10.5.
            decimal totalSum = Math.Round(dimensionScores.Values.Sum(), 1, MidpointRounding.AwayFromZero);
            string overallLevel = ResolveOverallLevel(dimensionScores, totalSum);

            // PE and SF stay decimal because the PE L1 rule adds 0.5; the other dimension scores
            // are whole numbers here, so Convert.ToInt32 keeps their value.
            PostureAssessmentResult result = new PostureAssessmentResult
            {
                EvalId = eval.EvalId,
                ChildName = eval.ChildName ?? string.Empty,
                AgeYears = ageYears,
                ScoreEMT = Convert.ToInt32(scoreByCode["EMT"]),
                ScorePE = scoreByCode["PE"],
                ScorePS = Convert.ToInt32(scoreByCode["PS"]),
                ScoreSF = scoreByCode["SF"],
                ScoreBR = Convert.ToInt32(scoreByCode["BR"]),
                ScoreBRS_EO = scoreByCode.ContainsKey("BRS_EO") ? (int?)Convert.ToInt32(scoreByCode["BRS_EO"]) : null,
                ScoreBRS_EC = scoreByCode.ContainsKey("BRS_EC") ? (int?)Convert.ToInt32(scoreByCode["BRS_EC"]) : null,
                ScoreBRD = scoreByCode.ContainsKey("BRD") ? (int?)Convert.ToInt32(scoreByCode["BRD"]) : null,
                ScoreBRR = scoreByCode.ContainsKey("BRR") ? (int?)Convert.ToInt32(scoreByCode["BRR"]) : null,
                ScoreOM = Convert.ToInt32(scoreByCode["OM"]),
                LevelEMT = GetLevel(scoreByCode["EMT"]),
                LevelPE = GetLevel(scoreByCode["PE"]),
                LevelPS = GetLevel(scoreByCode["PS"]),
                LevelSF = GetLevel(scoreByCode["SF"]),
                LevelBR = GetLevel(scoreByCode["BR"]),
                LevelBRS_EO = scoreByCode.ContainsKey("BRS_EO") ? GetLevel(scoreByCode["BRS_EO"]) : null,
                LevelBRS_EC = scoreByCode.ContainsKey("BRS_EC") ? GetLevel(scoreByCode["BRS_EC"]) : null,
                LevelBRD = scoreByCode.ContainsKey("BRD") ? GetLevel(scoreByCode["BRD"]) : null,
                LevelBRR = scoreByCode.ContainsKey("BRR") ? GetLevel(scoreByCode["BRR"]) : null,
                LevelOM = GetLevel(scoreByCode["OM"]),
                TotalScore = weightedTotal,
                TotalSum = totalSum,
                OverallLevel = overallLevel,
                CompensationFlags = compensationTags.Count == 0 ? null : string.Join("；", compensationTags)
            };

            // The conclusion reads the Score, Level and OverallLevel fields, so it is built only
            // after the object is filled; advice uses the six dimension scores and not the
            // sub-items.
            result.Conclusion = BuildConclusion(result);
            result.InterventionAdvice = BuildInterventionAdvice(result, dimensionScores, totalSum);

            return result;
        }

        /// <summary>
        /// Starts from the age-banded time score; a severe breath-hold flag returns 5 at once with
        /// only that tag. Otherwise L1 needs both its flags for +0.5, any L2 flag adds 1 and any L3
        /// flag adds 1, capped at 5. Example with the built-in table: age 5, 12 s gives 3; the L1
        /// pair plus one L2 flag gives 4.5.
        /// </summary>
        private static decimal CalculatePEScore(PostureAssessmentAnswerItem answer, int ageYears, List<string> compensationTags)
        {
            // No answer or no recorded seconds scores the worst value, 5, and adds no tag.
            if (answer == null || !answer.DurationSeconds.HasValue)
            {
                return 5M;
            }

            decimal score = MapTimedScore("PE", answer.DurationSeconds.Value, ageYears);
            if (answer.PE_L3_SevereBreathHolding)
            {
                compensationTags.Add("PE严重憋气，直接判 5 分");
                return 5M;
            }

            if (answer.PE_L1_Tremor && answer.PE_L1_SmallSwing)
            {
                score += 0.5M;
                compensationTags.Add("PE L1 代偿：轻微震颤+小幅摆动（+0.5）");
            }

            if (answer.PE_L2_ShrugNeckRetraction || answer.PE_L2_DistalOverexertion || answer.PE_L2_MidlineTwist)
            {
                score += 1M;
                compensationTags.Add("PE L2 代偿：耸肩/缩脖、末梢过度用力或中线扭转（+1）");
            }

            if (answer.PE_L3_BreathHolding || answer.PE_L3_FacialColorAbnormal)
            {
                score += 1M;
                compensationTags.Add("PE L3 代偿：屏息或面色异常（+1）");
            }

            return Math.Min(5M, score);
        }

        /// <summary>
        /// Counts five major flags; a prolonged breath-hold or four or more flags adds 2, otherwise
        /// two or three flags add 1, capped at 5. Example with the built-in table: age 7, 25 s
        /// gives 3, and three flags make it 4.
        /// </summary>
        private static decimal CalculateSFScore(PostureAssessmentAnswerItem answer, int ageYears, List<string> compensationTags)
        {
            if (answer == null || !answer.DurationSeconds.HasValue)
            {
                return 5M;
            }

            decimal score = MapTimedScore("SF", answer.DurationSeconds.Value, ageYears);
            int majorComp = ((answer.SF_BreathHolding == true) ? 1 : 0)
                + ((answer.SF_NeckExtension == true) ? 1 : 0)
                + ((answer.SF_SevereShoulderElevation == true) ? 1 : 0)
                + ((answer.SF_SevereTremor == true) ? 1 : 0)
                + ((answer.SF_PelvisLiftOrCurlInsufficient == true) ? 1 : 0);

            decimal adj = 0M;
            if (answer.SF_ProlongedBreathHolding || majorComp >= 4)
            {
                adj = 2M;
                compensationTags.Add("SF 重度代偿：代偿项>=4 或屏息持续>=5秒（+2）");
            }
            else if (majorComp >= 2)
            {
                adj = 1M;
                compensationTags.Add("SF 代偿项>=2（+1）");
            }

            return Math.Min(5M, score + adj);
        }

        /// <summary>
        /// Whole years completed at the evaluation time: one is subtracted when the birthday has
        /// not yet come in that year. Example: a year difference of 6 with the evaluation one day
        /// before the birthday gives 5. A birth date after the evaluation clamps to 0.
        /// </summary>
        private static int CalculateAgeYears(DateTime birthDate, DateTime evalTime)
        {
            int age = evalTime.Year - birthDate.Year;
            if (evalTime.Month < birthDate.Month ||
                (evalTime.Month == birthDate.Month && evalTime.Day < birthDate.Day))
            {
                age--;
            }

            return Math.Max(0, age);
        }

        /// <summary>
        /// Codes scored from seconds. BRR is not in the list, so it is validated and scored by its
        /// raw score; BR is included and uses the open-eyes table.
        /// </summary>
        private static bool IsTimedDimension(string code)
        {
            return string.Equals(code, "PE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "SF", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "BRS_EO", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "BRS_EC", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "BRD", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "BR", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries the active template first; only when no template row matches does it use the
        /// built-in tables, whose age bands are 4 or younger, 5 to 6, and 7 or older. Each table
        /// returns the first score whose lower bound the seconds reach, and negative seconds count
        /// as 0.
        /// </summary>
        private static int MapTimedScore(string code, decimal seconds, int ageYears)
        {
            if (TryMapTimedScoreFromTemplate(code, seconds, ageYears, out int templateScore))
            {
                return templateScore;
            }

            if (seconds < 0)
            {
                seconds = 0;
            }

            // Example for PE at age 7: 25 s reaches 20 but not 30, giving 2.
            if (string.Equals(code, "PE", StringComparison.OrdinalIgnoreCase))
            {
                if (ageYears <= 4)
                {
                    if (seconds >= 10) return 1;
                    if (seconds >= 7) return 2;
                    if (seconds >= 4) return 3;
                    if (seconds >= 2) return 4;
                    return 5;
                }

                if (ageYears <= 6)
                {
                    if (seconds >= 20) return 1;
                    if (seconds >= 15) return 2;
                    if (seconds >= 10) return 3;
                    if (seconds >= 5) return 4;
                    return 5;
                }

                if (seconds >= 30) return 1;
                if (seconds >= 20) return 2;
                if (seconds >= 10) return 3;
                if (seconds >= 5) return 4;
                return 5;
            }

            if (string.Equals(code, "SF", StringComparison.OrdinalIgnoreCase))
            {
                if (ageYears <= 4)
                {
                    if (seconds >= 15) return 1;
                    if (seconds >= 10) return 2;
                    if (seconds >= 5) return 3;
                    if (seconds >= 2) return 4;
                    return 5;
                }

                if (ageYears <= 6)
                {
                    if (seconds >= 30) return 1;
                    if (seconds >= 20) return 2;
                    if (seconds >= 10) return 3;
                    if (seconds >= 5) return 4;
                    return 5;
                }

                if (seconds >= 60) return 1;
                if (seconds >= 45) return 2;
                if (seconds >= 20) return 3;
                if (seconds >= 10) return 4;
                return 5;
            }

            if (string.Equals(code, "BRD", StringComparison.OrdinalIgnoreCase))
            {
                if (ageYears <= 4)
                {
                    if (seconds >= 8) return 1;
                    if (seconds >= 6) return 2;
                    if (seconds >= 4) return 3;
                    if (seconds >= 2) return 4;
                    return 5;
                }

                if (ageYears <= 6)
                {
                    if (seconds >= 12) return 1;
                    if (seconds >= 9) return 2;
                    if (seconds >= 6) return 3;
                    if (seconds >= 3) return 4;
                    return 5;
                }

                if (seconds >= 15) return 1;
                if (seconds >= 12) return 2;
                if (seconds >= 8) return 3;
                if (seconds >= 4) return 4;
                return 5;
            }

            // Zero seconds for the stand codes scores 5 before any band is checked; for PE, SF and
            // BRD the tables above already give 5 for zero.
            if (seconds <= 0)
            {
                return 5;
            }

            // The bands below cover BRS_EO, BR and BRS_EC only; any other code reaching this point
            // returns 5 at the end. Example: BRS_EC at age 4 with 1.2 s reaches 1 but not 1.5,
            // giving 3.
            if (ageYears <= 4)
            {
                if (string.Equals(code, "BRS_EO", StringComparison.OrdinalIgnoreCase) || string.Equals(code, "BR", StringComparison.OrdinalIgnoreCase))
                {
                    if (seconds >= 5) return 1;
                    if (seconds >= 3) return 2;
                    if (seconds >= 2) return 3;
                    if (seconds >= 1) return 4;
                    return 5;
                }
                if (string.Equals(code, "BRS_EC", StringComparison.OrdinalIgnoreCase))
                {
                    if (seconds >= 2) return 1;
                    if (seconds >= 1.5M) return 2;
                    if (seconds >= 1) return 3;
                    if (seconds >= 0.5M) return 4;
                    return 5;
                }
            }

            if (ageYears <= 6)
            {
                if (string.Equals(code, "BRS_EO", StringComparison.OrdinalIgnoreCase) || string.Equals(code, "BR", StringComparison.OrdinalIgnoreCase))
                {
                    if (seconds >= 12) return 1;
                    if (seconds >= 8) return 2;
                    if (seconds >= 5) return 3;
                    if (seconds >= 2) return 4;
                    return 5;
                }
                if (string.Equals(code, "BRS_EC", StringComparison.OrdinalIgnoreCase))
                {
                    if (seconds >= 5) return 1;
                    if (seconds >= 3) return 2;
                    if (seconds >= 2) return 3;
                    if (seconds >= 1) return 4;
                    return 5;
                }
            }

            if (string.Equals(code, "BRS_EO", StringComparison.OrdinalIgnoreCase) || string.Equals(code, "BR", StringComparison.OrdinalIgnoreCase))
            {
                if (seconds >= 25) return 1;
                if (seconds >= 15) return 2;
                if (seconds >= 8) return 3;
                if (seconds >= 3) return 4;
                return 5;
            }
            if (string.Equals(code, "BRS_EC", StringComparison.OrdinalIgnoreCase))
            {
                if (seconds >= 10) return 1;
                if (seconds >= 6) return 2;
                if (seconds >= 3) return 3;
                if (seconds >= 1) return 4;
                return 5;
            }

            return 5;
        }

        /// <summary>
        /// Takes the rows for the code and the child's age group, ordered by score, and returns the
        /// score of the first row whose interval holds the seconds. Returns false when there is no
        /// template, no rows for the code or age group, or no interval matches, letting
        /// MapTimedScore use its tables.
        /// </summary>
        private static bool TryMapTimedScoreFromTemplate(string dimensionCode, decimal seconds, int ageYears, out int score)
        {
            score = 0;
            EnsureTemplateRulesLoaded();
            if (_cachedTimedRulesByCode == null)
            {
                return false;
            }

            string key = NormalizeDimensionCode(dimensionCode);
            if (!_cachedTimedRulesByCode.ContainsKey(key))
            {
                return false;
            }

            string ageGroup = ResolvePostureAgeGroup(ageYears);
            List<PostureScoreRuleTimed> rows = _cachedTimedRulesByCode[key]
                .Where(r => string.Equals(r.AgeGroup, ageGroup, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.ScoreValue)
                .ToList();

            if (rows.Count == 0)
            {
                return false;
            }

            // Negative seconds count as 0. Each bound is inclusive or exclusive as the row says,
            // and a missing maximum is open, so a row with min 10 inclusive and no max matches 10
            // and 40 but not 9.9; overlapping rows resolve to the lowest score.
            decimal t = seconds < 0M ? 0M : seconds;
            foreach (PostureScoreRuleTimed row in rows)
            {
                bool lowerOk = row.MinInclusive ? t >= row.MinSeconds : t > row.MinSeconds;
                bool upperOk = !row.MaxSeconds.HasValue || (row.MaxInclusive ? t <= row.MaxSeconds.Value : t < row.MaxSeconds.Value);
                if (lowerOk && upperOk)
                {
                    score = row.ScoreValue;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The fast path asks the repository for the active version on every call and returns when
        /// it matches the cached one. Otherwise it reloads under the lock, replacing each
        /// dictionary with a new one; the lock body does not re-check, so each thread that enters
        /// it reloads.
        /// </summary>
        private static void EnsureTemplateRulesLoaded()
        {
            if (_templateRulesLoaded && PostureTemplateRepository.GetActiveVersionNo() == _cachedTemplateVersion)
            {
                return;
            }

            lock (TemplateRuleLock)
            {
                int version = PostureTemplateRepository.GetActiveVersionNo();
                _cachedTemplateVersion = version;
                // A version of 0 or less means no active template: empty dictionaries make every
                // lookup fall back to the built-in text and tables.
                if (version <= 0)
                {
                    _cachedEvalMethodByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _cachedTextRulesByCode = new Dictionary<string, List<PostureScoreRuleText>>(StringComparer.OrdinalIgnoreCase);
                    _cachedTimedRulesByCode = new Dictionary<string, List<PostureScoreRuleTimed>>(StringComparer.OrdinalIgnoreCase);
                    _templateRulesLoaded = true;
                    return;
                }

                // All three lists are read for the same version number, so the dictionaries
                // describe a single template version.
                List<PostureDimensionTemplate> dims = PostureTemplateRepository.GetDimensions(version);
                List<PostureScoreRuleText> textRules = PostureTemplateRepository.GetTextRules(version);
                List<PostureScoreRuleTimed> timedRules = PostureTemplateRepository.GetTimedRules(version);

                // Several rows for one code keep the first row's method text; a null method
                // becomes an empty string, which GetDimensionEvalMethod returns as is.
                _cachedEvalMethodByCode = dims
                    .GroupBy(d => NormalizeDimensionCode(d.DimensionCode))
                    .ToDictionary(g => g.Key, g => g.First().EvalMethod ?? string.Empty, StringComparer.OrdinalIgnoreCase);

                _cachedTextRulesByCode = textRules
                    .GroupBy(r => NormalizeDimensionCode(r.DimensionCode))
                    .ToDictionary(g => g.Key, g => g.OrderBy(x => x.ScoreValue).ToList(), StringComparer.OrdinalIgnoreCase);

                // Timed rules are grouped per code and sorted by age group then score;
                // TryMapTimedScoreFromTemplate filters by age group and sorts by score again.
                _cachedTimedRulesByCode = timedRules
                    .GroupBy(r => NormalizeDimensionCode(r.DimensionCode))
                    .ToDictionary(g => g.Key, g => g.OrderBy(x => x.AgeGroup).ThenBy(x => x.ScoreValue).ToList(), StringComparer.OrdinalIgnoreCase);

                _templateRulesLoaded = true;
            }
        }

        /// <summary>
        /// Time score for the open- or closed-eye stand, raised by how many flags of each class are
        /// set, capped at 5.
        /// </summary>
        private static int CalculateBRSScore(PostureAssessmentAnswerItem answer, int ageYears, string dimensionCode, List<string> compensationTags)
        {
            if (answer == null || !answer.DurationSeconds.HasValue)
            {
                return 5;
            }

            int score = MapTimedScore(dimensionCode, answer.DurationSeconds.Value, ageYears);
            int aTagCount = ((answer.BR_A_BreathHolding == true) ? 1 : 0)
                + ((answer.BR_A_KneeHyperextension == true) ? 1 : 0)
                + ((answer.BR_A_PelvisTilt == true) ? 1 : 0);
            int bTagCount = ((answer.BR_B_ArmMovement == true) ? 1 : 0)
                + ((answer.BR_B_FootRotation == true) ? 1 : 0);
            int cTagCount = ((answer.BR_C_HeadShake == true) ? 1 : 0)
                + ((answer.BR_C_FacialTension == true) ? 1 : 0);

            // Branches are tried in order: exactly one B flag alone only adds a tag; one A flag,
            // or two B flags with no A flag, adds 1; two or more A flags add 2. Other mixes, such
            // as C flags alone, leave the score unchanged with no tag. Example: time score 2 with
            // two A flags gives 4.
            if (bTagCount == 1 && aTagCount == 0 && cTagCount == 0)
            {
                compensationTags.Add(dimensionCode + "轻度代偿（B类）");
            }
            else if (aTagCount == 1 || (bTagCount >= 2 && aTagCount == 0))
            {
                score = Math.Min(5, score + 1);
                compensationTags.Add(dimensionCode + "中度代偿");
            }
            else if (aTagCount >= 2)
            {
                score = Math.Min(5, score + 2);
                compensationTags.Add(dimensionCode + "重度代偿（A类）");
            }

            return score;
        }

        /// <summary>
        /// The walking score comes only from the recorded value through the BRD table; the four
        /// quality flags add one tag listing those set but do not change the score.
        /// </summary>
        private static int CalculateBRDScore(PostureAssessmentAnswerItem answer, int ageYears, List<string> compensationTags)
        {
            if (answer == null || !answer.DurationSeconds.HasValue)
            {
                return 5;
            }

            int distanceScore = MapTimedScore("BRD", answer.DurationSeconds.Value, ageYears);
            bool hasDQualityWarning = answer.BR_D_VisualDependence
                || answer.BR_D_UpperLimbCompensation
                || answer.BR_D_TrunkRigidity
                || answer.BR_D_SpatialJudgmentPoor;

            if (hasDQualityWarning)
            {
                List<string> warnings = new List<string>();
                if (answer.BR_D_VisualDependence) warnings.Add("视觉依赖");
                if (answer.BR_D_UpperLimbCompensation) warnings.Add("上肢高加德代偿");
                if (answer.BR_D_TrunkRigidity) warnings.Add("躯干僵硬");
                if (answer.BR_D_SpatialJudgmentPoor) warnings.Add("空间判断差");
                compensationTags.Add("BR-D观察项：" + string.Join("|", warnings));
                return distanceScore;
            }

            return distanceScore;
        }

        /// <summary>
        /// Starts from the raw rating, with 0 read as 3; tactile defense adds 1, a missing
        /// protective extension forces 5, and the fixation and associated-reaction flags add only a
        /// tag. Example: rating 2 with tactile defense gives 3.
        /// </summary>
        private static int CalculateBRRScore(PostureAssessmentAnswerItem answer, List<string> compensationTags)
        {
            // No answer scores 5.
            if (answer == null)
            {
                return 5;
            }

            int baseScore = answer.RawScore == 0 ? 3 : answer.RawScore;
            if (answer.BR_R_TactileDefense)
            {
                baseScore = Math.Min(5, baseScore + 1);
                compensationTags.Add("BR-R防御行为");
            }

            // This flag sets 5 whatever the earlier adjustment produced, so it overrides the
            // tactile step.
            if (answer.BR_R_ProtectiveExtensionAbsent)
            {
                baseScore = 5;
                compensationTags.Add("BR-R【红线】保护性伸展缺失");
            }

            if (answer.BR_R_VisualFixation || answer.BR_R_AssociatedReaction)
            {
                List<string> warnings = new List<string>();
                if (answer.BR_R_VisualFixation) warnings.Add("视觉固视+冻结");
                if (answer.BR_R_AssociatedReaction) warnings.Add("关联反应");
                compensationTags.Add("BR-R观察项：" + string.Join("|", warnings));
            }

            return Math.Min(5, baseScore);
        }

        /// <summary>
        /// Over the six dimension scores: any score of 4 or more, or a sum of 18 or more, is 异常;
        /// two or more scores from 2 to 3 is 边缘; all ones, or one 2 with five ones, is 正常; anything
        /// else is 边缘. Example: five 1s and a 2.5 is 边缘, since 2.5 is neither a 2 nor a 1.
        /// </summary>
        private static string ResolveOverallLevel(Dictionary<string, decimal> scoreByCode, decimal totalSum)
        {
            List<decimal> values = scoreByCode.Values.ToList();
            int abnormalCount = values.Count(v => v >= 4M);
            // Example: six scores of 3 have no single abnormal value but sum to 18, so the level
            // is 异常.
            if (abnormalCount >= 1 || totalSum >= 18M)
            {
                return "异常";
            }

            int edgeCount = values.Count(v => v >= 2M && v <= 3M);
            if (edgeCount >= 2)
            {
                return "边缘";
            }

            // The one-2, five-1 test assumes exactly six values, which the dictionaries from
            // Calculate and GetScoreByCode provide.
            bool allOneScore = values.All(v => v == 1M);
            bool pureEdgeOneScore = values.Count(v => v == 2M) == 1 && values.Count(v => v == 1M) == 5;
            if (allOneScore || pureEdgeOneScore)
            {
                return "正常";
            }

            return "边缘";
        }

        /// <summary>
        /// Per-score level: up to 1 is 正常, above 1 up to 3 is 边缘, above 3 is 异常. A PE score of 3.5
        /// is therefore 异常 here, while ResolveOverallLevel counts only scores of 4 or more as
        /// abnormal.
        /// </summary>
        private static string GetLevel(decimal score)
        {
            if (score <= 1M)
            {
                return "正常";
            }

            if (score <= 3M)
            {
                return "边缘";
            }

            return "异常";
        }

        /// <summary>
        /// A fixed sentence with each dimension's score and level, then a tail chosen by
        /// OverallLevel. Scores are read back through GetScoreByCode, so the balance sub-items play
        /// no part.
        /// </summary>
        private static string BuildConclusion(PostureAssessmentResult result)
        {
            string summary = string.Format("{0} 本次姿势评估六维结果：伸肌张力 {1} 分（{2}）；俯卧位伸展 {3} 分（{4}）；近端稳定度 {5} 分（{6}）；仰卧位屈曲 {7} 分（{8}）；平衡反应 {9} 分（{10}）；眼球动作控制 {11} 分（{12}）。",
                string.IsNullOrWhiteSpace(result.ChildName) ? "该儿童" : result.ChildName,
                result.ScoreEMT,
                result.LevelEMT,
                FormatScore(result.ScorePE),
                result.LevelPE,
                result.ScorePS,
                result.LevelPS,
                FormatScore(result.ScoreSF),
                result.LevelSF,
                result.ScoreBR,
                result.LevelBR,
                result.ScoreOM,
                result.LevelOM);
            Dictionary<string, decimal> scoreByCode = GetScoreByCode(result);

            // Compared ordinally with the exact strings that ResolveOverallLevel returns.
            if (string.Equals(result.OverallLevel, "正常", StringComparison.Ordinal))
            {
                return summary + "总体判定为正常，建议维持现有活动支持并按周期复评。";
            }

            if (string.Equals(result.OverallLevel, "边缘", StringComparison.Ordinal))
            {
                // Lists the dimensions scoring 2 to 3 in DimensionOrder order, worded for zero,
                // one or several of them.
                List<string> edgeCodes = DimensionOrder
                    .Where(code => scoreByCode[code] >= 2M && scoreByCode[code] <= 3M)
                    .ToList();
                string edgeText = edgeCodes.Count <= 1
                    ? string.Format("当前边缘维度为 {0}", edgeCodes.Count == 0 ? "无" : GetDimensionName(edgeCodes[0]))
                    : "当前边缘维度包括 " + string.Join("、", edgeCodes.Select(GetDimensionName));
                List<string> singleAbnormal = DimensionOrder
                    .Where(code => scoreByCode[code] >= 4M)
                    .ToList();
                // Adds the follow-up note only when exactly one dimension is 4 or more and five of
                // the six scores are 2 or less.
                if (singleAbnormal.Count == 1)
                {
                    bool hasLowLoad = scoreByCode.Values.Count(v => v <= 2M) == 5;
                    if (hasLowLoad)
                    {
                        edgeText += string.Format("，另有 {0} 表现达到异常阈值，需重点随访", GetDimensionName(singleAbnormal[0]));
                    }
                }
                return summary + edgeText + "。总体判定为边缘，建议开展预防性训练并于 3-6 个月后复评。";
            }

            // Reached for 异常: names the dimensions at 4 or more and, when the sum reached 18 with
            // fewer than two of them, appends the cumulative-load note.
            List<string> abnormalCodes = DimensionOrder
                .Where(code => scoreByCode[code] >= 4M)
                .ToList();
            string abnormalText = abnormalCodes.Count <= 1
                ? string.Format("当前异常维度为 {0}", abnormalCodes.Count == 0 ? "无" : GetDimensionName(abnormalCodes[0]))
                : "当前异常维度包括 " + string.Join("、", abnormalCodes.Select(GetDimensionName)) + "，提示多系统姿势控制受损";
            if (result.TotalSum >= 18M && abnormalCodes.Count < 2)
            {
                abnormalText += "，虽单项峰值有限，但累计负荷已达高风险阈值";
            }

            return summary + abnormalText + "。总体判定为异常，建议立即启动结构化干预计划并于 8-12 周后复评。";
        }

        /// <summary>
        /// Either a score of 4 or more or an OverallLevel of 异常 selects the abnormal text; the
        /// latter covers a sum of 18 with no single score that high. Otherwise 边缘 selects the
        /// borderline text and anything else the normal text.
        /// </summary>
        private static string BuildInterventionAdvice(PostureAssessmentResult result, Dictionary<string, decimal> scores, decimal totalSum)
        {
            if (scores.Values.Any(v => v >= 4M) || string.Equals(result.OverallLevel, "异常", StringComparison.Ordinal))
            {
                return BuildAbnormalInterventionAdviceText(result.AgeYears, scores, totalSum);
            }

            if (string.Equals(result.OverallLevel, "边缘", StringComparison.Ordinal))
            {
                return BuildBorderlineInterventionAdviceText(scores);
            }

            return BuildNormalInterventionAdviceText(scores);
        }

        /// <summary>
        /// Picks between two segments of the requirements document: the standard one, or, when the
        /// scores are exactly one 2 and five 1s, the light-attention one. Built-in text is used
        /// when the document or a marker is missing.
        /// </summary>
        private static string BuildNormalInterventionAdviceText(Dictionary<string, decimal> scores)
        {
            bool pureBorderline = scores.Values.Count(v => v == 2M) == 1
                && scores.Values.Count(v => v == 1M) == 5;

            if (!pureBorderline)
            {
                // includeStartLine keeps the marker text at the start of the returned segment.
                string fallback = ExtractDocSegment("正常 A 模板（标准维持）：", "正常 B 模板（轻度关注）：", includeStartLine: true);
                return string.IsNullOrWhiteSpace(fallback)
                    ? "【发展维持型 IEP】\n训练目标：维持当前姿势控制水平与活动耐力。\n家庭活动：每周 4-5 天，每次 15-20 分钟综合运动。\n课堂支持：每 30-40 分钟安排 2-3 分钟动态切换。\n复评计划：6 个月复评，如出现退步可提前至 3 个月。"
                    : fallback;
            }

            // Only reached in the one-2, five-1 case, so exactly one entry equals 2 and First
            // finds it; its name appears only in the built-in text, not in the document segment.
            string borderlineCode = scores.First(item => item.Value == 2M).Key;
            string borderlineBranch = ExtractDocSegment("正常 B 模板（轻度关注）：", "正常分支输出格式建议（报告中固定章节）：", includeStartLine: true);

            if (string.IsNullOrWhiteSpace(borderlineBranch))
            {
                return "【维持+预防型 IEP】\n训练目标：在总体正常基础上对单一边缘维度进行轻量补强。\n重点维度："
                    + GetDimensionName(borderlineCode)
                    + "。\n训练频次：每周 3-4 天，每次 15 分钟，连续 8-12 周。\n复评计划：3 个月复评，若转为全 1 分切换回维持方案。";
            }

            return borderlineBranch;
        }

        /// <summary>
        /// One database template section per dimension scoring 2 to 3, in DimensionOrder order,
        /// followed by fixed frequency and review lines. A missing template throws from
        /// GetPostureTemplateOrThrow and is not caught here.
        /// </summary>
        private static string BuildBorderlineInterventionAdviceText(Dictionary<string, decimal> scores)
        {
            List<string> sections = new List<string>();

            foreach (string code in DimensionOrder)
            {
                decimal score = scores[code];
                if (score < 2M || score > 3M)
                {
                    continue;
                }

                sections.Add(BuildBorderlineSectionFromDb(code));
            }

            // Reached when no score lies from 2 to 3, as with five 1s and a 3.5.
            if (sections.Count == 0)
            {
                return "【边缘干预建议】当前边缘维度未命中，建议结合课堂与家庭观察做预防性训练，3-6 个月复评。";
            }

            return string.Join("\n\n", sections)
                + "\n\n家校协同与频次：每周 3-4 天，每次 15-20 分钟。\n"
                + "复评计划：3-6 个月。";
        }

        /// <summary>
        /// Borderline templates are looked up with no age group, and the section heading is the
        /// template title.
        /// </summary>
        private static string BuildBorderlineSectionFromDb(string code)
        {
            InterventionTemplate template = GetPostureTemplateOrThrow("Borderline", null, code);
            return string.Format("【{0}】\n{1}", template.TemplateTitle, template.TemplateContent ?? string.Empty);
        }

        /// <summary>
        /// Builds a summary part, then an age-specific section for each dimension at 4 or more,
        /// then, under cumulative load, a section for each dimension scoring exactly 3, followed by
        /// fixed frequency and review lines. Example: six scores of 3 sum to 18 with no abnormal
        /// dimension, so all six get cumulative-risk sections.
        /// </summary>
        private static string BuildAbnormalInterventionAdviceText(int ageYears, Dictionary<string, decimal> scores, decimal totalSum)
        {
            List<string> parts = new List<string>();
            List<string> abnormalCodes = DimensionOrder.Where(code => scores[code] >= 4M).ToList();
            List<string> cumulativeRiskCodes = new List<string>();
            // Cumulative load means the sum reached 18 with fewer than two dimensions at 4 or
            // more; only scores equal to 3 are then listed, so a 2.5 or 3.5 is not.
            bool highLoadCumulative = totalSum >= 18M && abnormalCodes.Count < 2;

            if (highLoadCumulative)
            {
                cumulativeRiskCodes = DimensionOrder.Where(code => scores[code] == 3M).ToList();
            }

            List<string> hitSummaryParts = new List<string>();
            hitSummaryParts.Add(abnormalCodes.Count == 0 ? "异常维度：无" : "异常维度：" + string.Join("、", abnormalCodes.Select(GetDimensionName)));
            if (cumulativeRiskCodes.Count > 0)
            {
                hitSummaryParts.Add("累计风险关注维度：" + string.Join("、", cumulativeRiskCodes.Select(GetDimensionName)));
            }
            if (highLoadCumulative)
            {
                hitSummaryParts.Add("标注：累计负荷型异常（TotalSum 触发）");
            }

            // The summary is the first part; the parts are joined with blank lines.
            parts.Add("维度命中概览\n" + string.Join("；", hitSummaryParts));

            List<string> sections = new List<string>();
            foreach (string code in abnormalCodes)
            {
                sections.Add(BuildAbnormalSectionByAge(code, ageYears, false));
            }
            foreach (string code in cumulativeRiskCodes)
            {
                sections.Add(BuildAbnormalSectionByAge(code, ageYears, true));
            }

            if (sections.Count == 0)
            {
                sections.Add("当前异常建议未命中分维条目，请结合六维表现由评估师补充结构化计划。");
            }

            parts.Add("分维高强度干预建议（按固定顺序逐段输出）\n" + string.Join("\n\n", sections));
            parts.Add("家校协同与频次（每周 4-5 天，每次 20-30 分钟）");
            parts.Add("复评计划（8-12 周复评，必要时提前）");

            return string.Join("\n\n", parts);
        }

        /// <summary>
        /// Fetches the abnormal template for the code and age group. A dimension at 4 or more uses
        /// the template's own title; a cumulative-risk dimension gets a heading built from its
        /// name, the risk tag and the age text over the same template body.
        /// </summary>
        private static string BuildAbnormalSectionByAge(string code, int ageYears, bool cumulativeRisk)
        {
            // Same bands as ResolvePostureAgeGroup: 4 or younger, 5 to 6, 7 or older.
            string ageText = ageYears <= 4 ? "3-4岁" : ageYears <= 6 ? "5-6岁" : "6岁及以上";
            string riskTag = cumulativeRisk ? "高风险累计关注" : "异常干预";
            string ageGroup = ResolvePostureAgeGroup(ageYears);
            InterventionTemplate template = GetPostureTemplateOrThrow("Abnormal", ageGroup, code);

            if (!cumulativeRisk)
            {
                return string.Format("【{0}】\n{1}", template.TemplateTitle, template.TemplateContent ?? string.Empty);
            }

            return string.Format("【{0}{1}建议（{2}）】\n{3}",
                GetDimensionName(code),
                riskTag,
                ageText,
                template.TemplateContent ?? string.Empty);
        }

        /// <summary>
        /// Takes the first active 'Posture' template the repository returns for the severity, age
        /// group and single code; when none is found it throws InvalidOperationException naming the
        /// missing combination, with '通用' shown for a null age group.
        /// </summary>
        private static InterventionTemplate GetPostureTemplateOrThrow(string severityLevel, string ageGroup, string dimensionCode)
        {
            InterventionTemplate template = TemplateRepository.GetActiveTemplates("Posture", severityLevel, ageGroup, new List<string> { dimensionCode })
                .FirstOrDefault();
            if (template != null)
            {
                return template;
            }

            throw new InvalidOperationException(
                "姿势干预模板缺失：" + severityLevel + " / " + (string.IsNullOrWhiteSpace(ageGroup) ? "通用" : ageGroup) + " / " + dimensionCode + "。请在模板管理中补齐。");
        }

        /// <summary>
        /// Age group keys used for timed rules and abnormal templates; ages under 3, reachable
        /// through PreviewTimedScore, fall in '3-4'.
        /// </summary>
        private static string ResolvePostureAgeGroup(int ageYears)
        {
            if (ageYears <= 4)
            {
                return "3-4";
            }
            if (ageYears <= 6)
            {
                return "5-6";
            }
            return "6+";
        }

        /// <summary>
        /// Rebuilds the six dimension scores from a result's fields, case-insensitive, for the
        /// conclusion and for advice at export; sub-item scores are not included.
        /// </summary>
        private static Dictionary<string, decimal> GetScoreByCode(PostureAssessmentResult result)
        {
            return new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
            {
                { "EMT", result.ScoreEMT },
                { "PE", result.ScorePE },
                { "PS", result.ScorePS },
                { "SF", result.ScoreSF },
                { "BR", result.ScoreBR },
                { "OM", result.ScoreOM }
            };
        }

        /// <summary>
        /// At most one decimal place with the current culture's separator: 4 prints as '4' and 3.5
        /// as '3.5'.
        /// </summary>
        private static string FormatScore(decimal score)
        {
            return score.ToString("0.#");
        }

        /// <summary>
        /// Display names for the nine codes; any other code, OM included, gets the eye-movement
        /// name.
        /// </summary>
        private static string GetDimensionName(string code)
        {
            if (string.Equals(code, "EMT", StringComparison.OrdinalIgnoreCase))
            {
                return "伸肌张力";
            }

            if (string.Equals(code, "PE", StringComparison.OrdinalIgnoreCase))
            {
                return "俯卧位伸展";
            }

            if (string.Equals(code, "PS", StringComparison.OrdinalIgnoreCase))
            {
                return "近端稳定度";
            }

            if (string.Equals(code, "SF", StringComparison.OrdinalIgnoreCase))
            {
                return "仰卧位屈曲";
            }

            if (string.Equals(code, "BR", StringComparison.OrdinalIgnoreCase))
            {
                return "平衡反应";
            }

            if (string.Equals(code, "BRS_EO", StringComparison.OrdinalIgnoreCase))
            {
                return "平衡-静态（睁眼）";
            }

            if (string.Equals(code, "BRS_EC", StringComparison.OrdinalIgnoreCase))
            {
                return "平衡-静态（闭眼）";
            }

            if (string.Equals(code, "BRD", StringComparison.OrdinalIgnoreCase))
            {
                return "平衡-动态";
            }

            if (string.Equals(code, "BRR", StringComparison.OrdinalIgnoreCase))
            {
                return "平衡-反应";
            }

            return "眼球动作控制";
        }

        /// <summary>
        /// Returns the document text from the start marker, kept or skipped by includeStartLine, up
        /// to the first end marker after it, with leading and trailing CR and LF removed. Null when
        /// the document or start marker is missing; a missing end marker runs to the end of the
        /// text.
        /// </summary>
        private static string ExtractDocSegment(string startMarker, string endMarker, bool includeStartLine)
        {
            string text = GetRequirementDocText();
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(startMarker))
            {
                return null;
            }

            int startIndex = text.IndexOf(startMarker, StringComparison.Ordinal);
            if (startIndex < 0)
            {
                return null;
            }

            if (!includeStartLine)
            {
                startIndex += startMarker.Length;
            }

            int endIndex = string.IsNullOrWhiteSpace(endMarker)
                ? text.Length
                : text.IndexOf(endMarker, startIndex, StringComparison.Ordinal);

            if (endIndex < 0)
            {
                endIndex = text.Length;
            }

            return text.Substring(startIndex, endIndex - startIndex).Trim('\r', '\n');
        }

        /// <summary>
        /// The flag is checked before and again inside the lock, so only the first caller to take
        /// the lock searches the disk; later callers find the flag set.
        /// </summary>
        private static string GetRequirementDocText()
        {
            if (_requirementDocLoaded)
            {
                return _cachedRequirementDocText;
            }

            lock (RequirementDocLock)
            {
                if (_requirementDocLoaded)
                {
                    return _cachedRequirementDocText;
                }

                List<string> baseDirs = new List<string>
                {
                    AppDomain.CurrentDomain.BaseDirectory,
                    Environment.CurrentDirectory
                };

                foreach (string baseDir in baseDirs.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                {
                    string currentDir = baseDir;
                    for (int i = 0; i < 12; i++)
                    {
                        string candidate = Path.Combine(currentDir, "docs", RequirementDocFileName);
                        if (File.Exists(candidate))
                        {
                            _cachedRequirementDocText = File.ReadAllText(candidate);
                            _requirementDocLoaded = true;
                            return _cachedRequirementDocText;
                        }

                        DirectoryInfo parent = Directory.GetParent(currentDir);
                        if (parent == null)
                        {
                            break;
                        }

                        currentDir = parent.FullName;
                    }
                }

                // A failed search is cached as well, so a file added later is not seen until the
                // process restarts.
                _cachedRequirementDocText = null;
                _requirementDocLoaded = true;
                return null;
            }
        }


        /// <summary>
        /// Organization name for the report; a null evaluation, a non-positive id, a missing
        /// organization or a blank name all give the placeholder text.
        /// </summary>
        private string ResolveOrgName(EvaluationRecord evaluation)
        {
            if (evaluation == null || evaluation.OrgId <= 0)
            {
                return "机构名称";
            }

            Organization organization = _organizationRepository.GetById(evaluation.OrgId);
            if (organization != null && !string.IsNullOrWhiteSpace(organization.OrgName))
            {
                return organization.OrgName.Trim();
            }

            return "机构名称";
        }

        /// <summary>
        /// Replaces every character invalid in file names with '_'; blank input becomes '未命名'.
        /// </summary>
        private static string SanitizeFileName(string text)
        {
            string value = string.IsNullOrWhiteSpace(text) ? "未命名" : text.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }

            return value;
        }

        /// <summary>
        /// Prefers a name stored in the remark after the marker, then the assessor user name, then
        /// '未署名'. Example: '[ASSESSOR]abc|xyz' gives 'abc'; '[ASSESSOR]|xyz' has a blank name and
        /// falls through to the user name.
        /// </summary>
        private static string ResolveAssessorName(EvaluationRecord evaluation)
        {
            if (evaluation == null)
            {
                return "未署名";
            }

            string userName = string.IsNullOrWhiteSpace(evaluation.AssessorUserName)
                ? string.Empty
                : evaluation.AssessorUserName.Trim();

            string remark = evaluation.Remark;
            if (!string.IsNullOrWhiteSpace(remark) && remark.StartsWith(AssessorMetaPrefix, StringComparison.Ordinal))
            {
                string meta = remark.Substring(AssessorMetaPrefix.Length);
                int sepIndex = meta.IndexOf('|');
                string assessorName = sepIndex < 0 ? meta : meta.Substring(0, sepIndex);
                if (!string.IsNullOrWhiteSpace(assessorName))
                {
                    return assessorName.Trim();
                }
            }

            if (!string.IsNullOrWhiteSpace(userName))
            {
                return userName;
            }

            return "未署名";
        }

        /// <summary>
        /// Draws the report on A4 pages through lambdas that share the page, graphics, formatter
        /// and cursor as captured locals. ensureSpace starts a new page when the next block would
        /// pass 40 points above the bottom edge; newPage draws the footer on the page it leaves,
        /// disposes its graphics, and draws the footer on the new page.
        /// </summary>
        private static void BuildPdfReport(
            PostureAssessmentResult result,
            string filePath,
            string assessorName,
            string organizationName,
            DateTime evalTime,
            ChildProfile childProfile)
        {
            PdfDocument document = new PdfDocument();
            document.Info.Title = "幼儿姿势障碍评估报告";
            document.Info.Author = "SensoryProfileAssessment";

            PdfPage page = null;
            XGraphics graphics = null;
            XTextFormatter formatter = null;
            double pageWidth = 0;
            double pageHeight = 0;
            double cursorY = 0;
            int pageNo = 0;

            // Fonts are resolved before any page exists; if no candidate loads, the exception
            // leaves here and ExportReport reports it as a failed export.
            XFont titleFont = CreateFont(18, XFontStyleEx.Bold);
            XFont headerFont = CreateFont(12, XFontStyleEx.Bold);
            XFont bodyFont = CreateBodyFont(10.5, XFontStyleEx.Regular);

            Action drawFooter = () =>
            {
                if (graphics == null)
                {
                    return;
                }

                PdfReportHelper.DrawFooter(graphics, pageNo, organizationName, pageWidth, pageHeight, includeGenerationTime: true);
            };

            // Also creates the first page: with no graphics yet, the closing step is skipped. The
            // cursor restarts 36 points from the top of each page.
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

            // A null page forces the first page, so the drawing helpers work even before newPage
            // has run.
            Action<double> ensureSpace = (required) =>
            {
                if (page == null || cursorY + required > pageHeight - 40)
                {
                    newPage();
                }
            };

            Action<string> drawSectionTitle = (text) =>
            {
                // Reserves 26 points, draws the heading in a 24-point-high box through the
                // formatter, and moves the cursor down 24.
                ensureSpace(26);
                formatter.DrawString(text, headerFont, XBrushes.Black, new XRect(40, cursorY, pageWidth - 80, 24));
                cursorY += 24;
            };

            // Normalizes the text, optionally prefixes two ideographic spaces, wraps to 90 points
            // under the page width, and draws each line at 16-point spacing after checking for 22
            // points, so a long paragraph flows onto new pages; 6 points follow each paragraph.
            Action<string, bool> drawParagraph = (text, indentFirstLine) =>
            {
                string normalizedText = PdfReportHelper.NormalizeReportParagraphs(text ?? string.Empty);
                if (indentFirstLine && !string.IsNullOrWhiteSpace(normalizedText))
                {
                    normalizedText = "\u3000\u3000" + normalizedText.TrimStart();
                }
                List<string> lines = WrapTextLines(graphics, bodyFont, normalizedText, pageWidth - 90);
                if (lines.Count == 0)
                {
                    lines.Add(string.Empty);
                }

                foreach (string line in lines)
                {
                    ensureSpace(22);
                    graphics.DrawString(line, bodyFont, XBrushes.Black, new XPoint(40, cursorY + 14));
                    cursorY += 16;
                }

                cursorY += 6;
            };

            // The title and rule are drawn right after the first page is made, so they need no
            // space check.
            newPage();

            graphics.DrawString("幼儿姿势障碍评估报告", titleFont, XBrushes.Black, new XRect(40, cursorY, pageWidth - 80, 30), XStringFormats.TopCenter);
            cursorY += 34;

            graphics.DrawLine(XPens.Gray, 40, cursorY, pageWidth - 40, cursorY);
            cursorY += 10;

            ensureSpace(48);
            // The helper returns the height it used; two points are added as a gap.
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
            drawParagraph(BuildPdfConclusionText(result), true);
            drawSectionTitle("维度评分图谱");
            drawParagraph(string.Format("伸肌张力（EMT）：{0}（{1}）", result.ScoreEMT, result.LevelEMT), true);
            drawParagraph(string.Format("俯卧位伸展（PE）：{0}（{1}）", FormatScore(result.ScorePE), result.LevelPE), true);
            drawParagraph(string.Format("近端稳定度（PS）：{0}（{1}）", result.ScorePS, result.LevelPS), true);
            drawParagraph(string.Format("仰卧位屈曲（SF）：{0}（{1}）", FormatScore(result.ScoreSF), result.LevelSF), true);
            drawParagraph(BuildPdfBrDimensionLine(result), true);
            drawParagraph(string.Format("眼球动作控制（OM）：{0}（{1}）", result.ScoreOM, result.LevelOM), true);
            drawParagraph(string.Format("总分（TotalSum）：{0}    加权总分（TotalScore）：{1:0.00}", FormatScore(result.TotalSum), result.TotalScore), true);
            drawParagraph(string.Format("总体等级：{0}", result.OverallLevel), true);
            drawSectionTitle("深度解读");
            // Compared case-insensitively; the three texts match the three overall levels.
            string interpretation = string.Equals(result.OverallLevel, "异常", StringComparison.OrdinalIgnoreCase)
                ? "功能影响：当前姿势控制已达到高风险区间，建议尽快开展结构化训练，并在课堂与家庭场景同步执行。"
                : (string.Equals(result.OverallLevel, "边缘", StringComparison.OrdinalIgnoreCase)
                    ? "功能影响：存在姿势控制薄弱环节，建议开展预防性训练并进行阶段性复评。"
                    : "功能影响：当前姿势控制总体稳定，建议持续维持活动支持并定期观察。");
            drawParagraph(interpretation, true);
            drawSectionTitle("干预建议");
            // The advice is line-normalized and each non-blank line indented beforehand, so the
            // paragraph's own first-line indent is turned off to avoid doubling it.
            drawParagraph(IndentReportParagraphs(NormalizeLineBreaks(result.InterventionAdvice ?? string.Empty)), false);
            // The risk section appears only when Calculate recorded at least one compensation tag.
            if (!string.IsNullOrWhiteSpace(result.CompensationFlags))
            {
                drawSectionTitle("风险提示");
                drawParagraph("代偿加重：" + result.CompensationFlags, true);
            }
            drawSectionTitle("备注");
            drawParagraph("本报告用于筛查与干预讨论，不替代医疗诊断。", true);

            // Closes the last page the same way newPage closes earlier ones, before the
            // document-wide footer pass and the save.
            if (graphics != null)
            {
                drawFooter();
                graphics.Dispose();
                graphics = null;
                formatter = null;
            }

            // Runs once every page exists, just before the file is written.
            PdfReportHelper.RefreshDocumentFooters(document, organizationName);
            document.Save(filePath);
        }

        /// <summary>
        /// A null result or conclusion gives an empty paragraph.
        /// </summary>
        private static string BuildPdfConclusionText(PostureAssessmentResult result)
        {
            return result == null ? string.Empty : (result.Conclusion ?? string.Empty);
        }

        /// <summary>
        /// Balance line with the parent score and each sub-score; a sub-score with no value prints
        /// '-'.
        /// </summary>
        private static string BuildPdfBrDimensionLine(PostureAssessmentResult result)
        {
            if (result == null)
            {
                return "平衡反应（BR）：-";
            }

            return string.Format(
                "平衡反应（BR）：{0}（{1}）；子项：静态睁眼 {2}，静态闭眼 {3}，动态平衡 {4}，反应性平衡 {5}",
                result.ScoreBR,
                result.LevelBR,
                FormatPostureSubScore(result.ScoreBRS_EO, result.LevelBRS_EO),
                FormatPostureSubScore(result.ScoreBRS_EC, result.LevelBRS_EC),
                FormatPostureSubScore(result.ScoreBRD, result.LevelBRD),
                FormatPostureSubScore(result.ScoreBRR, result.LevelBRR));
        }

        private static string FormatPostureSubScore(int? score, string level)
        {
            if (!score.HasValue)
            {
                return "-";
            }

            return string.Format("{0}（{1}）", score.Value, string.IsNullOrWhiteSpace(level) ? "-" : level);
        }

        /// <summary>
        /// Turns CRLF and lone CR into LF; blank or null text is returned unchanged.
        /// </summary>
        private static string NormalizeLineBreaks(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return text.Replace("\r\n", "\n").Replace("\r", "\n");
        }

        /// <summary>
        /// Prefixes two ideographic spaces to each non-blank line; blank lines stay empty so
        /// paragraph breaks survive.
        /// </summary>
        private static string IndentReportParagraphs(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    continue;
                }

                lines[i] = "\u3000\u3000" + lines[i];
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Breaks each LF-separated paragraph by measuring the text one character at a time, so
        /// Chinese text without spaces still wraps. A line ends just before the character that
        /// would pass maxWidth; empty paragraphs become empty lines, and blank input gives one
        /// empty line.
        /// </summary>
        private static List<string> WrapTextLines(XGraphics graphics, XFont font, string text, double maxWidth)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                lines.Add(string.Empty);
                return lines;
            }

            string normalized = text.Replace("\r", string.Empty);
            string[] paragraphs = normalized.Split('\n');
            foreach (string paragraph in paragraphs)
            {
                if (string.IsNullOrEmpty(paragraph))
                {
                    lines.Add(string.Empty);
                    continue;
                }

                string current = string.Empty;
                foreach (char c in paragraph)
                {
                    string candidate = current + c;
                    double width = graphics.MeasureString(candidate, font).Width;
                    if (width <= maxWidth)
                    {
                        current = candidate;
                    }
                    else
                    {
                        lines.Add(current);
                        current = c.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(current))
                {
                    lines.Add(current);
                }
            }

            return lines;
        }

        /// <summary>
        /// Tries each font name in order with Unicode encoding and returns the first that
        /// constructs; any exception moves on to the next candidate, and when all fail an
        /// InvalidOperationException is thrown.
        /// </summary>
        private static XFont CreateFont(double size, XFontStyleEx style)
        {
            XPdfFontOptions options = new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode);
            string[] preferredFonts =
            {
                "Microsoft YaHei",
                "SimSun",
                "SimHei",
                "Arial Unicode MS",
                "Arial"
            };

            foreach (string fontName in preferredFonts)
            {
                try
                {
                    return new XFont(fontName, size, style, options);
                }
                catch
                {
                    // Try next font candidate.
                }
            }

            throw new InvalidOperationException("未找到可用字体，请安装微软雅黑、宋体或黑体后重试。");
        }

        /// <summary>
        /// Same search as CreateFont with a body-text list that starts with FangSong variants.
        /// </summary>
        private static XFont CreateBodyFont(double size, XFontStyleEx style)
        {
            XPdfFontOptions options = new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode);
            string[] preferredFonts =
            {
                "FangSong",
                "仿宋",
                "STFangsong",
                "SimSun",
                "Microsoft YaHei",
                "Arial Unicode MS",
                "Arial"
            };

            foreach (string fontName in preferredFonts)
            {
                try
                {
                    return new XFont(fontName, size, style, options);
                }
                catch
                {
                    // try next
                }
            }

            throw new InvalidOperationException("未找到可用正文字体，请安装仿宋、宋体或微软雅黑后重试。");
        }
    }
}
