/*
 * Guards question management for three question banks (alertness, regulation, discrimination)
 * behind a super-admin check, and hands listing, editing, new-version creation and version
 * publishing to one repository per bank. Each public method calls CheckAdmin first and returns its
 * failure message, in the method's own result type, before any repository is touched. The publish
 * and validate methods load every question in the bank, take the codes of all rows and of the
 * requested version, and run the shared ValidateVersionIntegrity. Publishing reaches the
 * repository's PublishVersionByVersionNo only when that check passes. Discrimination rows are
 * matched by ItemCode and the other two banks by QuestionCode.
 */
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using System.Collections.Generic;
using System.Linq;

namespace SensoryProfileAssessment.BLL.Services
{
    public class SensoryQuestionnaireService
    {
        /// <summary>
        /// Each service instance builds its own three repositories when its fields are initialized,
        /// so repository instances are neither shared with nor supplied by callers.
        /// </summary>
        private readonly AlertnessAssessmentRepository _alertness = new AlertnessAssessmentRepository();
        private readonly SensoryRegulationAssessmentRepository _regulation = new SensoryRegulationAssessmentRepository();
        private readonly SensoryDiscriminationAssessmentRepository _discrimination = new SensoryDiscriminationAssessmentRepository();

        /// <summary>
        /// Fails when the user is missing or is not a super admin. The Ok result only signals a
        /// pass: callers read Success, and on failure pass Message on.
        /// </summary>
        private static OperationResult CheckAdmin(CurrentUserContext currentUser)
        {
            if (currentUser == null || !currentUser.IsSuperAdmin)
                return OperationResult.Fail("仅超级管理员可进行问卷题目管理。");
            return OperationResult.Ok("操作成功");
        }

        // ══════ 警觉度 ══════════════════════════════════════════════════════
        public OperationResult<List<AlertnessQuestion>> GetAlertnessQuestions(CurrentUserContext currentUser)
        {
            var chk = CheckAdmin(currentUser);
            // The failure is rebuilt as OperationResult<T> because the generic result is a
            // different type from the plain one; only the message carries over.
            if (!chk.Success) return OperationResult<List<AlertnessQuestion>>.Fail(chk.Message);
            return OperationResult<List<AlertnessQuestion>>.Ok(_alertness.GetAllQuestionsForManagement());
        }

        public OperationResult UpdateAlertnessQuestion(CurrentUserContext currentUser, int id, string content, int sortOrder)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return chk;
            // Whitespace-only content is rejected before the repository is reached, and content is
            // trimmed on save. The id and sortOrder go through without range checks.
            if (string.IsNullOrWhiteSpace(content)) return OperationResult.Fail("题目内容不能为空。");
            _alertness.UpdateQuestion(id, content.Trim(), sortOrder);
            return OperationResult.Ok("已保存。");
        }

