/*
 * Runs the parent-facing questionnaire flow for three assessment types: staff create, reactivate,
 * close or reopen a tokenised link, and parents open it and save drafts or submit answers through
 * that token. Staff operations pass through ValidateEvalForQr, which checks the user, the link
 * permission flag and that the evaluation type is supported. Parent operations pass through
 * ValidateLink, which checks the token's link record, and then through a submitted-state check.
 * Answers are routed by EvalType to the matching assessment repository or service. Whether an
 * evaluation counts as submitted is decided only by whether its type's repository reports a stored
 * result.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;
using SensoryProfileAssessment.DAL.Repositories;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// Every dependency is created inline, so each instance of this service works with its own
    /// repository and service objects. The only shared state is the stored link and answer data,
    /// not anything held in memory.
    /// </summary>
    public class ParentFormService
    {
        /// <summary>
        /// Link failures are returned as "CODE|message" strings (see FailValidation), and callers
        /// split them with ExtractErrorCode and ExtractUserMessage. Some other failures append a
        /// code in parentheses or after a colon instead.
        /// </summary>
        private const string StatusValid = "VALID";
        private const string ErrorInvalid = "PARENT_LINK_INVALID";
        private const string ErrorExpired = "PARENT_LINK_EXPIRED";
        private const string ErrorDisabled = "PARENT_LINK_DISABLED";
        private const string ErrorMaxReached = "PARENT_LINK_MAX_SUBMIT_REACHED";
        private const string ErrorNotSupported = "PARENT_LINK_TYPE_NOT_SUPPORTED";
        private const string ErrorValidationFailed = "PARENT_FORM_VALIDATION_FAILED";
        private const string ErrorSubmitFailed = "PARENT_FORM_SUBMIT_FAILED";
        private const string ErrorLockedByWeb = "PARENT_FORM_LOCKED_BY_WEB";
        private const string ErrorAlreadySubmitted = "PARENT_FORM_ALREADY_SUBMITTED";

        /// <summary>
        /// The three service and three repository fields line up with the three supported EvalType
        /// values. Each switch in this class picks one pair for each type.
        /// </summary>
        private readonly EvaluationService _evaluationService = new EvaluationService();
        private readonly EvaluationRepository _evaluationRepository = new EvaluationRepository();
        private readonly ParentFormLinkRepository _linkRepository = new ParentFormLinkRepository();
        private readonly AlertnessAssessmentService _alertnessService = new AlertnessAssessmentService();
        private readonly SensoryRegulationAssessmentService _regulationService = new SensoryRegulationAssessmentService();
        private readonly SensoryDiscriminationAssessmentService _discriminationService = new SensoryDiscriminationAssessmentService();
        private readonly AlertnessAssessmentRepository _alertnessRepository = new AlertnessAssessmentRepository();
        private readonly SensoryRegulationAssessmentRepository _regulationRepository = new SensoryRegulationAssessmentRepository();
        private readonly SensoryDiscriminationAssessmentRepository _discriminationRepository = new SensoryDiscriminationAssessmentRepository();

        /// <summary>
        /// Returns the link the repository reports as active, with its URL and QR image URL rebuilt
        /// from baseUrl. If no link is active, the call fails, even when older disabled links
        /// exist.
        /// </summary>
        public OperationResult<ParentLinkActiveInfo> GetActiveLink(CurrentUserContext currentUser, long evalId, string baseUrl)
        {
            var evalResult = ValidateEvalForQr(currentUser, evalId);
            if (!evalResult.Success)
            {
                return OperationResult<ParentLinkActiveInfo>.Fail(evalResult.Message);
            }

            var link = _linkRepository.GetActiveByEvalId(evalId);
            if (link == null)
            {
                return OperationResult<ParentLinkActiveInfo>.Fail("当前暂无活动链接。");
            }

            return OperationResult<ParentLinkActiveInfo>.Ok(ToActiveInfo(link, baseUrl), "操作成功");
        }


        /// <summary>
        /// Same as GetActiveLink, but takes the most recent link whatever its status, so a closed
        /// or expired link is still returned. IsActive in the result shows its status.
        /// </summary>
        public OperationResult<ParentLinkActiveInfo> GetLatestLink(CurrentUserContext currentUser, long evalId, string baseUrl)
        {
            var evalResult = ValidateEvalForQr(currentUser, evalId);
            if (!evalResult.Success)
            {
                return OperationResult<ParentLinkActiveInfo>.Fail(evalResult.Message);
            }

            var link = _linkRepository.GetLatestByEvalId(evalId);
            if (link == null)
            {
                return OperationResult<ParentLinkActiveInfo>.Fail("当前尚未生成过链接。");
            }

            return OperationResult<ParentLinkActiveInfo>.Ok(ToActiveInfo(link, baseUrl), "操作成功");
        }


        /// <summary>
        /// Success depends on the affected row count, so closing when nothing is active reports
        /// failure rather than a silent success.
        /// </summary>
        public OperationResult CloseActiveLink(CurrentUserContext currentUser, long evalId)
        {
            var evalResult = ValidateEvalForQr(currentUser, evalId);
            if (!evalResult.Success)
            {
                return OperationResult.Fail(evalResult.Message);
            }

            var affected = _linkRepository.DisableActiveByEvalId(evalId);
            if (affected <= 0)
            {
                return OperationResult.Fail("当前没有可关闭的活动链接。");
            }

            return OperationResult.Ok("链接已关闭。");
        }

        /// <summary>
        /// Brings back the most recent link for the evaluation instead of issuing a new token, so a
        /// QR code already printed keeps working. It is refused once the evaluation has a stored
        /// result.
        /// </summary>
        public OperationResult<ParentLinkActiveInfo> ReactivateLatestLink(CurrentUserContext currentUser, long evalId, int days, int maxSubmitCount, string baseUrl)
        {
            var evalResult = ValidateEvalForQr(currentUser, evalId);
            if (!evalResult.Success)
            {
                return OperationResult<ParentLinkActiveInfo>.Fail(evalResult.Message);
            }

            var eval = evalResult.Data;
            if (IsEvalSubmitted(eval.EvalType, eval.EvalId))
            {
                return OperationResult<ParentLinkActiveInfo>.Fail("当前评估已提交，如需重新采集请先执行“退回待填写”。(PARENT_FORM_ALREADY_SUBMITTED)");
            }

            var latest = _linkRepository.GetLatestByEvalId(evalId);
            if (latest == null)
            {
                return OperationResult<ParentLinkActiveInfo>.Fail("当前评估尚未生成过链接，请先生成二维码。");
            }

            // The inputs are clamped rather than rejected: days 0 gives an expiry seven days from
            // now, days 3 gives three days. A maxSubmitCount of -2 becomes 1, while 4 stays 4.
            var expireAt = DateTime.Now.AddDays(days < 1 ? 7 : days);
            var safeMax = maxSubmitCount < 1 ? 1 : maxSubmitCount;

            // Any currently active link is switched off before the latest one is reactivated by
            // its id. This keeps the reactivated link from sitting active next to another one.
            _linkRepository.DisableActiveByEvalId(evalId);
            var affected = _linkRepository.Reactivate(latest.LinkId, expireAt, safeMax);
            if (affected <= 0)
            {
                return OperationResult<ParentLinkActiveInfo>.Fail("链接重新激活失败。");
            }

            // The link is reloaded by token after the update, so the returned info shows the new
            // expiry and limit rather than the stale values held in latest.
            var activeLink = _linkRepository.GetByToken(latest.Token);
            return OperationResult<ParentLinkActiveInfo>.Ok(ToActiveInfo(activeLink, baseUrl), "链接已重新激活。");
        }

        /// <summary>
        /// Moves a submitted evaluation back to a fillable state by deleting its stored result. It
        /// uses _evaluationService.GetById directly instead of ValidateEvalForQr, so the link
        /// permission flag is not consulted here.
        /// </summary>
        public OperationResult ReopenForParent(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null)
            {
                return OperationResult.Fail("登录信息无效。");
            }

            var evalResult = _evaluationService.GetById(currentUser, evalId);
            if (!evalResult.Success)
            {
                return OperationResult.Fail(evalResult.Message);
            }

            var eval = evalResult.Data;
            if (!SupportsQr(eval.EvalType))
            {
                return OperationResult.Fail("当前评估类型不支持家长扫码填写。");
            }

            // An evaluation without a stored result is reported as Ok, not as a failure, so
            // callers can treat "already open" as success.
            if (!IsEvalSubmitted(eval.EvalType, eval.EvalId))
            {
                return OperationResult.Ok("当前评估尚未提交，无需退回。\n可直接生成二维码。");
            }

            // The result row is what IsEvalSubmitted looks for through HasResult, so deleting it
            // is the step that reopens the evaluation. Saved answers are not touched here.
            switch (eval.EvalType)
            {
                case EvalType.AlertnessAssessment:
                    _alertnessRepository.DeleteResult(eval.EvalId);
                    break;
                case EvalType.RegulationDisorderAssessment:
                    _regulationRepository.DeleteResult(eval.EvalId);
                    break;
                case EvalType.DiscriminationDisorderAssessment:
                    _discriminationRepository.DeleteResult(eval.EvalId);
                    break;
                default:
                    return OperationResult.Fail("当前评估类型不支持退回待填写。");
            }

            return OperationResult.Ok("已退回待填写状态，请重新生成二维码并通知家长填写。");
        }

        /// <summary>
        /// Unlike ReactivateLatestLink, the inputs are strictly checked here: the expiry must be in
        /// the future and the submit limit must be at least 1. Otherwise the call fails instead of
        /// clamping.
        /// </summary>
        public OperationResult<ParentLinkCreateResult> CreateLink(CurrentUserContext currentUser, long evalId, DateTime expireAt, int maxSubmitCount, string baseUrl)
        {
            var evalResult = ValidateEvalForQr(currentUser, evalId);
            if (!evalResult.Success)
            {
                return OperationResult<ParentLinkCreateResult>.Fail(evalResult.Message);
            }

            if (expireAt <= DateTime.Now)
            {
                return OperationResult<ParentLinkCreateResult>.Fail("过期时间必须晚于当前时间。");
            }

            if (maxSubmitCount < 1)
            {
                return OperationResult<ParentLinkCreateResult>.Fail("最大提交次数必须大于等于 1。");
            }

            var eval = evalResult.Data;
            // Creating a link is blocked once a result exists; ReopenForParent must run first.
            if (IsEvalSubmitted(eval.EvalType, eval.EvalId))
            {
                return OperationResult<ParentLinkCreateResult>.Fail("当前评估已提交，如需重新采集请先执行“退回待填写”。(PARENT_FORM_ALREADY_SUBMITTED)");
            }

            // Turning off the previous active link first means the new token replaces it. Old QR
            // codes then fail ValidateLink with the disabled code.
            _linkRepository.DisableActiveByEvalId(eval.EvalId);

            // The "N" format gives 32 hex digits with no hyphens, so the token needs no extra
            // escaping in the query string. BuildParentUrl still escapes it.
            var token = Guid.NewGuid().ToString("N");
            var formType = ToFormTypeCode(eval.EvalType);

            // Status 1 is the value ValidateLink and ToActiveInfo treat as active. SubmittedCount
            // starts at 0, so a limit of 3 allows three submissions before ValidateLink reports
            // PARENT_LINK_MAX_SUBMIT_REACHED.
            var linkId = _linkRepository.Insert(new ParentFormLink
            {
                EvalId = eval.EvalId,
                Token = token,
                FormType = formType,
                ExpireAt = expireAt,
                MaxSubmitCount = maxSubmitCount,
                SubmittedCount = 0,
                Status = 1,
                CreatedBy = currentUser.UserId
            });

            var url = BuildParentUrl(baseUrl, token);

            return OperationResult<ParentLinkCreateResult>.Ok(new ParentLinkCreateResult
            {
                LinkId = linkId,
                Token = token,
                Url = url,
                QrCodeUrl = BuildQrCodeUrl(url),
                ExpireAt = expireAt,
                MaxSubmitCount = maxSubmitCount,
                SubmittedCount = 0
            }, "二维码生成成功");
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: empty token, unknown token,
        /// disabled, expired, limit reached, missing evaluation, unsupported type. A link that is
        /// both disabled and expired therefore reports PARENT_LINK_DISABLED. Whether the evaluation
        /// already has a result is not checked here; callers do that.
        /// </summary>
        public OperationResult<ParentLinkValidationInfo> ValidateLink(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return FailValidation("链接参数无效。", ErrorInvalid);
            }

            // The token is trimmed here, and TrackAccess and SubmitAnswers trim it the same way,
            // so padded tokens find the same record in every step.
            var link = _linkRepository.GetByToken(token.Trim());
            if (link == null)
            {
                return FailValidation("链接无效或不存在。", ErrorInvalid);
            }

            if (link.Status != 1)
            {
                return FailValidation("链接已被管理员停用。", ErrorDisabled);
            }

            if (link.ExpireAt <= DateTime.Now)
            {
                return FailValidation("链接已过期，请联系评估人员重新生成。", ErrorExpired);
            }

            // With MaxSubmitCount 2 and SubmittedCount 2, the link is refused. With SubmittedCount
            // 1 it passes and one submission remains.
            if (link.SubmittedCount >= link.MaxSubmitCount)
            {
                return FailValidation("该链接已达到最大提交次数。", ErrorMaxReached);
            }

            var eval = _evaluationRepository.GetById(link.EvalId);
            if (eval == null)
            {
                return FailValidation("评估记录不存在。", ErrorInvalid);
            }

            if (!SupportsQr(eval.EvalType))
            {
                return FailValidation("当前评估类型不支持家长扫码填写。", ErrorNotSupported);
            }

            // RemainingSubmitCount is clamped at zero, though the check above already ensures
            // SubmittedCount is below MaxSubmitCount. For example, 3 minus 1 gives 2.
            var info = new ParentLinkValidationInfo
            {
                EvalId = eval.EvalId,
                EvalType = eval.EvalType,
                ChildName = eval.ChildName,
                FormType = link.FormType,
                ExpireAt = link.ExpireAt,
                RemainingSubmitCount = Math.Max(0, link.MaxSubmitCount - link.SubmittedCount),
                Status = StatusValid,
                Message = "链接有效"
            };

            return OperationResult<ParentLinkValidationInfo>.Ok(info, info.Message);
        }

        /// <summary>
        /// Counts a visit only for links that pass ValidateLink, so expired or disabled links are
        /// not counted. The failure message keeps its "CODE|" prefix for the caller to split.
        /// </summary>
        public OperationResult TrackAccess(string token, string accessIp)
        {
            var validation = ValidateLink(token);
            if (!validation.Success)
            {
                return OperationResult.Fail(validation.Message);
            }

            // The affected count of the increment is ignored, so the call reports success once
            // validation has passed.
            _linkRepository.TryIncreaseAccessCount(token.Trim(), accessIp);
            return OperationResult.Ok("访问统计已记录。");
        }

        /// <summary>
        /// The order of steps is: validate the token, require a non-empty answer map, refuse if a
        /// result already exists, submit through the type's service, and only then increase the
        /// link's submitted count.
        /// </summary>
        public OperationResult SubmitAnswers(string token, Dictionary<int, int> answerMap)
        {
            var validation = ValidateLink(token);
            if (!validation.Success)
            {
                // The "CODE|" prefix is stripped so only the readable message reaches the parent.
                return OperationResult.Fail(ExtractUserMessage(validation.Message));
            }

            if (answerMap == null || answerMap.Count <= 0)
            {
                return OperationResult.Fail("提交失败：" + ErrorValidationFailed);
            }

            var info = validation.Data;
            // The check asks only whether a result exists, whoever produced it. After a parent's
            // own submission, a second submit through the same link is refused here even if its
            // limit allows more.
            if (IsParentSubmitLocked(info.EvalType, info.EvalId))
            {
                return OperationResult.Fail("当前评估已由管理端填写并提交，家长端不可覆盖。如需重填请联系评估人员。(" + ErrorLockedByWeb + ")");
            }

            OperationResult submitResult;
            switch (info.EvalType)
            {
                case EvalType.AlertnessAssessment:
                    submitResult = SubmitAlertness(info.EvalId, answerMap);
                    break;
                case EvalType.RegulationDisorderAssessment:
                    submitResult = SubmitRegulation(info.EvalId, answerMap);
                    break;
                case EvalType.DiscriminationDisorderAssessment:
                    submitResult = SubmitDiscrimination(info.EvalId, answerMap);
                    break;
                default:
                    submitResult = OperationResult.Fail("提交失败：" + ErrorNotSupported);
                    break;
            }

            if (!submitResult.Success)
            {
                return submitResult;
            }

            // The submitted count rises only after the type service reports success, so a rejected
            // submission does not use up a slot. If no row is updated, failure is reported even
            // though the service step already ran.
            var incrementAffected = _linkRepository.TryIncreaseSubmittedCount(token.Trim());
            if (incrementAffected <= 0)
            {
                return OperationResult.Fail("提交失败：" + ErrorSubmitFailed);
            }

            return OperationResult.Ok("提交成功");
        }

        /// <summary>
        /// Uses the same token, non-empty map and submitted-state checks as SubmitAnswers, but does
        /// not change the link's submitted count. Drafts can be saved any number of times while the
        /// link is valid.
        /// </summary>
        public OperationResult SaveDraftAnswers(string token, Dictionary<int, int> answerMap)
        {
            var validation = ValidateLink(token);
            if (!validation.Success)
            {
                return OperationResult.Fail(ExtractUserMessage(validation.Message));
            }

            if (answerMap == null || answerMap.Count <= 0)
            {
                return OperationResult.Fail("草稿保存失败：" + ErrorValidationFailed);
            }

            var info = validation.Data;
            if (IsParentSubmitLocked(info.EvalType, info.EvalId))
            {
                return OperationResult.Fail("当前评估已由管理端填写并提交，家长端不可覆盖。如需重填请联系评估人员。(" + ErrorLockedByWeb + ")");
            }

            switch (info.EvalType)
            {
                case EvalType.AlertnessAssessment:
                    return SaveDraftAlertness(info.EvalId, answerMap);
                case EvalType.RegulationDisorderAssessment:
                    return SaveDraftRegulation(info.EvalId, answerMap);
                case EvalType.DiscriminationDisorderAssessment:
                    return SaveDraftDiscrimination(info.EvalId, answerMap);
                default:
                    return OperationResult.Fail("草稿保存失败：" + ErrorNotSupported);
            }
        }

        /// <summary>
        /// Returns an empty list when the evaluation is missing or of another type, so the page
        /// gets no questions instead of an error.
        /// </summary>
        public List<AlertnessQuestion> GetAlertnessQuestions(long evalId)
        {
            var eval = _evaluationRepository.GetById(evalId);
            if (eval == null || eval.EvalType != EvalType.AlertnessAssessment)
            {
                return new List<AlertnessQuestion>();
            }

            // Ordering by SortOrder, then QuestionCode, gives a stable order when two questions
            // share a SortOrder.
            return _alertnessRepository.GetQuestions()
                .OrderBy(q => q.SortOrder)
                .ThenBy(q => q.QuestionCode)
                .ToList();
        }

        /// <summary>
        /// The order comes from SensoryRegulationQuestionOrderPolicy.BuildFixedOrder, which
        /// receives the evaluation id along with the questions.
        /// </summary>
        public List<SensoryRegulationQuestion> GetRegulationQuestions(long evalId)
        {
            var eval = _evaluationRepository.GetById(evalId);
            if (eval == null || eval.EvalType != EvalType.RegulationDisorderAssessment)
            {
                return new List<SensoryRegulationQuestion>();
            }

            return SensoryRegulationQuestionOrderPolicy.BuildFixedOrder(_regulationRepository.GetQuestions(), evalId);
        }

        /// <summary>
        /// Follows the same pattern as GetRegulationQuestions, using the discrimination order
        /// policy.
        /// </summary>
        public List<SensoryDiscriminationQuestion> GetDiscriminationQuestions(long evalId)
        {
            var eval = _evaluationRepository.GetById(evalId);
            if (eval == null || eval.EvalType != EvalType.DiscriminationDisorderAssessment)
            {
                return new List<SensoryDiscriminationQuestion>();
            }

            return SensoryDiscriminationQuestionOrderPolicy.BuildFixedOrder(_discriminationRepository.GetQuestions(), evalId);
        }

        /// <summary>
        /// Loads saved draft answers keyed by question id, so a parent who returns sees earlier
        /// choices. A non-positive id, an evaluation with a result, or an unsupported type gives an
        /// empty map; IsEvalSubmitted treats unsupported types as submitted.
        /// </summary>
        public Dictionary<int, int> GetExistingAnswerMapForParent(long evalId, EvalType evalType)
        {
            if (evalId <= 0 || IsEvalSubmitted(evalType, evalId))
            {
                return new Dictionary<int, int>();
            }

            switch (evalType)
            {
                case EvalType.AlertnessAssessment:
                    // If the repository returns several rows for one question, only the first one
                    // it returns is kept. This avoids the duplicate-key exception ToDictionary
                    // would otherwise raise.
                    return _alertnessRepository.GetAnswers(evalId)
                        .GroupBy(x => x.QuestionId)
                        .ToDictionary(g => g.Key, g => g.First().AnswerValue);
                case EvalType.RegulationDisorderAssessment:
                    return _regulationRepository.GetAnswers(evalId)
                        .GroupBy(x => x.QuestionId)
                        .ToDictionary(g => g.Key, g => g.First().AnswerValue);
                case EvalType.DiscriminationDisorderAssessment:
                    return _discriminationRepository.GetAnswers(evalId)
                        .GroupBy(x => x.QuestionId)
                        .ToDictionary(g => g.Key, g => g.First().AnswerValue);
                default:
                    return new Dictionary<int, int>();
            }
        }
        /// <summary>
        /// Builds one answer item for every question in the bank and hands the list to the
        /// alertness service, which decides on the values and the result.
        /// </summary>
        private OperationResult SubmitAlertness(long evalId, Dictionary<int, int> answerMap)
        {
            var questions = _alertnessRepository.GetQuestions();
            // Only the counts are compared. A map with 20 entries for 20 questions passes even if
            // one key is not a question id; that question then gets AnswerValue 0 below.
            if (answerMap.Count != questions.Count)
            {
                return OperationResult.Fail("提交失败：" + ErrorValidationFailed);
            }

            // Items follow the repository's question order, not the map's order, and each carries
            // the QuestionCode the service receives.
            var items = questions.Select(q => new AlertnessAnswerItem
            {
                QuestionId = q.Id,
                QuestionCode = q.QuestionCode,
                AnswerValue = answerMap.ContainsKey(q.Id) ? answerMap[q.Id] : 0
            }).ToList();

            var result = _alertnessService.SubmitByParent(evalId, items);
            if (!result.Success)
            {
                return OperationResult.Fail(result.Message);
            }

            return OperationResult.Ok(result.Message);
        }

        /// <summary>
        /// Works the same way as SubmitAlertness but keys on QuestionId, the id property of
        /// regulation questions.
        /// </summary>
        private OperationResult SubmitRegulation(long evalId, Dictionary<int, int> answerMap)
        {
            var questions = _regulationRepository.GetQuestions();
            if (answerMap.Count != questions.Count)
            {
                return OperationResult.Fail("提交失败：" + ErrorValidationFailed);
            }

            var items = questions.Select(q => new SensoryRegulationAnswerItem
            {
                QuestionId = q.QuestionId,
                QuestionCode = q.QuestionCode,
                AnswerValue = answerMap.ContainsKey(q.QuestionId) ? answerMap[q.QuestionId] : 0
            }).ToList();

            var result = _regulationService.SubmitByParent(evalId, items);
            if (!result.Success)
            {
                return OperationResult.Fail(result.Message);
            }

            return OperationResult.Ok(result.Message);
        }

        /// <summary>
        /// Works the same way as SubmitAlertness, keyed on QuestionId, with ItemCode in place of
        /// QuestionCode.
        /// </summary>
        private OperationResult SubmitDiscrimination(long evalId, Dictionary<int, int> answerMap)
        {
            var questions = _discriminationRepository.GetQuestions();
            if (answerMap.Count != questions.Count)
            {
                return OperationResult.Fail("提交失败：" + ErrorValidationFailed);
            }

            // Every parent answer is tagged with ObserveMode "V", and SaveDraftDiscrimination uses
            // the same value.
            var items = questions.Select(q => new SensoryDiscriminationAnswerItem
            {
                QuestionId = q.QuestionId,
                ItemCode = q.ItemCode,
                ObserveMode = "V",
                AnswerValue = answerMap.ContainsKey(q.QuestionId) ? answerMap[q.QuestionId] : 0
            }).ToList();

            var result = _discriminationService.SubmitByParent(evalId, items);
            if (!result.Success)
            {
                return OperationResult.Fail(result.Message);
            }

            return OperationResult.Ok(result.Message);
        }

        /// <summary>
        /// Drafts are partial on purpose: unknown question ids and values outside 1 to 5 are
        /// dropped, not rejected. For example, {3:2, 3000:4, 5:9} keeps only 3:2 if 3 is a question
        /// id.
        /// </summary>
        private OperationResult SaveDraftAlertness(long evalId, Dictionary<int, int> answerMap)
        {
            var questionIdSet = new HashSet<int>(_alertnessRepository.GetQuestions().Select(q => q.Id));
            // Unlike SubmitAlertness, draft items carry no QuestionCode.
            var items = answerMap
                .Where(item => questionIdSet.Contains(item.Key) && item.Value >= 1 && item.Value <= 5)
                .Select(item => new AlertnessAnswerItem
                {
                    QuestionId = item.Key,
                    AnswerValue = item.Value
                })
                .ToList();

            // SaveAnswers is called even when filtering leaves an empty list. The "PARENT" tag
            // marks where the answers came from.
            _alertnessRepository.SaveAnswers(evalId, items, "PARENT");
            return OperationResult.Ok("草稿已保存");
        }

        /// <summary>
        /// Follows the same filtering rules as SaveDraftAlertness, keyed on QuestionId.
        /// </summary>
        private OperationResult SaveDraftRegulation(long evalId, Dictionary<int, int> answerMap)
        {
            var questionIdSet = new HashSet<int>(_regulationRepository.GetQuestions().Select(q => q.QuestionId));
            var items = answerMap
                .Where(item => questionIdSet.Contains(item.Key) && item.Value >= 1 && item.Value <= 5)
                .Select(item => new SensoryRegulationAnswerItem
                {
                    QuestionId = item.Key,
                    AnswerValue = item.Value
                })
                .ToList();

            _regulationRepository.SaveAnswers(evalId, items, "PARENT");
            return OperationResult.Ok("草稿已保存");
        }

        /// <summary>
        /// Follows the same filtering as the other drafts, but also fills ItemCode from the
        /// question bank.
        /// </summary>
        private OperationResult SaveDraftDiscrimination(long evalId, Dictionary<int, int> answerMap)
        {
            // ToDictionary throws on a repeated key, so this relies on QuestionId being unique in
            // the discrimination question bank.
            var questionMap = _discriminationRepository.GetQuestions().ToDictionary(q => q.QuestionId, q => q.ItemCode);
            var items = answerMap
                .Where(item => questionMap.ContainsKey(item.Key) && item.Value >= 1 && item.Value <= 5)
                .Select(item => new SensoryDiscriminationAnswerItem
                {
                    QuestionId = item.Key,
                    ItemCode = questionMap[item.Key],
                    ObserveMode = "V",
                    AnswerValue = item.Value
                })
                .ToList();

            _discriminationRepository.SaveAnswers(evalId, items, "PARENT");
            return OperationResult.Ok("草稿已保存");
        }
        /// <summary>
        /// The submit lock currently equals the submitted state. Any stored result blocks parent
        /// drafts and submissions.
        /// </summary>
        private bool IsParentSubmitLocked(EvalType evalType, long evalId)
        {
            return IsEvalSubmitted(evalType, evalId);
        }

        /// <summary>
        /// Unsupported types return true, so any path guarded by this check treats them as already
        /// submitted and refuses them.
        /// </summary>
        private bool IsEvalSubmitted(EvalType evalType, long evalId)
        {
            switch (evalType)
            {
                case EvalType.AlertnessAssessment:
                    return _alertnessRepository.HasResult(evalId);
                case EvalType.RegulationDisorderAssessment:
                    return _regulationRepository.HasResult(evalId);
                case EvalType.DiscriminationDisorderAssessment:
                    return _discriminationRepository.HasResult(evalId);
                default:
                    return true;
            }
        }

        /// <summary>
        /// These three types are also the ones handled by every EvalType switch in this class.
        /// </summary>
        private static bool SupportsQr(EvalType evalType)
        {
            return evalType == EvalType.AlertnessAssessment
                || evalType == EvalType.RegulationDisorderAssessment
                || evalType == EvalType.DiscriminationDisorderAssessment;
        }

        /// <summary>
        /// A shared gate for the staff-side link operations. It checks for a user and the link
        /// permission flag, then loads the evaluation through _evaluationService.GetById, whose own
        /// checks apply, and finally checks the type. On success, the loaded record is passed back
        /// in Data.
        /// </summary>
        private OperationResult<EvaluationRecord> ValidateEvalForQr(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null)
            {
                return OperationResult<EvaluationRecord>.Fail("登录信息无效。");
            }

            if (!currentUser.HasCreateParentLinkPermission)
            {
                return OperationResult<EvaluationRecord>.Fail("无权限执行该操作（权限点：PARENT_LINK_CREATE）。");
            }

            var evalResult = _evaluationService.GetById(currentUser, evalId);
            if (!evalResult.Success)
            {
                return OperationResult<EvaluationRecord>.Fail(evalResult.Message);
            }

            if (!SupportsQr(evalResult.Data.EvalType))
            {
                return OperationResult<EvaluationRecord>.Fail("当前评估类型不支持家长扫码填写。");
            }

            return evalResult;
        }

        /// <summary>
        /// IsCompleted compares SubmittedCount to MaxSubmitCount, for example 2 of 2. IsActive
        /// reflects only Status == 1, so an expired link with status 1 still shows as active.
        /// </summary>
        private static ParentLinkActiveInfo ToActiveInfo(ParentFormLink link, string baseUrl)
        {
            if (link == null)
            {
                return null;
            }

            var url = BuildParentUrl(baseUrl, link.Token);
            return new ParentLinkActiveInfo
            {
                LinkId = link.LinkId,
                EvalId = link.EvalId,
                Token = link.Token,
                ExpireAt = link.ExpireAt,
                MaxSubmitCount = link.MaxSubmitCount,
                SubmittedCount = link.SubmittedCount,
                AccessCount = link.AccessCount,
                LastAccessAt = link.LastAccessAt,
                LastAccessIp = link.LastAccessIp,
                IsCompleted = link.SubmittedCount >= link.MaxSubmitCount,
                IsActive = link.Status == 1,
                CreatedAt = link.CreatedAt,
                UpdatedAt = link.UpdatedAt,
                Url = url,
                QrCodeUrl = BuildQrCodeUrl(url)
            };
        }

        /// <summary>
        /// These codes are stored as the link's FormType and returned to the parent page by
        /// ValidateLink.
        /// </summary>
        private static string ToFormTypeCode(EvalType evalType)
        {
            switch (evalType)
            {
                case EvalType.AlertnessAssessment:
                    return "ALERTNESS";
                case EvalType.RegulationDisorderAssessment:
                    return "REGULATION_DISORDER";
                case EvalType.DiscriminationDisorderAssessment:
                    return "DISCRIMINATION_DISORDER";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Trailing slashes and spaces on baseUrl are removed before the page path is added, so a
        /// base ending in "/" does not produce a double slash. A null base gives a relative path.
        /// </summary>
        private static string BuildParentUrl(string baseUrl, string token)
        {
            return (baseUrl ?? string.Empty).Trim().TrimEnd('/') + "/ParentForm.aspx?token=" + Uri.EscapeDataString(token ?? string.Empty);
        }

        private static string BuildQrCodeUrl(string targetUrl)
        {
            // The QR image is rendered by the service at appSettings QrCodeServiceUrl, by default the
            // public qrserver.com service. The whole parent URL is escaped as a single data parameter.
            var serviceUrl = ConfigurationManager.AppSettings["QrCodeServiceUrl"];
            if (string.IsNullOrWhiteSpace(serviceUrl))
            {
                serviceUrl = "https://api.qrserver.com/v1/create-qr-code/";
            }

            // The service URL is trimmed, and the image is always requested at 320x320.
            return serviceUrl.Trim() + "?size=320x320&data=" + Uri.EscapeDataString(targetUrl ?? string.Empty);
        }

        /// <summary>
        /// Packs the error code and the message into the single message string that OperationResult
        /// carries, in the form "PARENT_LINK_EXPIRED|&lt;message&gt;".
        /// </summary>
        private static OperationResult<ParentLinkValidationInfo> FailValidation(string message, string errorCode)
        {
            return OperationResult<ParentLinkValidationInfo>.Fail(errorCode + "|" + message);
        }

        /// <summary>
        /// Reads the code back out of a FailValidation message. The bar must come after at least
        /// one character, so "|text", text without a bar, and blank input all give
        /// PARENT_LINK_INVALID.
        /// </summary>
        public static string ExtractErrorCode(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return ErrorInvalid;
            }

            var index = message.IndexOf('|');
            if (index > 0)
            {
                return message.Substring(0, index);
            }

            return ErrorInvalid;
        }

        /// <summary>
        /// Returns the text after the first bar, or the whole message if there is no bar. Unlike
        /// ExtractErrorCode, a leading bar counts, so "|text" becomes "text". Blank input gives a
        /// generic failure message.
        /// </summary>
        public static string ExtractUserMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "操作失败。";
            }

            var index = message.IndexOf('|');
            if (index >= 0)
            {
                return message.Substring(index + 1);
            }

            return message;
        }
    }
}
