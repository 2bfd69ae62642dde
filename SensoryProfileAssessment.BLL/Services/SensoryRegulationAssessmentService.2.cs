using System;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// PDF报告构建器接口。
    /// </summary>
    public interface IPdfReportBuilder<TResult> where TResult : IAssessmentResult
    {
        /// <summary>
        /// Title printed on the report for this assessment.
        /// </summary>
        string GetReportTitle();
        string GetExportTypeCode();
        /// <summary>
        /// Draws the assessment body starting at cursorY and returns the vertical position after
        /// the drawn content.
        /// </summary>
        double RenderContent(
            PdfSharp.Drawing.XGraphics graphics,
            TResult result,
            string assessorName,
            string organizationName,
            DateTime evalTime,
            double pageWidth,
            double contentWidth,
            double cursorY
        );
        /// <summary>
        /// Called when a new page starts; returns the Y position where content resumes on that
        /// page.
        /// </summary>
        double OnPageBreak(PdfSharp.Pdf.PdfDocument document, int pageNumber, string organizationName);
    }

    /// <summary>PDF报告构建器实作</summary>
    public class SensoryRegulationPdfReportBuilder : IPdfReportBuilder<SensoryProfileAssessment.Model.Entities.SensoryRegulationAssessmentResult>
    {
        public string GetReportTitle()
        {
            return "感觉调节障碍评估报告";
        }

        public string GetExportTypeCode()
        {
            return "SENSORY_REGULATION_ASSESSMENT_PDF";
        }

        public double RenderContent(
            PdfSharp.Drawing.XGraphics graphics,
            SensoryProfileAssessment.Model.Entities.SensoryRegulationAssessmentResult result,
            string assessorName,
            string organizationName,
            DateTime evalTime,
            double pageWidth,
            double contentWidth,
            double cursorY)
        {
            // Rendering for this assessment is done by the service, so this builder must not be
            // used to draw content.
            throw new NotImplementedException("内容渲染由SensoryRegulationAssessmentService负责。");
        }

        public double OnPageBreak(PdfSharp.Pdf.PdfDocument document, int pageNumber, string organizationName)
        {
            // Content on every new page resumes at 50, whatever the page number or organization.
            return 50;
        }
    }
}
