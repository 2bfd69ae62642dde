/*
 * Puts sensory regulation questions into a presentation order. BuildFixedOrder sorts the input,
 * pools it by trimmed, upper-cased TypeCode and, when A1, A2, B1, B2 and C1 each hold at least
 * five items, lays items out by one of four fixed 25-code forms picked from evalId; otherwise it
 * groups by category rank. Either way the result is made of new question objects whose SortOrder
 * is renumbered from 1, so the caller's objects keep their original SortOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    internal static class SensoryRegulationQuestionOrderPolicy
    {
        /// <summary>
        /// Each form lists every code from position 1 to 5 of all five categories exactly once, and
        /// each block of five holds one item per category at the same position, shuffled in a
        /// different category order per form.
        /// </summary>
        private static readonly List<string[]> FixedForms = new List<string[]>
        {
            new string[] { "A1-1", "B1-1", "C1-1", "A2-1", "B2-1", "B2-2", "A2-2", "A1-2", "B1-2", "C1-2", "C1-3", "A1-3", "B2-3", "B1-3", "A2-3", "A2-4", "B2-4", "C1-4", "A1-4", "B1-4", "B1-5", "C1-5", "A2-5", "B2-5", "A1-5" },
            new string[] { "B1-1", "A2-1", "B2-1", "A1-1", "C1-1", "C1-2", "B1-2", "A1-2", "B2-2", "A2-2", "A2-3", "B2-3", "C1-3", "B1-3", "A1-3", "A1-4", "C1-4", "A2-4", "B1-4", "B2-4", "B2-5", "A1-5", "B1-5", "C1-5", "A2-5" },
            new string[] { "C1-1", "A1-1", "B2-1", "B1-1", "A2-1", "A2-2", "C1-2", "B1-2", "A1-2", "B2-2", "B2-3", "B1-3", "A2-3", "C1-3", "A1-3", "A1-4", "A2-4", "B2-4", "C1-4", "B1-4", "B1-5", "A1-5", "C1-5", "B2-5", "A2-5" },
            new string[] { "B2-1", "C1-1", "A2-1", "A1-1", "B1-1", "B1-2", "A1-2", "B2-2", "C1-2", "A2-2", "A2-3", "B2-3", "A1-3", "B1-3", "C1-3", "C1-4", "B1-4", "A2-4", "B2-4", "A1-4", "A1-5", "A2-5", "C1-5", "B1-5", "B2-5" }
        };

        /// <summary>
        /// Returns copies renumbered from 1, in the fixed form that evalId selects, or grouped A1,
        /// A2, B1, B2, C1 and then unknown categories when a category has fewer than five items.
        /// A null or empty source gives an empty list.
        /// </summary>
        public static List<SensoryRegulationQuestion> BuildFixedOrder(
            List<SensoryRegulationQuestion> source,
            long evalId)
        {
            // Sorting by SortOrder then QuestionId gives a deterministic base order even when
            // SortOrder values tie.
            var questions = (source ?? new List<SensoryRegulationQuestion>())
                .OrderBy(q => q.SortOrder)
                .ThenBy(q => q.QuestionId)
                .ToList();

            if (questions.Count == 0)
            {
                return new List<SensoryRegulationQuestion>();
            }

            var pools = BuildTypePools(questions);
            if (HasCompletePools(pools))
            {
                // A code such as "B2-3" names the category and a 1-based position in its pool.
                var ordered = new List<SensoryRegulationQuestion>();
                var used = new HashSet<int>();
                foreach (var code in SelectForm(evalId))
                {
                    var parts = code.Split('-');
                    // HasCompletePools guarantees at least five entries per category, so positions
                    // 1 to 5 always index inside the pool; "B2-3" reads pools["B2"][2].
                    var question = pools[parts[0]][int.Parse(parts[1]) - 1];
                    // The set keeps a QuestionId from being placed twice if the source holds
                    // duplicates.
                    if (used.Add(question.QuestionId))
                    {
                        ordered.Add(question);
                    }
                }

                // Items beyond the fifth of a category, and unknown categories, follow the form
                // in their sorted order.
                foreach (var question in questions)
                {
                    if (used.Add(question.QuestionId))
                    {
                        ordered.Add(question);
                    }
                }

                return Resequence(ordered);
            }

            // Without five items in every category the forms cannot be filled, so the items are
            // grouped by category instead. OrderBy is stable, so within a category the
            // SortOrder, QuestionId order is kept.
            return Resequence(
                questions.OrderBy(q => GetTypeRank(q.TypeCode))
                    .ThenBy(q => q.SortOrder)
                    .ThenBy(q => q.QuestionId)
                    .ToList());
        }

        private static int GetTypeRank(string typeCode)
        {
            // A null TypeCode becomes empty and ranks 99; " b1 " normalizes to "B1" and ranks 3.
            var code = (typeCode ?? string.Empty).Trim().ToUpperInvariant();
            if (code == "A1") return 1;
            if (code == "A2") return 2;
            if (code == "B1") return 3;
            if (code == "B2") return 4;
            if (code == "C1") return 5;
            return 99;
        }

        private static string[] SelectForm(long evalId)
        {
            // The remainder lies between -3 and 3, so the cast cannot overflow; C# keeps the
            // dividend's sign, so evalId -5 gives -1, corrected below to 3, while evalId 6 gives
            // 2, the third form.
            var index = (int)(evalId % FixedForms.Count);
            if (index < 0)
            {
                index += FixedForms.Count;
            }
            return FixedForms[index];
        }

        private static Dictionary<string, List<SensoryRegulationQuestion>> BuildTypePools(
            List<SensoryRegulationQuestion> questions)
        {
            // Keys use the same normalization as GetTypeRank, so a null TypeCode lands in the
            // empty-string pool; each pool is in SortOrder, QuestionId order, which fixes what
            // position n of a code refers to.
            return questions
                .GroupBy(q => (q.TypeCode ?? string.Empty).Trim().ToUpperInvariant())
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(q => q.SortOrder).ThenBy(q => q.QuestionId).ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        private static bool HasCompletePools(Dictionary<string, List<SensoryRegulationQuestion>> pools)
        {
            // Only a minimum count is checked; extra items in a category or other categories do
            // not prevent using the forms.
            return pools.ContainsKey("A1") && pools["A1"].Count >= 5
                && pools.ContainsKey("A2") && pools["A2"].Count >= 5
                && pools.ContainsKey("B1") && pools["B1"].Count >= 5
                && pools.ContainsKey("B2") && pools["B2"].Count >= 5
                && pools.ContainsKey("C1") && pools["C1"].Count >= 5;
        }

        private static List<SensoryRegulationQuestion> Resequence(List<SensoryRegulationQuestion> questions)
        {
            // The index is zero-based, so the first question receives SortOrder 1, the second 2,
            // and so on.
            return questions
                .Select((q, idx) => CloneWithSortOrder(q, idx + 1))
                .ToList();
        }

        private static SensoryRegulationQuestion CloneWithSortOrder(
            SensoryRegulationQuestion source,
            int sortOrder)
        {
            // Building a new instance instead of setting SortOrder on the source keeps the
            // caller's list unchanged; only the properties listed here are carried over.
            return new SensoryRegulationQuestion
            {
                QuestionId = source.QuestionId,
                TypeId = source.TypeId,
                TypeCode = source.TypeCode,
                TypeName = source.TypeName,
                SenseSystem = source.SenseSystem,
                PatternType = source.PatternType,
                QuestionCode = source.QuestionCode,
                Content = source.Content,
                EvalAngle = source.EvalAngle,
                SortOrder = sortOrder,
                VersionNo = source.VersionNo,
                IsActive = source.IsActive
            };
        }
    }
}
