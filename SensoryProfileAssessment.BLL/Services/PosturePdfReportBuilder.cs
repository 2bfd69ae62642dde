using System;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// 姿势障碍评估 PDF 报告构建器（接口骨架）。
    /// 完整的内容渲染由 PostureAssessmentService.ExportPdfReport 驱动，
    /// 此类保留为 IPdfReportBuilder&lt;PostureAssessmentResult&gt; 的骨架实现，
    /// 实际绘图由 BLL 服务内联完成。
    /// </summary>
    public class PosturePdfReportBuilder : IPdfReportBuilder<PostureAssessmentResult>
    {
        public string GetReportTitle()   => "幼儿姿势障碍评估报告";

        public string GetExportTypeCode() => "POSTURE_ASSESSMENT_PDF";

        /// <summary>
        /// 内容渲染接口骨架。
        /// 完整渲染逻辑在 PostureAssessmentService 中，
        /// 本类不负责渲染，调用时抛出异常。
        /// </summary>
        public double RenderContent(XGraphics graphics, PostureAssessmentResult result,
            string assessorName, string organizationName, DateTime evalTime,
            double pageWidth, double contentWidth, double cursorY)
        {
            // 当前版本：内容渲染统一由 PostureAssessmentService 负责
            throw new NotImplementedException("内容渲染由PostureAssessmentService负责。");
        }

        public double OnPageBreak(PdfDocument document, int pageNumber, string organizationName)
            => 50; // 与各模块 ReportExportService 标准一致
    }
}
