/*
 * Static drawing helpers that every assessment report uses. The static constructor installs a
 * resolver that maps every font family to one installed CJK TrueType file. Builders then add A4
 * pages, draw footers, the subject block and wrapped text, and build a file path. SavePdfReport
 * finishes the document: it creates the folder, stamps the total page count on every page, saves,
 * and optionally logs the export. The totals come from the page count at that moment, so saving
 * must come after the last page is added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Enums;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// 各评估报告共用的 PDF 绘制工具：字体、页脚、受评者信息、文本换行、文件命名与保存。
    /// </summary>
    public static class PdfReportHelper
    {
        /// <summary>
        /// {0} receives the document's total page count in RefreshDocumentFooters.
        /// </summary>
        private const string FooterTotalMarker = "共 {0} 页";

        /// <summary>
        /// 首次使用即配置字体解析器，故每个报告在创建字体之前都已能找到中文字体。
        /// </summary>
        static PdfReportHelper()
        {
            ConfigureFonts();
        }

        /// <summary>
        /// Shared brush and pen instances, created once and reused by every report.
        /// </summary>
        public static class StandardColors
        {
            public static readonly XSolidBrush Black = new XSolidBrush(XColors.Black);
            public static readonly XSolidBrush Gray = new XSolidBrush(XColor.FromArgb(102, 102, 102));
            public static readonly XSolidBrush Warning = new XSolidBrush(XColor.FromArgb(192, 57, 43));
            public static readonly XSolidBrush Accent = new XSolidBrush(XColor.FromArgb(41, 98, 161));
        }

        public static class StandardPens
        {
            public static readonly XPen HeaderLine = new XPen(XColor.FromArgb(41, 98, 161), 1.2);
            public static readonly XPen FooterLine = new XPen(XColors.LightGray, 0.6);
        }

        /// <summary>
        /// 将报告所用的字体族交给本机已安装的中文 TrueType 字体。可重复调用，只设置一次。
        /// </summary>
        public static void ConfigureFonts()
        {
            // GlobalFontSettings is process-wide, so a resolver that is already set is left in
            // place and repeat calls do nothing.
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new InstalledFontResolver();
            }
        }

        /// <summary>
        /// Unicode encoding lets Chinese text be embedded. Because the resolver maps every family
        /// to the same face, this font and CreateBodyFont differ only in size and style.
        /// </summary>
        public static XFont CreateFont(double size, XFontStyleEx style)
        {
            return new XFont("Microsoft YaHei", size, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
        }

        public static XFont CreateBodyFont(double size, XFontStyleEx style)
        {
            return new XFont("SimSun", size, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
        }

        public static XGraphics AddPageAndGetGraphics(PdfDocument document, out PdfPage page)
        {
            page = document.AddPage();
            // The size is set before the graphics is created, so the drawing surface has A4
            // dimensions.
            page.Size = PdfSharp.PageSize.A4;
            return XGraphics.FromPdfPage(page);
        }

        /// <summary>
        /// 页脚：分隔线、机构名称与页码；includeGenerationTime 时附生成时间。同一页重复绘制结果相同。
        /// </summary>
        public static void DrawFooter(XGraphics graphics, int pageNumber, string organizationName, double pageWidth, double pageHeight, bool includeGenerationTime = false)
        {
            var font = CreateBodyFont(8, XFontStyleEx.Regular);
            // On an A4 page (842 pt tall) the rule sits at 812 and the footer text runs from 816
            // to 830.
            double lineY = pageHeight - 30;
            graphics.DrawLine(StandardPens.FooterLine, 40, lineY, pageWidth - 40, lineY);
            // A blank organization name falls back to a fixed report title.
            string left = string.IsNullOrWhiteSpace(organizationName) ? "感觉处理评估报告" : organizationName.Trim();
            if (includeGenerationTime)
            {
                left += "    生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            }

            // The left box ends at pageWidth - 160, where the page-number box begins. On A4 (595
            // pt wide) that is 40 to 435, and the number box runs 435 to 555.
            graphics.DrawString(left, font, StandardColors.Gray, new XRect(40, lineY + 4, pageWidth - 200, 14), XStringFormats.TopLeft);
            graphics.DrawString(string.Format("第 {0} 页", pageNumber), font, StandardColors.Gray, new XRect(pageWidth - 160, lineY + 4, 120, 14), XStringFormats.TopRight);
        }

        /// <summary>
        /// 全部页面完成后，在每页页脚下方补写总页数。
        /// </summary>
        public static void RefreshDocumentFooters(PdfDocument document, string organizationName)
        {
            // The total is read once, so it only covers the pages that exist when this runs.
            int total = document.PageCount;
            for (int i = 0; i < total; i++)
            {
                PdfPage page = document.Pages[i];
                // Append draws on top of the existing page content rather than replacing it.
                using (XGraphics graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                {
                    // The box uses the same x range as the page number and sits below it, from
                    // height - 14; organizationName is not used.
                    graphics.DrawString(string.Format(FooterTotalMarker, total), CreateBodyFont(8, XFontStyleEx.Regular), StandardColors.Gray,
                        new XRect(page.Width.Point - 160, page.Height.Point - 14, 120, 12), XStringFormats.TopRight);
                }
            }
        }

        /// <summary>
        /// 受评者信息两行对齐：姓名/性别/出生日期，评估日期/评估人/机构。返回占用高度。
        /// </summary>
        public static double DrawAlignedSubjectInfo(XGraphics graphics, XFont font, XBrush brush, double left, double top, double width, double lineHeight,
            string childName, DateTime? birthDate, Gender? gender, string assessorName, DateTime evalTime, string organizationName)
        {
            // Missing values show as "-". A gender other than male or female, or a birth date of
            // DateTime.MinValue, counts as missing.
            string[] first =
            {
                "姓名：" + (childName ?? "-"),
                "性别：" + (gender == Gender.Male ? "男" : gender == Gender.Female ? "女" : "-"),
                "出生日期：" + (birthDate.HasValue && birthDate.Value > DateTime.MinValue ? birthDate.Value.ToString("yyyy-MM-dd") : "-")
            };
            string[] second =
            {
                "评估日期：" + evalTime.ToString("yyyy-MM-dd"),
                "评估人：" + (string.IsNullOrWhiteSpace(assessorName) ? "-" : assessorName),
                "机构：" + (string.IsNullOrWhiteSpace(organizationName) ? "-" : organizationName)
            };

            // Three equal columns; a width of 510 gives three columns of 170. Text is not wrapped
            // inside a column.
            double columnWidth = width / 3;
            for (int i = 0; i < 3; i++)
            {
                graphics.DrawString(first[i], font, brush, new XRect(left + i * columnWidth, top, columnWidth, lineHeight), XStringFormats.TopLeft);
                graphics.DrawString(second[i], font, brush, new XRect(left + i * columnWidth, top + lineHeight, columnWidth, lineHeight), XStringFormats.TopLeft);
            }

            // The block is always two lines tall, however the text fits.
            return lineHeight * 2;
        }

        /// <summary>
        /// 统一换行符，去掉行尾空白并把连续空行压成一行。
        /// </summary>
        public static string NormalizeReportParagraphs(string text)
        {
            // CRLF and lone CR become LF, and each line loses trailing whitespace. For example, "a
            // \r\n\r\n\r\nb" becomes "a\n\n\nb", the regex cuts it to "a\n\nb", and the outer
            // newlines are trimmed.
            var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd());
            return Regex.Replace(string.Join("\n", lines), "\n{3,}", "\n\n").Trim('\n');
        }

        /// <summary>
        /// 按宽度折行（逐字测量，适合中文）；原文中的换行保留。
        /// </summary>
        public static List<string> WrapTextLines(XGraphics graphics, XFont font, string text, double maxWidth)
        {
            var result = new List<string>();
            // CR is dropped and each source line is wrapped on its own. An empty source line still
            // adds an empty entry, so blank lines survive.
            foreach (string rawLine in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
            {
                var current = new StringBuilder();
                foreach (char c in rawLine)
                {
                    // The check measures the current text plus the next char and breaks before any
                    // char that would exceed maxWidth. The Length > 0 test keeps a single char
                    // wider than maxWidth on its own line instead of producing an empty line.
                    if (current.Length > 0 && graphics.MeasureString(current.ToString() + c, font).Width > maxWidth)
                    {
                        result.Add(current.ToString());
                        current.Clear();
                    }

                    current.Append(c);
                }

                result.Add(current.ToString());
            }

            return result;
        }

        /// <summary>
        /// Same as WrapTextLines, with the arguments in a different order.
        /// </summary>
        public static List<string> WrapText(string text, XFont font, double maxWidth, XGraphics graphics)
        {
            return WrapTextLines(graphics, font, text, maxWidth);
        }

        public static string SanitizeFileName(string name)
        {
            string value = string.IsNullOrWhiteSpace(name) ? "未命名" : name.Trim();
            // Each invalid file-name char becomes '_'. A blank name becomes a fixed placeholder
            // first.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }

            return value;
        }

        /// <summary>
        /// targetFilePath 以 .pdf 结尾时原样使用；否则视为目录，文件名为“儿童姓名_报告类型_评估日期.pdf”。
        /// </summary>
        public static string BuildFilePath(string targetFilePath, string reportType, string childName, DateTime evalTime)
        {
            // The suffix test ignores case, so "x.PDF" is used as given.
            if (!string.IsNullOrWhiteSpace(targetFilePath) && targetFilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return targetFilePath;
            }

            // A blank target falls back to the user's Documents folder.
            string directory = string.IsNullOrWhiteSpace(targetFilePath)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : targetFilePath;
            // Only the child name is sanitized. reportType is inserted as is, and evalTime is
            // formatted as yyyyMMdd.
            return Path.Combine(directory, string.Format("{0}_{1}_{2:yyyyMMdd}.pdf", SanitizeFileName(childName), reportType, evalTime));
        }

        /// <summary>
        /// 补写总页数后保存；给出 currentUserId 时同时记录导出日志。
        /// </summary>
        public static void SavePdfReport(PdfDocument document, string filePath, long evalId, string exportTypeCode, long? currentUserId)
        {
            // A bare file name has an empty directory part, so no folder is created and the path
            // is resolved against the working directory.
            string directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The total-page text is drawn here, so builders only draw per-page footers.
            RefreshDocumentFooters(document, null);
            document.Save(filePath);
            // The log row is written only after Save returns, so an exception while saving skips
            // the log.
            if (currentUserId.HasValue)
            {
                new ReportExportLogRepository().Insert(evalId, exportTypeCode, filePath, currentUserId.Value);
            }
        }

        /// <summary>
        /// 报告所请求的每个字体族都解析到本机第一个可用的中文 TrueType 字体；粗体与斜体由 PDFsharp 模拟。
        /// </summary>
        private sealed class InstalledFontResolver : IFontResolver
        {
            /// <summary>
            /// Every requested family resolves to this single face name, which GetFont then
            /// receives.
            /// </summary>
            private const string FaceName = "ReportCjkFont";

            /// <summary>
            /// Tried in order, and the first existing file wins: the Windows fonts folder first,
            /// then two Linux paths.
            /// </summary>
            private static readonly string[] Candidates =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "simhei.ttf"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "simfang.ttf"),
                // Droid Sans Fallback has no Latin letters or digits; AR PL SungtiL GB has both.
                "/usr/share/fonts/truetype/arphic-gbsn00lp/gbsn00lp.ttf",
                "/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf"
            };

            /// <summary>
            /// Loaded on the first GetFont call and reused afterwards. Since the resolver is
            /// installed once, the file is read at most once per process.
            /// </summary>
            private byte[] _fontData;

            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                return new FontResolverInfo(FaceName, bold, italic);
            }

            public byte[] GetFont(string faceName)
            {
                if (_fontData == null)
                {
                    string path = Candidates.FirstOrDefault(File.Exists);
                    if (path == null)
                    {
                        // With no candidate file present, no report can be drawn, so this fails
                        // the whole export.
                        throw new InvalidOperationException("未找到可用的中文字体（黑体、仿宋、AR PL SungtiL GB 或 Droid Sans Fallback），无法生成 PDF 报告。");
                    }

                    _fontData = File.ReadAllBytes(path);
                }

                return _fontData;
            }
        }
    }
}
