/*
 * Exports one assessment result as a PDF through a module-specific IPdfReportBuilder.
 * ExportPdfReport checks its inputs and builds the file path from a report type chosen by the
 * builder's title, the child's name and the evaluation time. BuildPdfReport then opens the first
 * page with its footer, draws the title and passes the graphics and cursor to
 * builder.RenderContent before saving. An export log row is written only when a user id is
 * supplied. Any exception is returned as a failed result carrying its message.
 */
using System;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.DAL.Repositories;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// 评估报告统一导出服务
    /// </summary>
    public class ReportExportService
    {
        /// <summary>
        /// Log repository used only after a successful save.
        /// </summary>
        private readonly ReportExportLogRepository _exportLogRepository = new ReportExportLogRepository();

        /// <summary>
        /// 统一PDF导出方法
        /// </summary>
        public OperationResult<string> ExportPdfReport<TResult>(
            TResult result,
            IPdfReportBuilder<TResult> builder,
            string targetFilePath,
            string assessorName,
            string organizationName,
            DateTime evalTime,
            long? currentUserId = null)
            where TResult : IAssessmentResult
        {
            if (result == null)
                return OperationResult<string>.Fail("评估结果为空，无法导出报告。");

            if (builder == null)
                return OperationResult<string>.Fail("PDF构建器为空，无法导出报告。");

            try
            {
                // 构建文件路径
                var filePath = PdfReportHelper.BuildFilePath(
                    targetFilePath,
                    GetReportTypeForFileName(builder.GetReportTitle()),
                    result.ChildName,
                    evalTime);

                // 生成PDF文档
                BuildPdfReport(result, builder, filePath, assessorName, organizationName, evalTime);

                // 记录导出日志
                if (currentUserId.HasValue)
                {
                    // This runs after the file is saved, so a failure here is still reported as an
                    // export failure even though the file exists.
                    _exportLogRepository.Insert(result.EvalId, builder.GetExportTypeCode(), filePath, currentUserId.Value);
                }

                return OperationResult<string>.Ok(filePath, "");
            }
            catch (Exception ex)
            {
                // Exceptions from path building, rendering or saving all end here; a builder whose
                // RenderContent throws, such as the posture builder, produces this failure.
                return OperationResult<string>.Fail($"报告导出失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 构建PDF报告文档（通用方法）
        /// </summary>
        private void BuildPdfReport<TResult>(
            TResult result,
            IPdfReportBuilder<TResult> builder,
            string filePath,
            string assessorName,
            string organizationName,
            DateTime evalTime)
            where TResult : IAssessmentResult
        {
            var document = new PdfDocument();
            document.Info.Title = builder.GetReportTitle();
            document.Info.Author = "SensoryProfileAssessment";

            PdfPage page = null;
            XGraphics graphics = null;
            var pageNumber = 0;
            // The content area runs from x = 40 to 40 + 515, matching the left edge used by
            // RenderTitle.
            double contentWidth = 515;
            double contentTop = 50;
            double currentY = contentTop;

            // 创建第一页
            CreateNewPage(document, ref page, ref graphics, ref pageNumber, organizationName);
            // CreateNewPage is called once in this method, and all later drawing goes to that
            // page's graphics.
            currentY = contentTop;

            // 绘制标题
            currentY = RenderTitle(graphics, builder.GetReportTitle(), currentY, contentWidth);

            // 渲染报告内容
            currentY = builder.RenderContent(graphics, result, assessorName, organizationName, evalTime,
                page.Width, contentWidth, currentY);

            // 保存文档
            graphics.Dispose();
            PdfReportHelper.SavePdfReport(document, filePath, result.EvalId, builder.GetExportTypeCode(), null);
        }

        /// <summary>
        /// 创建新页并返回 Graphics 对象
        /// </summary>
        private void CreateNewPage(PdfDocument document, ref PdfPage page, ref XGraphics graphics,
            ref int pageNumber, string organizationName)
        {
            // The counter is incremented before the footer is drawn, so the first page's footer
            // shows 1.
            pageNumber++;

            graphics = PdfReportHelper.AddPageAndGetGraphics(document, out page);
            PdfReportHelper.DrawFooter(graphics, pageNumber, organizationName, page.Width, page.Height, true);
        }

        /// <summary>
        /// 渲染标题
        /// </summary>
        private double RenderTitle(XGraphics graphics, string title, double currentY, double contentWidth)
        {
            var titleFont = PdfReportHelper.CreateFont(18, XFontStyleEx.Bold);
            graphics.DrawString(title, titleFont, PdfReportHelper.StandardColors.Black,
                new XRect(40, currentY, contentWidth, 40), XStringFormats.TopCenter);
            // Title box height 40 plus a 4-point gap puts the rule at y + 44; starting at 50, the
            // rule is at 94 and the returned content start is 108.
            currentY += 44;
            graphics.DrawLine(PdfReportHelper.StandardPens.HeaderLine, 40, currentY, 40 + contentWidth, currentY);
            return currentY + 14;
        }

        /// <summary>
        /// 判断是否需要分页
        /// </summary>
        public bool NeedsPageBreak(double currentY, double requiredHeight, double pageHeight = 842, double marginBottom = 60)
        {
            // With the defaults, the limit is 842 − 60 = 782; for example, currentY 700 with 90
            // required gives 790 and returns true.
            return currentY + requiredHeight > pageHeight - marginBottom;
        }

        /// <summary>
        /// 根据模块标题获取文件命名类型
        /// </summary>
        private string GetReportTypeForFileName(string reportTitle)
        {
            // The first substring match wins, so title checks are order-sensitive; a title that
            // matches none of these gets the generic type.
            if (reportTitle.Contains("姿势"))
                return "姿势障碍评估";
            if (reportTitle.Contains("感觉调节"))
                return "感觉调节评估";
            if (reportTitle.Contains("区辨"))
                return "感觉区辨评估";
            if (reportTitle.Contains("警醒"))
                return "警醒度评估";
            if (reportTitle.Contains("动作运用") || reportTitle.Contains("Dyspraxia"))
                return "动作运用障碍评估";
            return "评估报告";
        }
    }
}
