/*
 * Reorders alertness questions into one of four fixed interleaved forms, chosen from the
 * evaluation id, so a given id always yields the same order. Questions are grouped into dimension
 * pools by code and each pool is sorted; a form code such as "C3" picks the third question of pool
 * C. If any of pools A to D has fewer than five questions, the base sort order is kept. The result
 * is always a list of new copies with SortOrder renumbered from 1, so the source items are left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    internal static class AlertnessQuestionOrderPolicy
    {
        /// <summary>
        /// Each form lists all twenty codes A1 to D5 exactly once, and each row of four holds the
        /// nth question of every dimension in a different order.
        /// </summary>
        private static readonly List<string[]> FixedForms = new List<string[]>
        {
            new[]
            {
                "A1", "C1", "B1", "D1",
                "B2", "D2", "A2", "C2",
                "C3", "A3", "D3", "B3",
                "D4", "B4", "C4", "A4",
                "A5", "B5", "C5", "D5"
            },
            new[]
            {
                "C1", "A1", "D1", "B1",
                "D2", "B2", "C2", "A2",
                "A3", "C3", "B3", "D3",
                "B4", "D4", "A4", "C4",
                "C5", "A5", "D5", "B5"
            },
            new[]
            {
                "B1", "D1", "A1", "C1",
                "A2", "C2", "D2", "B2",
                "D3", "B3", "C3", "A3",
                "C4", "A4", "B4", "D4",
                "B5", "D5", "A5", "C5"
            },
            new[]
            {
                "D1", "B1", "C1", "A1",
                "C2", "A2", "B2", "D2",
                "B3", "D3", "A3", "C3",
                "A4", "C4", "D4", "B4",
                "D5", "C5", "B5", "A5"
            }
        };

        public static List<AlertnessQuestion> BuildFixedOrder(List<AlertnessQuestion> source, long evalId)
        {
            // A null source is treated as empty. Sorting by SortOrder and then QuestionCode gives
            // the base order used both for the fallback and for the tail fill below.
            var normalized = (source ?? new List<AlertnessQuestion>())
                .OrderBy(q => q.SortOrder)
                .ThenBy(q => q.QuestionCode)
                .ToList();
            if (normalized.Count == 0)
            {
                return new List<AlertnessQuestion>();
            }

            var pools = BuildDimensionPools(normalized);
            // Without five questions in each of A, B, C and D the forms cannot be filled, so the
            // base order is only renumbered.
            if (!HasCompletePools(pools))
            {
                return Resequence(normalized);
            }

            var form = SelectForm(evalId);
            var ordered = new List<AlertnessQuestion>();
            var used = new HashSet<int>();
            foreach (var code in form)
            {
                if (string.IsNullOrWhiteSpace(code) || code.Length < 2)
                {
                    continue;
                }

                // For "B4" the dimension is "B" and the parsed index is 4, which becomes pool
                // position 3. Codes that fail to parse, name a missing pool or fall outside the
                // pool are skipped.
                var dimension = code[0].ToString().ToUpperInvariant();
                int index;
                if (!int.TryParse(code.Substring(1), out index)
                    || !pools.TryGetValue(dimension, out var pool))
                {
                    continue;
                }

                var zeroBasedIndex = index - 1;
                if (zeroBasedIndex < 0 || zeroBasedIndex >= pool.Count)
                {
                    continue;
                }

                var question = pool[zeroBasedIndex];
                // Duplicate use is tracked by question Id, so a question is added at most once
                // even if two codes resolve to the same Id.
                if (used.Add(question.Id))
                {
                    ordered.Add(question);
                }
            }

            // 兜底：结构校验通过后应有 20 条，此处保留安全补全能力。
            foreach (var question in normalized)
            {
                // Questions beyond the fifth in a pool, or from dimensions other than A to D, are
                // appended here in base order after the form's twenty.
                if (used.Add(question.Id))
                {
                    ordered.Add(question);
                }
            }

            return Resequence(ordered);
        }

        private static string[] SelectForm(long evalId)
        {
            // For example, evalId 7 gives 7 % 4 = 3, the fourth form. C# keeps the sign of the
            // dividend, so -5 gives -1, which the next step shifts to 3.
            var index = (int)(evalId % FixedForms.Count);
            if (index < 0)
            {
                index += FixedForms.Count;
            }
            return FixedForms[index];
        }

        private static Dictionary<string, List<AlertnessQuestion>> BuildDimensionPools(List<AlertnessQuestion> questions)
        {
            // Codes are trimmed and upper-cased, so " a" and "A" share a pool. A null code falls
            // into the empty-string pool, which no form code reaches.
            return questions
                .GroupBy(q => (q.DimensionCode ?? string.Empty).Trim().ToUpperInvariant())
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(q => q.SortOrder).ThenBy(q => q.QuestionCode).ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        private static bool HasCompletePools(Dictionary<string, List<AlertnessQuestion>> pools)
        {
            // Pools may hold more than five questions; the extras are placed by the tail fill.
            return pools.ContainsKey("A") && pools["A"].Count >= 5
                && pools.ContainsKey("B") && pools["B"].Count >= 5
                && pools.ContainsKey("C") && pools["C"].Count >= 5
                && pools.ContainsKey("D") && pools["D"].Count >= 5;
        }

        private static List<AlertnessQuestion> Resequence(List<AlertnessQuestion> questions)
        {
            // Position 0 gets SortOrder 1, so twenty questions are numbered 1 to 20.
            return questions.Select((q, idx) => CloneWithSortOrder(q, idx + 1)).ToList();
        }

        private static AlertnessQuestion CloneWithSortOrder(AlertnessQuestion source, int sortOrder)
        {
            // A new instance is built so that renumbering leaves the caller's objects untouched.
            // Only the properties listed here carry over.
            return new AlertnessQuestion
            {
                Id = source.Id,
                DimensionId = source.DimensionId,
                DimensionCode = source.DimensionCode,
                DimensionName = source.DimensionName,
                QuestionCode = source.QuestionCode,
                Content = source.Content,
                SortOrder = sortOrder,
                VersionNo = source.VersionNo,
                IsActive = source.IsActive
            };
        }
    }
}
