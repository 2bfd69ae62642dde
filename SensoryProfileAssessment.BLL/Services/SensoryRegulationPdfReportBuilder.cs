/*
 * Implements the PDF report builder contract for sensory regulation assessment results by
 * returning a fixed report title and a fixed export type code, plus a page-break hook that draws
 * nothing and returns a constant.
 */
using System;

namespace SensoryProfileAssessment.BLL.Services
{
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
            throw new NotImplementedException("内容渲染由SensoryRegulationAssessmentService负责。");
        }

        /// <summary>
        /// The document, page number and organization are not used, so every page break yields the
        /// same value whichever page follows.
        /// </summary>
        public double OnPageBreak(PdfSharp.Pdf.PdfDocument document, int pageNumber, string organizationName)
        {
            return 50;
        }
    }
}
