/*
 * Builds the question sequence for one discrimination assessment. Input is sorted by SortOrder
 * then QuestionId and split into T, V and P pools by the first letter of ItemCode, or of
 * DimensionCode when ItemCode gives none. When every pool has at least five questions, one of four
 * fixed 15-code forms is picked from the evaluation ID and filled from the pools, with extra
 * questions appended. Otherwise questions are grouped T, V, P. Either way the output is new
 * objects numbered from 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    internal static class SensoryDiscriminationQuestionOrderPolicy
    {
        // 固定顺序出题表（15题固定序列，按测评ID轮换）
        private static readonly List<string[]> FixedForms = new List<string[]>
        {
            new[] { "T1","V1","P1","P2","T2","V2","V3","P3","T3","T4","V4","P4","P5","T5","V5" },
            new[] { "V1","T1","P1","P2","V2","T2","T3","P3","V3","V4","T4","P4","P5","V5","T5" },
            new[] { "P1","T1","V1","V2","P2","T2","T3","V3","P3","P4","T4","V4","V5","P5","T5" },
            new[] { "T1","P1","V1","V2","T2","P2","P3","V3","T3","T4","P4","V4","V5","T5","P5" }
        };

        public static List<SensoryDiscriminationQuestion> BuildFixedOrder(List<SensoryDiscriminationQuestion> source, long evalId)
        {
            // A null source is treated as empty. This sorted list is the base order for the pools,
            // for any leftover questions and for the fallback.
            var ordered = (source ?? new List<SensoryDiscriminationQuestion>())
                .OrderBy(q => q.SortOrder)
                .ThenBy(q => q.QuestionId)
                .ToList();

            if (ordered.Count == 0)
            {
                return new List<SensoryDiscriminationQuestion>();
            }

            var pools = BuildDimensionPools(ordered);
            // Every form code indexes up to 5, so requiring five questions per pool keeps the
            // lookup below in range.
            if (HasCompletePools(pools))
            {
                // 按测评ID选取固定顺序：代码为维度字母加该维度内的序号（从 1 开始）
                var result = new List<SensoryDiscriminationQuestion>();
                // Tracks QuestionIds already placed, so a duplicate ID is added once and the
                // leftover pass skips questions the form already used.
                var used = new HashSet<int>();
                foreach (var code in SelectForm(evalId))
                {
                    // For example, "V3" picks pool "V" at index 2, the third V question by
                    // SortOrder.
                    var question = pools[code.Substring(0, 1)][int.Parse(code.Substring(1)) - 1];
                    if (used.Add(question.QuestionId))
                    {
                        result.Add(question);
                    }
                }

                // 维度题数多于 5 时，其余题目按原顺序排在固定序列之后
                foreach (var question in ordered)
                {
                    // If T has six questions, the sixth comes after the 15 form items. Questions
                    // with no T, V or P key also land here.
                    if (used.Add(question.QuestionId))
                    {
                        result.Add(question);
                    }
                }

                return Resequence(result);
            }

            // 题目不足以填满固定顺序时，按所属维度排序
            return Resequence(ordered
                .OrderBy(q => GetDimensionRank(ResolveDimensionKey(q)))
                .ThenBy(q => q.SortOrder)
                .ThenBy(q => q.QuestionId)
                .ToList());
        }

        private static int GetDimensionRank(string key)
        {
            switch ((key ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "T": return 1;
                case "V": return 2;
                case "P": return 3;
                // Any other key, including the empty one for unclassified questions, ranks after
                // P.
                default: return 99;
            }
        }

        private static string[] SelectForm(long evalId)
        {
            // For example, evalId 6 gives 6 % 4 = 2, the third form. A negative ID such as -1
            // gives -1, corrected to 3. The remainder lies within ±3, so the int cast cannot
            // overflow.
            var idx = (int)(evalId % FixedForms.Count);
            if (idx < 0)
            {
                idx += FixedForms.Count;
            }

            return FixedForms[idx];
        }

        private static Dictionary<string, List<SensoryDiscriminationQuestion>> BuildDimensionPools(List<SensoryDiscriminationQuestion> questions)
        {
            // Unclassified questions form a pool under the empty key. The completeness check never
            // reads that pool.
            return questions
                .GroupBy(ResolveDimensionKey)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(q => q.SortOrder).ThenBy(q => q.QuestionId).ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        private static string ResolveDimensionKey(SensoryDiscriminationQuestion question)
        {
            // ItemCode wins over DimensionCode, so ItemCode "V2" with DimensionCode "T" counts as
            // V.
            var itemCode = (question.ItemCode ?? string.Empty).Trim().ToUpperInvariant();
            if (itemCode.StartsWith("T")) return "T";
            if (itemCode.StartsWith("V")) return "V";
            if (itemCode.StartsWith("P")) return "P";

            var dimensionCode = (question.DimensionCode ?? string.Empty).Trim().ToUpperInvariant();
            if (dimensionCode.StartsWith("T")) return "T";
            if (dimensionCode.StartsWith("V")) return "V";
            if (dimensionCode.StartsWith("P")) return "P";

            return string.Empty;
        }

        private static bool HasCompletePools(Dictionary<string, List<SensoryDiscriminationQuestion>> pools)
        {
            return pools.ContainsKey("T") && pools["T"].Count >= 5
                && pools.ContainsKey("V") && pools["V"].Count >= 5
                && pools.ContainsKey("P") && pools["P"].Count >= 5;
        }

        private static List<SensoryDiscriminationQuestion> Resequence(List<SensoryDiscriminationQuestion> questions)
        {
            // Copies rather than edits, so the caller's question objects keep their SortOrder.
            // Positions become 1..n in list order.
            return questions.Select((q, idx) => CloneWithSortOrder(q, idx + 1)).ToList();
        }

        private static SensoryDiscriminationQuestion CloneWithSortOrder(SensoryDiscriminationQuestion source, int sortOrder)
        {
            // Carries over each shown property from the source, but SortOrder takes the new
            // position.
            return new SensoryDiscriminationQuestion
            {
                QuestionId = source.QuestionId,
                DimensionCode = source.DimensionCode,
                DimensionName = source.DimensionName,
                ItemCode = source.ItemCode,
                ItemName = source.ItemName,
                Content = source.Content,
                SortOrder = sortOrder,
                VersionNo = source.VersionNo,
                IsActive = source.IsActive
            };
        }
    }
}
