/*
 * Maintains intervention templates, and every operation is limited to super admins. A template
 * belongs to a key made of assessment type, severity level, age group and dimension code, and
 * carries a version number within that key. Before an active template is inserted or updated,
 * DeactivateKey is called for its key, so the write comes after the key's existing templates are
 * deactivated. Save normalizes the text and then validates it. Lookups by id take GetList with an
 * empty type and search the result for the matching TemplateId.
 */
namespace SensoryProfileAssessment.BLL.Services
{
    using System.Collections.Generic;
    using System.Linq;
    using SensoryProfileAssessment.DAL.Repositories;
    using SensoryProfileAssessment.Model.Entities;

    /// <summary>
    /// 干预模板维护服务。
    /// </summary>
    public class InterventionTemplateService
    {
        private readonly InterventionTemplateRepository _repository = new InterventionTemplateRepository();

        /// <summary>
        /// 获取模板列表。
        /// </summary>
        public OperationResult<List<InterventionTemplate>> GetList(CurrentUserContext currentUser, string assessmentType)
        {
            if (!CanManage(currentUser))
            {
                return OperationResult<List<InterventionTemplate>>.Fail("仅超级管理员可管理模板。");
            }

            return OperationResult<List<InterventionTemplate>>.Ok(_repository.GetList(assessmentType));
        }

        /// <summary>
        /// 保存模板；模板行编号小于等于 0 时新增。
        /// </summary>
        public OperationResult<long> Save(CurrentUserContext currentUser, InterventionTemplate template)
        {
            if (!CanManage(currentUser))
            {
                return OperationResult<long>.Fail("仅超级管理员可管理模板。");
            }

            // Normalization runs before validation because IsNullOrWhiteSpace does not treat
            // zero-width characters as whitespace. A title made only of zero-width spaces becomes
            // empty and is then rejected.
            if (template != null)
            {
                NormalizeTemplate(template);
            }

            // A null template fails here, which is what makes the dereferences below safe.
            string validation = ValidateTemplate(template);
            if (!string.IsNullOrWhiteSpace(validation))
            {
                return OperationResult<long>.Fail(validation);
            }

            if (template.TemplateId <= 0)
            {
                // A version of zero or below is replaced by the repository's next number for the
                // key, while a positive caller-supplied version is kept.
                if (template.VersionNo <= 0)
                {
                    template.VersionNo = _repository.GetNextVersionNo(template.AssessmentType, template.SeverityLevel, template.AgeGroup, template.DimensionCode);
                }

                // Deactivation happens before the insert so the new row is not caught by it.
                // Inserting an inactive template leaves the key's other templates untouched.
                if (template.IsActive)
                {
                    _repository.DeactivateKey(template.AssessmentType, template.SeverityLevel, template.AgeGroup, template.DimensionCode);
                }

                return OperationResult<long>.Ok(_repository.Insert(template), "模板已创建。");
            }

            // Update keeps the stored key, so the stored record's key is the one deactivated.
            InterventionTemplate stored = _repository.GetList(string.Empty).FirstOrDefault(t => t.TemplateId == template.TemplateId);
            // If the stored record is not found, nothing is deactivated but the update is still
            // attempted.
            if (template.IsActive && stored != null)
            {
                _repository.DeactivateKey(stored.AssessmentType, stored.SeverityLevel, stored.AgeGroup, stored.DimensionCode);
            }

            // Zero affected rows is reported as failure.
            if (_repository.Update(template) <= 0)
            {
                return OperationResult<long>.Fail("模板更新失败。");
            }

            return OperationResult<long>.Ok(template.TemplateId, "模板已更新。");
        }

        /// <summary>
        /// 创建新版本（内容可独立调整并回溯）。
        /// </summary>
        public OperationResult<long> CreateNewVersion(CurrentUserContext currentUser, long sourceTemplateId)
        {
            if (!CanManage(currentUser))
            {
                return OperationResult<long>.Fail("仅超级管理员可管理模板。");
            }

            // An id that matches nothing, including zero or a negative id, yields the "source not
            // found" failure.
            InterventionTemplate source = _repository.GetList(string.Empty)
                .FirstOrDefault(t => t.TemplateId == sourceTemplateId);
            if (source == null)
            {
                return OperationResult<long>.Fail("源模板不存在。");
            }

            // The next number is taken before deactivating. The source row stays in place but is
            // deactivated, and the copy becomes the only newly activated template for the key.
            int nextVersion = _repository.GetNextVersionNo(source.AssessmentType, source.SeverityLevel, source.AgeGroup, source.DimensionCode);
            _repository.DeactivateKey(source.AssessmentType, source.SeverityLevel, source.AgeGroup, source.DimensionCode);
            // Key, title and content are copied unchanged, and TemplateId is left unset so Insert
            // creates a new row.
            InterventionTemplate next = new InterventionTemplate
            {
                AssessmentType = source.AssessmentType,
                SeverityLevel = source.SeverityLevel,
                AgeGroup = source.AgeGroup,
                DimensionCode = source.DimensionCode,
                TemplateTitle = source.TemplateTitle,
                TemplateContent = source.TemplateContent,
                VersionNo = nextVersion,
                IsActive = true
            };

            return OperationResult<long>.Ok(_repository.Insert(next), "新版本已创建并启用。");
        }

        private static bool CanManage(CurrentUserContext currentUser)
        {
            // A null context counts as not permitted.
            return currentUser != null && currentUser.IsSuperAdmin;
        }

        private static void NormalizeTemplate(InterventionTemplate template)
        {
            template.TemplateTitle = NormalizeTemplateText(template.TemplateTitle);
            template.TemplateContent = NormalizeTemplateText(template.TemplateContent);
        }

        /// <summary>
        /// 清理常见不可见字符（例如零宽空格、BOM），避免“看起来是空”导致拦截。
        /// </summary>
        public static string NormalizeTemplateText(string text)
        {
            // Null or empty text is returned as is, so validation still sees and rejects it.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Zero-width characters and the BOM are removed, while no-break, full-width spaces and
            // tabs become ordinary spaces. The text is not trimmed here, since validation uses
            // whitespace checks.
            return text
                .Replace("\uFEFF", string.Empty) // BOM
                .Replace("\u200B", string.Empty) // zero width space
                .Replace("\u200C", string.Empty) // zero width non-joiner
                .Replace("\u200D", string.Empty) // zero width joiner
                .Replace("\u00A0", " ")          // no-break space
                .Replace("\u3000", " ")          // full-width space
                .Replace("\t", "    ");           // tab to four spaces
        }

        /// <summary>
        /// Returns the first failing rule's message in a fixed order, or null when all pass.
        /// AgeGroup is not required by these checks.
        /// </summary>
        private static string ValidateTemplate(InterventionTemplate template)
        {
            if (template == null)
            {
                return "模板数据不能为空。";
            }

            if (string.IsNullOrWhiteSpace(template.AssessmentType))
            {
                return "评估类型不能为空。";
            }

            if (string.IsNullOrWhiteSpace(template.SeverityLevel))
            {
                return "严重等级不能为空。";
            }

            if (string.IsNullOrWhiteSpace(template.DimensionCode))
            {
                return "维度编码不能为空。";
            }

            if (string.IsNullOrWhiteSpace(template.TemplateTitle))
            {
                return "模板标题不能为空。";
            }

            if (string.IsNullOrWhiteSpace(template.TemplateContent))
            {
                return "模板内容不能为空。";
            }

            return null;
        }
    }
}
