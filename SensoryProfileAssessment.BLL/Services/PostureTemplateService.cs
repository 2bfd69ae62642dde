/*
 * Manages posture-assessment template versions for super administrators only: every public method
 * except ValidateVersion first runs CheckAdmin, and all reads and writes go through one repository
 * instance. Each successful write then calls PostureAssessmentService.InvalidateTemplateCache;
 * CreateNewVersion calls it only when a version number above zero comes back. Dimension codes are
 * trimmed and upper-cased before they are stored. PublishVersion refuses a version until
 * ValidateVersion passes: nine dimensions, five text rules for each untimed dimension, and five
 * timed rules per age group for each timed dimension whose second ranges run without gaps from 0
 * to unbounded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// 姿势障碍评估模板管理服务。
    /// 仅超级管理员可读写；普通校长后台仅通过评估服务间接使用。
    /// </summary>
    public class PostureTemplateService
    {
        /// <summary>
        /// One repository per service instance; every query and update below goes through it.
        /// </summary>
        private readonly PostureTemplateRepository _repository = new PostureTemplateRepository();

        // ── 只读查询 ──────────────────────────────────────────────

        public OperationResult<List<int>> GetVersions(CurrentUserContext currentUser)
        {
            var authCheck = CheckAdmin(currentUser);
            // CheckAdmin returns an untyped OperationResult, so only its message is carried into
            // the typed failure.
            if (!authCheck.Success) return OperationResult<List<int>>.Fail(authCheck.Message);
            return OperationResult<List<int>>.Ok(_repository.GetAllVersions(), "");
        }

        public OperationResult<int> GetActiveVersion(CurrentUserContext currentUser)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return OperationResult<int>.Fail(authCheck.Message);
            return OperationResult<int>.Ok(_repository.GetActiveVersionNo(), "");
        }

        public OperationResult<List<PostureDimensionTemplate>> GetDimensions(
            CurrentUserContext currentUser, int versionNo)
        {
            // versionNo goes to the repository as given; unlike the write methods, no positive
            // check is made here.
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return OperationResult<List<PostureDimensionTemplate>>.Fail(authCheck.Message);
            return OperationResult<List<PostureDimensionTemplate>>.Ok(_repository.GetDimensions(versionNo), "操作成功");
        }

        public OperationResult<List<PostureScoreRuleText>> GetTextRules(
            CurrentUserContext currentUser, int versionNo)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return OperationResult<List<PostureScoreRuleText>>.Fail(authCheck.Message);
            return OperationResult<List<PostureScoreRuleText>>.Ok(_repository.GetTextRules(versionNo), "操作成功");
        }

        public OperationResult<List<PostureScoreRuleTimed>> GetTimedRules(
            CurrentUserContext currentUser, int versionNo)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return OperationResult<List<PostureScoreRuleTimed>>.Fail(authCheck.Message);
            return OperationResult<List<PostureScoreRuleTimed>>.Ok(_repository.GetTimedRules(versionNo), "操作成功");
        }

        // ── 版本管理 ──────────────────────────────────────────────

        public OperationResult<int> CreateNewVersion(CurrentUserContext currentUser, int sourceVersionNo)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return OperationResult<int>.Fail(authCheck.Message);
            // The repository returns the new version number, and any value of 0 or less is treated
            // as a failed copy.
            if (sourceVersionNo <= 0) return OperationResult<int>.Fail("请选择有效的源版本。");
            var newVersion = _repository.CreateNewVersionFrom(sourceVersionNo);
            // The cache is cleared only when a version was actually created.
            if (newVersion > 0) PostureAssessmentService.InvalidateTemplateCache();
            return newVersion > 0
                ? OperationResult<int>.Ok(newVersion, "")
                : OperationResult<int>.Fail("创建新版本失败。");
        }

        public OperationResult PublishVersion(CurrentUserContext currentUser, int versionNo)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return authCheck;

            // The repository publish only runs once the whole version passes validation, so an
            // incomplete version can never be published through this method.
            var validateResult = ValidateVersion(versionNo);
            if (!validateResult.Success) return validateResult;

            _repository.PublishVersion(versionNo);
            PostureAssessmentService.InvalidateTemplateCache();
            return OperationResult.Ok("模板版本已发布。");
        }

        // ── 维度评估方式 ──────────────────────────────────────────

        public OperationResult UpdateDimensionEvalMethod(
            CurrentUserContext currentUser, int versionNo, string dimensionCode, string evalMethod)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return authCheck;

            // Codes are trimmed and upper-cased, so " b1" and "B1" are stored as the same code; a
            // null evalMethod is stored as an empty string.
            if (versionNo <= 0 || string.IsNullOrWhiteSpace(dimensionCode))
                return OperationResult.Fail("参数无效。");

            _repository.UpdateDimensionEvalMethod(versionNo,
                dimensionCode.Trim().ToUpperInvariant(), evalMethod ?? string.Empty);
            PostureAssessmentService.InvalidateTemplateCache();
            return OperationResult.Ok("保存成功。");
        }

        // ── 规则文本 ──────────────────────────────────────────────

        public OperationResult UpdateTextRule(
            CurrentUserContext currentUser, int versionNo,
            string dimensionCode, int scoreValue, string ruleText)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return authCheck;

            // The 1 to 5 range matches the five score tiers that ValidateVersion requires for each
            // dimension.
            if (versionNo <= 0 || string.IsNullOrWhiteSpace(dimensionCode)
                || scoreValue < 1 || scoreValue > 5)
                return OperationResult.Fail("参数无效。");

            _repository.UpdateTextRule(versionNo, dimensionCode.Trim().ToUpperInvariant(),
                scoreValue, ruleText ?? string.Empty);
            PostureAssessmentService.InvalidateTemplateCache();
            return OperationResult.Ok("保存成功。");
        }

        // ── 计时规则 ──────────────────────────────────────────────

        public OperationResult UpdateTimedRule(
            CurrentUserContext currentUser, int versionNo,
            string dimensionCode, string ageGroup, int scoreValue,
            decimal minSeconds, decimal? maxSeconds,
            bool minInclusive, bool maxInclusive, string thresholdUnit, string ruleText)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return authCheck;

            // Second ranges and inclusivity are not checked here; bad or overlapping ranges are
            // only rejected by ValidateVersion at publish time.
            if (versionNo <= 0 || string.IsNullOrWhiteSpace(dimensionCode)
                || string.IsNullOrWhiteSpace(ageGroup)
                || scoreValue < 1 || scoreValue > 5)
                return OperationResult.Fail("参数无效。");

            // The age group is only trimmed, not upper-cased; validation matches age groups
            // case-insensitively, and thresholdUnit is passed on unchanged.
            _repository.UpdateTimedRule(versionNo,
                dimensionCode.Trim().ToUpperInvariant(), ageGroup.Trim(), scoreValue,
                minSeconds, maxSeconds, minInclusive, maxInclusive, thresholdUnit, ruleText ?? string.Empty);
            PostureAssessmentService.InvalidateTemplateCache();
            return OperationResult.Ok("保存成功。");
        }

        /// <summary>
        /// Takes no user context and makes no admin check of its own; PublishVersion performs that
        /// check before calling it. The first failing rule stops validation, and only its message
        /// is returned.
        /// </summary>
        public OperationResult ValidateVersion(int versionNo)
        {
            if (versionNo <= 0) return OperationResult.Fail("版本号无效。\n");

            var dimensions = _repository.GetDimensions(versionNo);
            // Counts dimension rows, so any total other than exactly nine fails.
            if (dimensions.Count != 9)
                return OperationResult.Fail("模板版本维度数量不完整（应为9个）。");

            var textRules = _repository.GetTextRules(versionNo);
            var timedRules = _repository.GetTimedRules(versionNo);

            var noTimedCodes = dimensions.Where(d => !d.IsTimed).Select(d => d.DimensionCode).Distinct().ToList();
            var timedCodes   = dimensions.Where(d => d.IsTimed).Select(d => d.DimensionCode).Distinct().ToList();

            foreach (var code in noTimedCodes)
            {
                // Text rules are matched to the dimension case-insensitively and counted by row.
                if (textRules.Count(r => string.Equals(r.DimensionCode, code, StringComparison.OrdinalIgnoreCase)) != 5)
                    return OperationResult.Fail($"{code} 的不计时评分规则不完整（应为5条）。");
            }

            // Every timed dimension needs a complete set for each of these three age groups; rules
            // stored under any other age group are not examined.
            var requiredAgeGroups = new[] { "3-4", "5-6", "6+" };
            foreach (var code in timedCodes)
            {
                foreach (var ageGroup in requiredAgeGroups)
                {
                    // Rules are sorted by score value before the per-set checks.
                    var set = timedRules.Where(r =>
                        string.Equals(r.DimensionCode, code, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.AgeGroup, ageGroup, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(r => r.ScoreValue).ToList();

                    if (set.Count != 5)
                        return OperationResult.Fail($"{code} / {ageGroup} 计时规则不完整（应为5条）。");

                    var local = ValidateTimedRuleSet(code, ageGroup, set);
                    if (!local.Success) return local;
                }
            }

            return OperationResult.Ok("操作成功");
        }

        /// <summary>
        /// Checks one dimension/age-group set. The score values must be exactly 1 to 5 and each
        /// range well-formed; no two ranges may overlap; sorted by start, the ranges must begin at
        /// an included 0, leave no gaps and end unbounded. For example, [0,10), [10,20), [20,30),
        /// [30,40), [40,∞) passes. Ranges are ordered by start second, not by score, so which score
        /// a time range maps to is not constrained.
        /// </summary>
        private static OperationResult ValidateTimedRuleSet(
            string dimensionCode, string ageGroup, List<PostureScoreRuleTimed> set)
        {
            var scoreValues = set.Select(r => r.ScoreValue).Distinct().OrderBy(v => v).ToList();
            // With five distinct integers, a minimum of 1 and a maximum of 5 leave only the set
            // {1,2,3,4,5}.
            if (scoreValues.Count != 5 || scoreValues[0] != 1 || scoreValues[4] != 5)
                return OperationResult.Fail($"{dimensionCode} / {ageGroup} 分值档位必须完整为 1-5。\n");

            foreach (var item in set)
            {
                if (item.MinSeconds < 0) return OperationResult.Fail($"{dimensionCode} / {ageGroup} 存在小于 0 的最小秒数。\n");
                // A null MaxSeconds means no upper bound; when a bound is present it must be
                // strictly greater, so a zero-width range such as 5 to 5 fails.
                if (item.MaxSeconds.HasValue && item.MaxSeconds.Value <= item.MinSeconds)
                    return OperationResult.Fail($"{dimensionCode} / {ageGroup} 存在非法区间（MaxSeconds 必须大于 MinSeconds）。\n");
            }

            // Every pair is compared once; five rules give ten pairs.
            for (var i = 0; i < set.Count; i++)
                for (var j = i + 1; j < set.Count; j++)
                    if (IsOverlap(set[i], set[j]))
                        return OperationResult.Fail($"{dimensionCode} / {ageGroup} 存在区间重叠，请检查分值 {set[i].ScoreValue} 与 {set[j].ScoreValue}。\n");

            var ordered = set.OrderBy(r => r.MinSeconds).ToList();
            var first = ordered[0];
            // The lowest range must include 0 itself, so a first range of (0,10] fails.
            if (first.MinSeconds > 0 || (first.MinSeconds == 0 && !first.MinInclusive))
                return OperationResult.Fail($"{dimensionCode} / {ageGroup} 区间必须从 0 秒开始覆盖。\n");

            for (var i = 1; i < ordered.Count; i++)
            {
                var prev = ordered[i - 1];
                var current = ordered[i];

                if (!prev.MaxSeconds.HasValue)
                    return OperationResult.Fail($"{dimensionCode} / {ageGroup} 存在无上界区间后仍定义后续区间。\n");

                // For example, a range ending at 10 followed by one starting at 12 leaves 10 to 12
                // uncovered.
                if (prev.MaxSeconds.Value < current.MinSeconds)
                    return OperationResult.Fail($"{dimensionCode} / {ageGroup} 区间存在空档（{prev.MaxSeconds.Value} 到 {current.MinSeconds}）。\n");

                // [0,10) followed by (10,20) leaves the value 10 in neither range; if both ends
                // were inclusive, the overlap check above would already have failed.
                if (prev.MaxSeconds.Value == current.MinSeconds && !prev.MaxInclusive && !current.MinInclusive)
                    return OperationResult.Fail($"{dimensionCode} / {ageGroup} 区间边界存在空档，请至少一侧包含边界值。\n");
            }

            var last = ordered[ordered.Count - 1];
            // The highest-starting range must have no upper bound, so arbitrarily long times still
            // get a score.
            if (last.MaxSeconds.HasValue)
                return OperationResult.Fail($"{dimensionCode} / {ageGroup} 最高档分值区间必须覆盖到无上限（MaxSeconds 为空）。\n");

            return OperationResult.Ok("操作成功");
        }

        /// <summary>
        /// Returns false only when one range ends before the other starts, or when they meet at one
        /// point that is not included on both sides. For example, [0,10] and [10,20) overlap at 10,
        /// while [0,10) and [10,20) do not.
        /// </summary>
        private static bool IsOverlap(PostureScoreRuleTimed a, PostureScoreRuleTimed b)
        {
            var aMax = a.MaxSeconds;
            var bMax = b.MaxSeconds;

            if (aMax.HasValue)
            {
                if (aMax.Value < b.MinSeconds) return false;
                if (aMax.Value == b.MinSeconds) return a.MaxInclusive && b.MinInclusive;
            }

            if (bMax.HasValue)
            {
                if (bMax.Value < a.MinSeconds) return false;
                if (bMax.Value == a.MinSeconds) return b.MaxInclusive && a.MinInclusive;
            }

            // Reached when neither range ends before the other begins, which includes two
            // unbounded ranges.
            return true;
        }

        private static OperationResult CheckAdmin(CurrentUserContext currentUser)
        {
            // A null user is treated the same as a user who is not a super administrator.
            if (currentUser == null || !currentUser.IsSuperAdmin)
                return OperationResult.Fail("仅超级管理员可管理姿势评估模板。");
            return OperationResult.Ok("操作成功");
        }

        // ── IEP 触发项文本管理 ─────────────────────────────────────

        public OperationResult<List<PostureIepTriggerTemplate>> GetIepTriggers(
            CurrentUserContext currentUser, int versionNo)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return OperationResult<List<PostureIepTriggerTemplate>>.Fail(authCheck.Message);
            return OperationResult<List<PostureIepTriggerTemplate>>.Ok(_repository.GetIepTriggers(versionNo), "操作成功");
        }

        public OperationResult SaveIepTrigger(
            CurrentUserContext currentUser, int versionNo, string triggerKey, string iepText)
        {
            var authCheck = CheckAdmin(currentUser);
            if (!authCheck.Success) return authCheck;

            if (versionNo <= 0 || string.IsNullOrWhiteSpace(triggerKey))
                return OperationResult.Fail("参数无效。");

            // Unlike dimension codes, the trigger key is only trimmed, with its case kept.
            _repository.UpdateIepTriggerText(versionNo, triggerKey.Trim(), iepText ?? string.Empty);
            PostureAssessmentService.InvalidateTemplateCache();
            return OperationResult.Ok("保存成功。");
        }
    }
}
