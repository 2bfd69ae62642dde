/*
 * Draws the body of a praxis assessment PDF report, top to bottom, and returns the vertical
 * position reached. A metadata line comes first. The core-conclusion section follows: total score,
 * overall level, disorder types, any performance-description lines taken from the stored
 * conclusion, and an optional composite warning. Then come the five dimension scores with fixed
 * interpretation texts, and finally the intervention plan. The caller supplies the starting
 * cursorY and gets the cursor after the last drawn line. OnPageBreak adds a footed page and
 * returns the y at which content starts on it.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SensoryProfileAssessment.Model.Entities;
using System;
using System.Collections.Generic;

namespace SensoryProfileAssessment.BLL.Services
{
    public class DyspraxiaPdfReportBuilder : IPdfReportBuilder<DyspraxiaAssessmentResult>
    {
        /// <summary>
        /// Fixed report title text.
        /// </summary>
        public string GetReportTitle()
        {
            return "动作运用障碍评估报告";
        }

        /// <summary>
        /// Fixed code that identifies this export type.
        /// </summary>
        public string GetExportTypeCode()
        {
            return "PRAXIS_ASSESSMENT_PDF";
        }

        /// <summary>
        /// Body lines are 22 points tall. Before drawing, each loop checks that a line would not
        /// end within 60 points of pageHeightRef; the first line that would is left out along with
        /// everything after it in that loop, and nothing moves to a new page here.
        /// </summary>
        public double RenderContent(XGraphics graphics, DyspraxiaAssessmentResult result, string assessorName, string organizationName, DateTime evalTime, double pageWidth, double contentWidth, double cursorY)
        {
            // A 595-point width (A4 portrait) maps to the 842-point A4 height. Any other width is
            // used as the height reference itself.
            double pageHeightRef = pageWidth == 595
                ? 842
                : pageWidth;
            var labelFont = PdfReportHelper.CreateFont(12, XFontStyleEx.Bold);
            var bodyFont = PdfReportHelper.CreateBodyFont(10, XFontStyleEx.Regular);
            var bodySmallFont = PdfReportHelper.CreateBodyFont(9, XFontStyleEx.Regular);

            cursorY += 10;

            string meta = $@"儿童：{result.ChildName}    年龄段：{FormatAgeGroup(result.AgeGroup)}    评估日期：{evalTime:yyyy年MM月dd日}    评估人：{assessorName}";
            graphics.DrawString(meta, bodySmallFont, PdfReportHelper.StandardColors.Gray, new XRect(40, cursorY, contentWidth, 22), XStringFormats.TopLeft);
            cursorY += 28;
            cursorY += 4;
            // The conclusion is cut at the advice marker, and the part before it is scanned for
            // performance-description lines. In section one only those extracted lines are drawn.
            SplitConclusionAndAdvice(result.Conclusion, out var conclusionText, out var adviceText);
            ExtractPerformanceDescription(conclusionText, out var conclusionWithoutPerformance, out var performanceDescription);
            graphics.DrawString("一、核心结论", labelFont, PdfReportHelper.StandardColors.Black, new XRect(40, cursorY, contentWidth, 22), XStringFormats.TopLeft);
            cursorY += 26;

            // Null or whitespace disorder types are shown as a "not detected" label.
            string summary = $"总分：{result.TotalScore} 分   总体等级：{FormatLevel(result.OverallLevel)}   障碍类型：{(string.IsNullOrWhiteSpace(result.DisorderTypes) ? "未检出" : result.DisorderTypes)}";
            graphics.DrawString(summary, bodyFont, PdfReportHelper.StandardColors.Black, new XRect(40, cursorY, contentWidth, 22), XStringFormats.TopLeft);
            cursorY += 28;

            if (!string.IsNullOrWhiteSpace(performanceDescription))
            {
                // Wrapped 16 points narrower than the content width and drawn at x=48, so these
                // lines sit indented under the section heading.
                var perfLines = PdfReportHelper.WrapTextLines(graphics, bodyFont, performanceDescription, contentWidth - 16);
                foreach (var pl in perfLines)
                {
                    // With A4 the limit is 842 - 60 = 782. A line starting at cursorY 761 would
                    // end at 783, so the loop stops there.
                    if (cursorY + 22 > pageHeightRef - 60)
                        break;
                    graphics.DrawString(pl, bodyFont, PdfReportHelper.StandardColors.Black, new XRect(48, cursorY, contentWidth - 8, 22), XStringFormats.TopLeft);
                    cursorY += 22;
                }
                cursorY += 4;
            }

            if (result.CompositeFlag)
            {
                // Only drawn when the composite flag is set. It is wrapped to the full content
                // width in the bold warning style and colour.
                string warning = $"⚠ 全面性障碍复合预警：{result.WarningText}";
                var warnPdfFont = PdfReportHelper.CreateFont(10, XFontStyleEx.Bold);
                var warnLines = PdfReportHelper.WrapText(warning, warnPdfFont, contentWidth, graphics);
                foreach (var wl in warnLines)
                {
                    graphics.DrawString(wl, warnPdfFont, PdfReportHelper.StandardColors.Warning, new XRect(40, cursorY, contentWidth, 22), XStringFormats.TopLeft);
                    cursorY += 22;
                }
                cursorY += 4;
            }

            cursorY += 6;
            graphics.DrawString("二、五维度评分与解读", labelFont, PdfReportHelper.StandardColors.Black, new XRect(40, cursorY, contentWidth, 22), XStringFormats.TopLeft);
            cursorY += 26;

            // The display names here must match the cases in GetDimensionInterpretation exactly.
            // Otherwise the undefined-dimension text is shown.
            var dimensions = new[]
            {
                new { Name = "动作构思", Score = result.ScoreIdeation },
                new { Name = "动作计划", Score = result.ScorePlanning },
                new { Name = "执行", Score = result.ScoreExecution },
                new { Name = "躯体运用", Score = result.ScoreSomato },
                new { Name = "前庭-本体觉关联", Score = result.ScoreBilateral }
            };

            foreach (var dim in dimensions)
            {
                // Checked before a dimension is wrapped, so once one dimension's first line cannot
                // fit, the remaining dimensions are skipped as well.
                if (cursorY + 22 > pageHeightRef - 60)
                    break;
                string scoreLabel = FormatSingleScore(dim.Score);
                string interpretation = GetDimensionInterpretation(dim.Name, dim.Score);
                // For example, a score of 3 gives the borderline label plus that dimension's
                // score-3 sentence, all on one wrapped line.
                string line = $"{dim.Name}：{dim.Score}分（{scoreLabel}），{interpretation}";
                var lines = PdfReportHelper.WrapTextLines(graphics, bodyFont, line, contentWidth - 16);
                foreach (var ln in lines)
                {
                    if (cursorY + 22 > pageHeightRef - 60)
                        break;
                    graphics.DrawString(ln, bodyFont, PdfReportHelper.StandardColors.Black, new XRect(48, cursorY, contentWidth - 8, 22), XStringFormats.TopLeft);
                    cursorY += 22;
                }
                cursorY += 4;
            }

            cursorY += 8;
            graphics.DrawString("三、干预建议", labelFont, PdfReportHelper.StandardColors.Black, new XRect(40, cursorY, contentWidth, 22), XStringFormats.TopLeft);
            cursorY += 28;

            // Null or whitespace plan snapshots fall back to a fixed "no targeted advice"
            // sentence.
            string plan = string.IsNullOrWhiteSpace(result.InterventionPlanSnapshot)
                ? "暂无针对性干预建议。"
                : result.InterventionPlanSnapshot;
            var planLines = PdfReportHelper.WrapTextLines(graphics, bodyFont, plan, contentWidth - 16);
            foreach (var ln in planLines)
            {
                if (cursorY + 22 > pageHeightRef - 60)
                    break;
                graphics.DrawString(ln, bodyFont, PdfReportHelper.StandardColors.Black, new XRect(48, cursorY, contentWidth - 8, 22), XStringFormats.TopLeft);
                cursorY += 22;
            }

            return cursorY;
        }

        /// <summary>
        /// Adds a page and draws its footer numbered pageNumber + 1. The graphics object is
        /// disposed by the using block, so drawing content on the new page needs a separate
        /// graphics object. The returned 50 is the top y for that content.
        /// </summary>
        public double OnPageBreak(PdfDocument document, int pageNumber, string organizationName)
        {
            var newGfx = PdfReportHelper.AddPageAndGetGraphics(document, out var newPage);
            using (newGfx)
            {
                PdfReportHelper.DrawFooter(newGfx, pageNumber + 1, organizationName, newPage.Width, newPage.Height, true);
            }
            return 50;
        }

        /// <summary>
        /// Known level codes map to labels. An unknown code is shown unchanged and null shows "-".
        /// </summary>
        private string FormatLevel(string level)
        {
            switch (level)
            {
                case "Normal": return "正常";
                case "Borderline": return "边缘";
                case "Abnormal": return "异常";
                default: return level ?? "-";
            }
        }

        /// <summary>
        /// Only scores 1, 3 and 5 have labels. Any other value, including 0, shows "-".
        /// </summary>
        private string FormatSingleScore(int score)
        {
            switch (score)
            {
                case 1: return "正常";
                case 3: return "边缘";
                case 5: return "异常";
                default: return "-";
            }
        }

        /// <summary>
        /// Known age-group codes get display text. Unknown codes pass through unchanged and null
        /// shows "-".
        /// </summary>
        private string FormatAgeGroup(string ageGroup)
        {
            switch (ageGroup)
            {
                case "3-4": return "3-4岁";
                case "5-6": return "5-6岁";
                case "7+": return "7岁及以上";
                default: return ageGroup ?? "-";
            }
        }

        /// <summary>
        /// Picks a fixed sentence by dimension name and score (1, 3 or 5). Any other score yields a
        /// "no valid score, please recheck" sentence, and an unrecognised name yields an
        /// undefined-dimension sentence.
        /// </summary>
        private static string GetDimensionInterpretation(string dimensionName, int score)
        {
            switch (dimensionName)
            {
                case "动作构思":
                    return score == 1 ? "能主动产生并扩展玩法，动作想法发起能力符合年龄预期。"
                        : score == 3 ? "玩法较单一，常需提示后才能扩展，动作构思稳定性一般。"
                        : score == 5 ? "难形成有效玩法，提示后仍难启动可执行方案。"
                        : "未获得有效评分，建议复核。";
                case "动作计划":
                    return score == 1 ? "多步骤任务顺序清晰，步骤衔接和自我修正能力较好。"
                        : score == 3 ? "可完成任务但常见停顿或错序，步骤组织能力存在波动。"
                        : score == 5 ? "频繁漏步或中断，难以维持任务目标与执行连续性。"
                        : "未获得有效评分，建议复核。";
                case "执行":
                    return score == 1 ? "时机、力量与协调控制较稳定，动作输出质量良好。"
                        : score == 3 ? "复杂情境下命中率和衔接下降，执行精细化能力不足。"
                        : score == 5 ? "基础任务失败率高，时机判断与动作控制明显受限。"
                        : "未获得有效评分，建议复核。";
                case "躯体运用":
                    return score == 1 ? "触觉定位与仿位表现稳定，身体地图建立较完整。"
                        : score == 3 ? "存在左右混淆或角度偏差，闭眼姿势复现稳定性不足。"
                        : score == 5 ? "触觉定位与仿位持续困难，躯体感觉整合受限明显。"
                        : "未获得有效评分，建议复核。";
                case "前庭-本体觉关联":
                    return score == 1 ? "双侧协调与节奏维持良好，动作连贯性符合预期。"
                        : score == 3 ? "可完成任务但节奏易断裂，交替与顺序维持能力一般。"
                        : score == 5 ? "难以维持连续节奏与交叉序列，动态协调受限明显。"
                        : "未获得有效评分，建议复核。";
                default:
                    return "未定义维度解读。";
            }
        }

        /// <summary>
        /// Null input is treated as empty. The first ordinal occurrence of the marker splits the
        /// text, and the marker belongs to neither part. For example, "A【干预建议】B" gives "A" and "B".
        /// Without the marker, the whole trimmed text is the conclusion and the advice is empty.
        /// </summary>
        private static void SplitConclusionAndAdvice(string fullText, out string conclusionText, out string adviceText)
        {
            string normalized = fullText ?? string.Empty;
            int idx = normalized.IndexOf("【干预建议】", StringComparison.Ordinal);
            if (idx < 0)
            {
                conclusionText = normalized.Trim();
                adviceText = string.Empty;
                return;
            }

            conclusionText = normalized.Substring(0, idx).Trim();
            adviceText = normalized.Substring(idx + "【干预建议】".Length).Trim();
        }

        /// <summary>
        /// Splits on CRLF or LF. Lines whose trimmed form starts with the marker go to the
        /// description trimmed, with the marker kept. Other lines are kept untrimmed. Both groups
        /// are rejoined with CRLF and trimmed, so "x\n【表现描述】y" gives "x" and "【表现描述】y".
        /// </summary>
        private static void ExtractPerformanceDescription(
            string conclusionText,
            out string conclusionWithoutPerformance,
            out string performanceDescription)
        {
            string[] lines = (conclusionText ?? string.Empty)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var keep = new List<string>();
            var perf = new List<string>();

            foreach (string line in lines)
            {
                string current = line ?? string.Empty;
                string trimmed = current.Trim();
                if (trimmed.StartsWith("【表现描述】", StringComparison.Ordinal))
                {
                    perf.Add(trimmed);
                    continue;
                }

                keep.Add(current);
            }

            conclusionWithoutPerformance = string.Join("\r\n", keep).Trim();
            performanceDescription = string.Join("\r\n", perf).Trim();
        }
    }
}
