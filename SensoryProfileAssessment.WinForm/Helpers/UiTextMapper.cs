/*
 * Turns the enums and status strings used by the model into Chinese display labels, and builds
 * option lists that pair each value with its label. Each option list has a matching text method
 * that repeats the same labels. Change a label in both places or the lists and the lookups will
 * disagree. The string-keyed lookups differ in how they match input: some trim and ignore case,
 * others need an exact match.
 */
using System;
using System.Collections.Generic;
using SensoryProfileAssessment.Model.Enums;

namespace SensoryProfileAssessment.WinForm.Helpers
{
    public static class UiTextMapper
    {
        /// <summary>
        /// Returns a new list on every call, so a caller can sort or change it without affecting
        /// other callers; the same holds for every option method here.
        /// </summary>
        public static List<EnumOption<UserRole>> GetRoleOptions()
        {
            return new List<EnumOption<UserRole>>
            {
                new EnumOption<UserRole>(UserRole.SuperAdmin, "超级管理员"),
                new EnumOption<UserRole>(UserRole.OrgAdmin, "机构管理员"),
                new EnumOption<UserRole>(UserRole.Assessor, "评估人员")
            };
        }

        public static List<EnumOption<RecordStatus>> GetStatusOptions()
        {
            return new List<EnumOption<RecordStatus>>
            {
                new EnumOption<RecordStatus>(RecordStatus.Enabled, "启用"),
                new EnumOption<RecordStatus>(RecordStatus.Disabled, "停用")
            };
        }

        public static List<EnumOption<Gender>> GetGenderOptions()
        {
            return new List<EnumOption<Gender>>
            {
                new EnumOption<Gender>(Gender.Male, "男"),
                new EnumOption<Gender>(Gender.Female, "女")
            };
        }

        public static List<EnumOption<ChildCategory>> GetChildCategoryOptions()
        {
            return new List<EnumOption<ChildCategory>>
            {
                new EnumOption<ChildCategory>(ChildCategory.Autism, "孤独症"),
                new EnumOption<ChildCategory>(ChildCategory.Intelligence, "智力障碍"),
                new EnumOption<ChildCategory>(ChildCategory.Hearing, "听觉障碍"),
                new EnumOption<ChildCategory>(ChildCategory.LanguageDelay, "语言发育迟缓"),
                new EnumOption<ChildCategory>(ChildCategory.LearningDisability, "学习障碍"),
                new EnumOption<ChildCategory>(ChildCategory.SensoryDisorder, "感觉统合失调"),
                new EnumOption<ChildCategory>(ChildCategory.Other, "其他")
            };
        }

        /// <summary>
        /// Any value other than the two admin roles falls to the assessor label, including an
        /// integer cast to UserRole that has no named member.
        /// </summary>
        public static string GetRoleText(UserRole value)
        {
            switch (value)
            {
                case UserRole.SuperAdmin:
                    return "超级管理员";
                case UserRole.OrgAdmin:
                    return "机构管理员";
                default:
                    return "评估人员";
            }
        }

        public static string GetStatusText(RecordStatus value)
        {
            // Only Enabled maps to the enabled label; every other value, named or not, shows as
            // disabled.
            return value == RecordStatus.Enabled ? "启用" : "停用";
        }

        public static string GetGenderText(Gender value)
        {
            // Only Female maps to the female label; any other value shows as male.
            return value == Gender.Female ? "女" : "男";
        }

        public static string GetChildCategoryText(ChildCategory value)
        {
            switch (value)
            {
                case ChildCategory.Autism:
                    return "孤独症";
                case ChildCategory.Intelligence:
                    return "智力障碍";
                case ChildCategory.Hearing:
                    return "听觉障碍";
                case ChildCategory.LanguageDelay:
                    return "语言发育迟缓";
                case ChildCategory.LearningDisability:
                    return "学习障碍";
                case ChildCategory.SensoryDisorder:
                    return "感觉统合失调";
                // Values with no case of their own, including undefined casts, show under the same
                // label as ChildCategory.Other.
                default:
                    return "其他";
            }
        }

        public static string GetYesNoText(bool value)
        {
            return value ? "是" : "否";
        }

        public static List<EnumOption<EvalType>> GetEvalTypeOptions()
        {
            return new List<EnumOption<EvalType>>
            {
                new EnumOption<EvalType>(EvalType.AlertnessAssessment, "警醒度评估"),
                new EnumOption<EvalType>(EvalType.RegulationDisorderAssessment, "调节障碍评估"),
                new EnumOption<EvalType>(EvalType.DiscriminationDisorderAssessment, "区辨障碍评估"),
                new EnumOption<EvalType>(EvalType.PostureDisorderAssessment, "姿势障碍评估"),
                new EnumOption<EvalType>(EvalType.PraxisDisorderAssessment, "动作运用障碍评估")
            };
        }