        public OperationResult<int> CreateAlertnessNewVersion(CurrentUserContext currentUser, int id)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return OperationResult<int>.Fail(chk.Message);
            // The int returned by the repository's CreateNewVersion becomes the result data, and
            // the success message is fixed text.
            return OperationResult<int>.Ok(_alertness.CreateNewVersion(id), "新版本已创建，旧版本已停用。");
        }

        public OperationResult PublishAlertnessVersion(CurrentUserContext currentUser, int versionNo)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return chk;
            // Codes from every version form the expected set, so a version can publish only if it
            // holds every code that appears in any version of this bank. Example: if v1 has A,B
            // and v2 has A,B,C, publishing v1 fails and reports C missing.
            var all = _alertness.GetAllQuestionsForManagement();
            var valid = ValidateVersionIntegrity(
                all.Select(x => x.QuestionCode),
                all.Where(x => x.VersionNo == versionNo).Select(x => x.QuestionCode));
            if (!valid.Success) return valid;
            _alertness.PublishVersionByVersionNo(versionNo);
            return OperationResult.Ok("已切换为当前活跃版本。");
        }

        public OperationResult ValidateAlertnessVersion(CurrentUserContext currentUser, int versionNo)
        {
            // Runs the same integrity check as PublishAlertnessVersion but writes nothing, so a
            // version can be checked before it is published.
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return chk;
            var all = _alertness.GetAllQuestionsForManagement();
            var valid = ValidateVersionIntegrity(
                all.Select(x => x.QuestionCode),
                all.Where(x => x.VersionNo == versionNo).Select(x => x.QuestionCode));
            if (!valid.Success) return valid;
            return OperationResult.Ok("版本校验通过，可发布。");
        }

        // ══════ 调节 ══════════════════════════════════════════════════════
        public OperationResult<List<SensoryRegulationQuestion>> GetRegulationQuestions(CurrentUserContext currentUser)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return OperationResult<List<SensoryRegulationQuestion>>.Fail(chk.Message);
            return OperationResult<List<SensoryRegulationQuestion>>.Ok(_regulation.GetAllQuestionsForManagement());
        }

        public OperationResult UpdateRegulationQuestion(CurrentUserContext currentUser, int questionId, string content, string evalAngle, int sortOrder)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return chk;
            if (string.IsNullOrWhiteSpace(content)) return OperationResult.Fail("题目内容不能为空。");
            // evalAngle may be null: ?.Trim passes null through instead of throwing, whereas
            // content must be non-blank.
            _regulation.UpdateQuestion(questionId, content.Trim(), evalAngle?.Trim(), sortOrder);
            return OperationResult.Ok("已保存。");
        }

        public OperationResult<int> CreateRegulationNewVersion(CurrentUserContext currentUser, int questionId)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return OperationResult<int>.Fail(chk.Message);
            return OperationResult<int>.Ok(_regulation.CreateNewVersion(questionId), "新版本已创建，旧版本已停用。");
        }

        public OperationResult PublishRegulationVersion(CurrentUserContext currentUser, int versionNo)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return chk;
            // Same completeness rule as the alertness publish, applied to regulation QuestionCode
            // values.
            var all = _regulation.GetAllQuestionsForManagement();
            var valid = ValidateVersionIntegrity(
                all.Select(x => x.QuestionCode),
                all.Where(x => x.VersionNo == versionNo).Select(x => x.QuestionCode));
            if (!valid.Success) return valid;
            _regulation.PublishVersionByVersionNo(versionNo);
            return OperationResult.Ok("已切换为当前活跃版本。");
        }

        public OperationResult ValidateRegulationVersion(CurrentUserContext currentUser, int versionNo)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return chk;
            var all = _regulation.GetAllQuestionsForManagement();
            var valid = ValidateVersionIntegrity(
                all.Select(x => x.QuestionCode),
                all.Where(x => x.VersionNo == versionNo).Select(x => x.QuestionCode));
            if (!valid.Success) return valid;
            return OperationResult.Ok("版本校验通过，可发布。");
        }

        // ══════ 感知辨别 ══════════════════════════════════════════════════════
        public OperationResult<List<SensoryDiscriminationQuestion>> GetDiscriminationQuestions(CurrentUserContext currentUser)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return OperationResult<List<SensoryDiscriminationQuestion>>.Fail(chk.Message);
            return OperationResult<List<SensoryDiscriminationQuestion>>.Ok(_discrimination.GetAllQuestionsForManagement());
        }

        public OperationResult UpdateDiscriminationQuestion(CurrentUserContext currentUser, int questionId, string content, string itemName, int sortOrder)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return chk;
            if (string.IsNullOrWhiteSpace(content)) return OperationResult.Fail("题目内容不能为空。");
            // itemName may be null and is passed through as null; only content is required.
            _discrimination.UpdateQuestion(questionId, content.Trim(), itemName?.Trim(), sortOrder);
            return OperationResult.Ok("已保存。");
        }

        public OperationResult<int> CreateDiscriminationNewVersion(CurrentUserContext currentUser, int questionId)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return OperationResult<int>.Fail(chk.Message);
            return OperationResult<int>.Ok(_discrimination.CreateNewVersion(questionId), "新版本已创建，旧版本已停用。");
        }

        public OperationResult PublishDiscriminationVersion(CurrentUserContext currentUser, int versionNo)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return chk;
            var all = _discrimination.GetAllQuestionsForManagement();
            // Discrimination versions are compared by ItemCode, not QuestionCode, so a blank
            // ItemCode is dropped from both sets even if the row has content.
            var valid = ValidateVersionIntegrity(
                all.Select(x => x.ItemCode),
                all.Where(x => x.VersionNo == versionNo).Select(x => x.ItemCode));
            if (!valid.Success) return valid;
            _discrimination.PublishVersionByVersionNo(versionNo);
            return OperationResult.Ok("已切换为当前活跃版本。");
        }

        public OperationResult ValidateDiscriminationVersion(CurrentUserContext currentUser, int versionNo)
        {
            var chk = CheckAdmin(currentUser);
            if (!chk.Success) return chk;
            var all = _discrimination.GetAllQuestionsForManagement();
            var valid = ValidateVersionIntegrity(
                all.Select(x => x.ItemCode),
                all.Where(x => x.VersionNo == versionNo).Select(x => x.ItemCode));
            if (!valid.Success) return valid;
            return OperationResult.Ok("版本校验通过，可发布。");
        }

        // ══════ 公共校验 ══════════════════════════════════════════════════════
        private static OperationResult ValidateVersionIntegrity(
            IEnumerable<string> allCodes, IEnumerable<string> versionCodes)
        {
            // Blank codes are dropped, and the rest are trimmed and upper-cased with the invariant
            // culture, so " a1" and "A1" count as one code. The expected set is deduplicated and
            // sorted, which keeps the missing-code message in order.
            var allNorm = (allCodes ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToUpperInvariant())
                .Distinct().OrderBy(x => x).ToList();

            // Duplicates are kept here on purpose so the duplicate check below can see them.
            var verNorm = (versionCodes ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToUpperInvariant())
                .ToList();

            // A version number with no rows, or with only blank codes, fails here. If the bank has
            // no codes at all, this check also rejects every version.
            if (!verNorm.Any()) return OperationResult.Fail("该版本没有题目，无法发布。请选择其他版本。");

            // Any normalized code that appears more than once is reported, sorted. Example: "b2",
            // "B2 " and "A1" give dupes = [B2].
            var dupes = verNorm.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).OrderBy(x => x).ToList();
            if (dupes.Any()) return OperationResult.Fail("该版本存在重复题目编码，无法发布：" + string.Join(", ", dupes));

            var verSet = verNorm.Distinct().ToList();
            // Only missing codes are checked. Version codes are a subset of all codes, so extras
            // cannot occur. Example: allNorm [A1,A2,A3] and verSet [A1,A3] give missing = [A2].
            var missing = allNorm.Except(verSet).ToList();
            if (missing.Any()) return OperationResult.Fail("该版本题目不完整，缺少编码：" + string.Join(", ", missing));

            // Reached only when the version is non-empty, has no duplicates and covers every known
            // code.
            return OperationResult.Ok("操作成功");
        }
    }
}
