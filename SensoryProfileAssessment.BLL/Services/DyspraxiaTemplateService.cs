/*
 * Manages versioned templates for the praxis assessment. It lists versions, the active version,
 * and a version's dimensions, evaluation methods and score rules; copies a version into a new one;
 * edits method and rule texts; and validates completeness before publishing. Every public
 * operation except ValidateVersion first requires a super admin and then a ready schema, and
 * reports failure through OperationResult rather than exceptions. Write operations clear
 * DyspraxiaAssessmentService's template cache so later assessments read the changed templates. A
 * version is complete only with dimensions M1–M5, each having an evaluation method for all three
 * age groups and rule text for scores 1, 3 and 5, which is 15 methods and 45 rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    public class DyspraxiaTemplateService
    {
        /// <summary>
        /// Each service instance builds its own repository.
        /// </summary>
        private readonly DyspraxiaTemplateRepository _repository = new DyspraxiaTemplateRepository();
        /// <summary>
        /// The codes, age groups and scores that ValidateVersion requires and UpdateScoreRule
        /// allows.
        /// </summary>
        private static readonly string[] FixedDimensions = { "M1", "M2", "M3", "M4", "M5" };
        private static readonly string[] FixedAgeGroups = { "3-4", "5-6", "7+" };
        private static readonly int[] FixedScores = { 1, 3, 5 };

        /// <summary>
        /// Returns every stored version number after the permission and schema checks.
        /// </summary>
        public OperationResult<List<int>> GetVersions(CurrentUserContext currentUser)
        {
            var permission = CheckAdmin(currentUser);
            if (!permission.Success) return OperationResult<List<int>>.Fail(permission.Message);
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return OperationResult<List<int>>.Fail(schemaCheck.Message);
            return OperationResult<List<int>>.Ok(_repository.GetAllVersions(), "");
        }

        /// <summary>
        /// Returns the number of the version currently in use.
        /// </summary>
        public OperationResult<int> GetActiveVersion(CurrentUserContext currentUser)
        {
            var permission = CheckAdmin(currentUser);
            if (!permission.Success) return OperationResult<int>.Fail(permission.Message);
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return OperationResult<int>.Fail(schemaCheck.Message);
            return OperationResult<int>.Ok(_repository.GetActiveVersionNo(), "");
        }

        /// <summary>
        /// Returns that version's dimension rows as stored, without checking that the version
        /// exists.
        /// </summary>
        public OperationResult<List<DyspraxiaDimensionTemplate>> GetDimensions(CurrentUserContext currentUser, int versionNo)
        {
            var permission = CheckAdmin(currentUser);
            if (!permission.Success) return OperationResult<List<DyspraxiaDimensionTemplate>>.Fail(permission.Message);
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return OperationResult<List<DyspraxiaDimensionTemplate>>.Fail(schemaCheck.Message);
            return OperationResult<List<DyspraxiaDimensionTemplate>>.Ok(_repository.GetDimensions(versionNo), "操作成功");
        }

        public OperationResult<List<DyspraxiaEvalMethodTemplate>> GetEvalMethods(CurrentUserContext currentUser, int versionNo)
        {
            var permission = CheckAdmin(currentUser);
            if (!permission.Success) return OperationResult<List<DyspraxiaEvalMethodTemplate>>.Fail(permission.Message);
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return OperationResult<List<DyspraxiaEvalMethodTemplate>>.Fail(schemaCheck.Message);
            return OperationResult<List<DyspraxiaEvalMethodTemplate>>.Ok(_repository.GetEvalMethods(versionNo), "操作成功");
        }

        public OperationResult<List<DyspraxiaScoreRuleTemplate>> GetScoreRules(CurrentUserContext currentUser, int versionNo)
        {
            var permission = CheckAdmin(currentUser);
            if (!permission.Success) return OperationResult<List<DyspraxiaScoreRuleTemplate>>.Fail(permission.Message);
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return OperationResult<List<DyspraxiaScoreRuleTemplate>>.Fail(schemaCheck.Message);
            return OperationResult<List<DyspraxiaScoreRuleTemplate>>.Ok(_repository.GetScoreRules(versionNo), "操作成功");
        }

        /// <summary>
        /// The source version must be positive. The repository returns the new number, and zero or
        /// less means the copy failed. The cache is cleared only after a successful copy.
        /// </summary>
        public OperationResult<int> CreateNewVersion(CurrentUserContext currentUser, int sourceVersionNo)
        {
            var permission = CheckAdmin(currentUser);
            if (!permission.Success) return OperationResult<int>.Fail(permission.Message);
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return OperationResult<int>.Fail(schemaCheck.Message);

            if (sourceVersionNo <= 0)
            {
                return OperationResult<int>.Fail("请选择有效的源版本。");
            }

            var newVersionNo = _repository.CreateNewVersionFrom(sourceVersionNo);
            if (newVersionNo > 0) DyspraxiaAssessmentService.InvalidateTemplateCache();
            if (newVersionNo <= 0)
            {
                return OperationResult<int>.Fail("创建新版本失败。");
            }
            return OperationResult<int>.Ok(newVersionNo, "");
        }

        /// <summary>
        /// Runs the full completeness check first, so this method never publishes a version that
        /// fails ValidateVersion. The cache is cleared after publishing.
        /// </summary>
        public OperationResult PublishVersion(CurrentUserContext currentUser, int versionNo)
        {
            var permission = CheckAdmin(currentUser);
            if (!permission.Success) return permission;
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return schemaCheck;

            var validation = ValidateVersion(versionNo);
            if (!validation.Success)
            {
                return validation;
            }

            _repository.PublishVersion(versionNo);
            DyspraxiaAssessmentService.InvalidateTemplateCache();
            return OperationResult.Ok("模板版本已发布。");
        }

        /// <summary>
        /// The dimension code is trimmed and upper-cased (" m2 " becomes "M2") and the age group is
        /// trimmed. A null method is stored as an empty string, which ValidateVersion later treats
        /// as missing.
        /// </summary>
        public OperationResult UpdateEvalMethod(CurrentUserContext currentUser, int versionNo, string dimensionCode, string ageGroup, string evalMethod)
        {
            var permission = CheckAdmin(currentUser);
            if (!permission.Success) return permission;
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return schemaCheck;

            if (versionNo <= 0 || string.IsNullOrWhiteSpace(dimensionCode) || string.IsNullOrWhiteSpace(ageGroup))
            {
                return OperationResult.Fail("参数无效。");
            }

            _repository.UpdateEvalMethod(
                versionNo,
                dimensionCode.Trim().ToUpperInvariant(),
                ageGroup.Trim(),
                evalMethod ?? string.Empty);
            DyspraxiaAssessmentService.InvalidateTemplateCache();
            return OperationResult.Ok("保存成功。");
        }

        /// <summary>
        /// Besides the shared parameter check, the score must be 1, 3 or 5, so a value such as 2 is
        /// rejected before any write.
        /// </summary>
        public OperationResult UpdateScoreRule(CurrentUserContext currentUser, int versionNo, string dimensionCode, string ageGroup, int scoreValue, string ruleText)
        {
            var permission = CheckAdmin(currentUser);
            if (!permission.Success) return permission;
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return schemaCheck;

            if (versionNo <= 0 || string.IsNullOrWhiteSpace(dimensionCode) || string.IsNullOrWhiteSpace(ageGroup))
            {
                return OperationResult.Fail("参数无效。");
            }
            if (!FixedScores.Contains(scoreValue))
            {
                return OperationResult.Fail("分值无效，只允许 1/3/5。");
            }

            _repository.UpdateScoreRule(
                versionNo,
                dimensionCode.Trim().ToUpperInvariant(),
                ageGroup.Trim(),
                scoreValue,
                ruleText ?? string.Empty);
            DyspraxiaAssessmentService.InvalidateTemplateCache();
            return OperationResult.Ok("保存成功。");
        }

        /// <summary>
        /// Performs no permission check of its own. It returns the first problem found: an invalid
        /// number, then the dimension count, then missing codes, then each dimension and age
        /// group's method and its three rules.
        /// </summary>
        public OperationResult ValidateVersion(int versionNo)
        {
            var schemaCheck = CheckSchemaReady();
            if (!schemaCheck.Success) return schemaCheck;
            if (versionNo <= 0)
            {
                return OperationResult.Fail("版本号无效。");
            }

            var dimensions = _repository.GetDimensions(versionNo);
            var evalMethods = _repository.GetEvalMethods(versionNo);
            var rules = _repository.GetScoreRules(versionNo);

            // An exact count of five. For example, M1, M1, M2, M3, M4 passes this count but fails
            // the next loop with "missing dimension M5".
            if (dimensions.Count != 5)
            {
                return OperationResult.Fail("模板版本维度数量不完整（应为5个）。");
            }

            // Codes are compared case-insensitively, so "m1" satisfies M1.
            var dimensionCodes = dimensions.Select(d => d.DimensionCode).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var code in FixedDimensions)
            {
                if (!dimensionCodes.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)))
                {
                    return OperationResult.Fail($"缺少维度：{code}。");
                }
            }

            foreach (var code in FixedDimensions)
            {
                foreach (var age in FixedAgeGroups)
                {
                    // Only the first matching row is inspected. A whitespace-only method counts as
                    // missing.
                    var eval = evalMethods.FirstOrDefault(m =>
                        string.Equals(m.DimensionCode, code, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(m.AgeGroup, age, StringComparison.OrdinalIgnoreCase));
                    if (eval == null || string.IsNullOrWhiteSpace(eval.EvalMethod))
                    {
                        return OperationResult.Fail($"{code} / {age} 缺少评估方法。");
                    }

                    // Collects every rule row for this dimension and age group, so each of the
                    // three scores can be looked up in it.
                    var ruleSet = rules.Where(r =>
                        string.Equals(r.DimensionCode, code, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(r.AgeGroup, age, StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var score in FixedScores)
                    {
                        // As with methods, the first row with this score decides, and blank rule
                        // text fails.
                        var row = ruleSet.FirstOrDefault(r => r.ScoreValue == score);
                        if (row == null || string.IsNullOrWhiteSpace(row.RuleText))
                        {
                            return OperationResult.Fail($"{code} / {age} 缺少 {score} 分评分标准。");
                        }
                    }
                }
            }

            return OperationResult.Ok("操作成功");
        }

        /// <summary>
        /// Fails for a null user and for any user without the super-admin flag.
        /// </summary>
        private static OperationResult CheckAdmin(CurrentUserContext currentUser)
        {
            if (currentUser == null || !currentUser.IsSuperAdmin)
            {
                return OperationResult.Fail("仅超级管理员可管理动作运用评估模板。");
            }
            return OperationResult.Ok("操作成功");
        }

        /// <summary>
        /// Asks the repository whether the template tables exist. Failure tells the user which
        /// database script to run.
        /// </summary>
        private OperationResult CheckSchemaReady()
        {
            if (!_repository.IsSchemaReady())
            {
                return OperationResult.Fail("动作运用模板数据表不存在，请先执行 db/19_dyspraxia_template_management.sql 后再打开本页面。");
            }
            return OperationResult.Ok("操作成功");
        }
    }
}