        public static string GetEvalTypeText(EvalType value)
        {
            switch (value)
            {
                case EvalType.AlertnessAssessment:
                    return "警醒度评估";
                case EvalType.RegulationDisorderAssessment:
                    return "调节障碍评估";
                case EvalType.DiscriminationDisorderAssessment:
                    return "区辨障碍评估";
                case EvalType.PostureDisorderAssessment:
                    return "姿势障碍评估";
                case EvalType.PraxisDisorderAssessment:
                    return "动作运用障碍评估";
                default:
                    // Values with no label fall back to the enum's own ToString, so an undefined
                    // cast such as (EvalType)9 shows as "9".
                    return value.ToString();
            }
        }

        public static string GetInputSourceText(string value)
        {
            // Null is treated as empty, then the value is trimmed and upper-cased, so " web " and
            // "WebForm" both match; anything unmatched, including null, gets the not-filled label.
            switch ((value ?? string.Empty).Trim().ToUpperInvariant())
            {
                // Two stored spellings share one label, so both show as the same Web admin source.
                case "WEBFORM":
                case "WEB":
                    return "管理端(Web)";
                case "WINFORM":
                    return "管理端(Win)";
                case "PARENT":
                    return "家长端";
                default:
                    return "未填写";
            }
        }

        public static string GetEntryStatusText(string value)
        {
            // Matching works the same way as for input source: null, blank or unknown status all
            // show the not-entered label.
            switch ((value ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "DRAFT":
                    return "草稿";
                case "PENDING_PARENT":
                    return "待家长填写";
                case "SUBMITTED":
                    return "已提交";
                default:
                    return "未录入";
            }
        }

        public static string GetQrActionText(string entryStatus)
        {
            // The compare trims and ignores case, so " submitted " counts as submitted and gets
            // the refill-and-generate label, while all other states, null included, get the plain
            // generate label.
            return string.Equals((entryStatus ?? string.Empty).Trim(), "SUBMITTED", StringComparison.OrdinalIgnoreCase)
                ? "重填并生成二维码"
                : "生成二维码";
        }

        public static List<EnumOption<string>> GetAssessmentTypeOptions()
        {
            // The first entry has an empty string as its value and the "all" label, so a list
            // built from this starts with an entry that holds no type key.
            return new List<EnumOption<string>>
            {
                new EnumOption<string>(string.Empty, "全部"),
                new EnumOption<string>("Dyspraxia", "动作运用障碍评估"),
                new EnumOption<string>("Posture", "姿势障碍评估"),
                new EnumOption<string>("SensoryRegulation", "感觉调节障碍评估"),
                new EnumOption<string>("SensoryDiscrimination", "感觉区辨障碍评估"),
                new EnumOption<string>("Alertness", "警醒度评估")
            };
        }

        public static List<EnumOption<string>> GetSeverityLevelOptions()
        {
            return new List<EnumOption<string>>
            {
                new EnumOption<string>("Borderline", "边缘"),
                new EnumOption<string>("Abnormal", "异常"),
                new EnumOption<string>("General", "通用")
            };
        }

        public static string GetAssessmentTypeText(string value)
        {
            // Unlike the input-source lookup, this match is exact and case-sensitive with no
            // trimming, so "posture" is returned unchanged. Unknown keys come back as given: null
            // stays null, and the empty "all" value returns an empty string rather than the "all"
            // label.
            switch (value)
            {
                case "Dyspraxia":
                    return "动作运用障碍评估";
                case "Posture":
                    return "姿势障碍评估";
                case "SensoryRegulation":
                    return "感觉调节障碍评估";
                case "SensoryDiscrimination":
                    return "感觉区辨障碍评估";
                case "Alertness":
                    return "警醒度评估";
                default:
                    return value;
            }
        }

        public static string GetSeverityLevelText(string value)
        {
            // Matching is exact and case-sensitive, as for assessment types; unknown, null or
            // empty values are returned as given.
            switch (value)
            {
                case "Borderline":
                    return "边缘";
                case "Abnormal":
                    return "异常";
                case "General":
                    return "通用";
                default:
                    return value;
            }
        }
    }

    /// <summary>
    /// Despite the name, T has no enum constraint, and the helper also uses this class with string
    /// keys.
    /// </summary>
    public class EnumOption<T>
    {
        public EnumOption(T value, string text)
        {
            Value = value;
            Text = text;
        }

        /// <summary>
        /// The private setter means Value and Text are fixed after construction for code outside
        /// this class.
        /// </summary>
        public T Value { get; private set; }

        public string Text { get; private set; }
    }
}
