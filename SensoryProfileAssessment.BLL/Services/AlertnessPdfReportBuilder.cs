/*
 * Supplies the report title and export type code for alertness assessment PDFs through the generic
 * PDF builder interface. It does not draw any report content: RenderContent always throws, so
 * callers must render the body elsewhere and call only the title, code and page-break members
 * here.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// 警醒度专属 PDF 报告构建器（实现通用接口）。
    /// 实际的报告内容由 AlertnessAssessmentService 负责。
    /// </summary>
    public class AlertnessPdfReportBuilder : IPdfReportBuilder<AlertnessAssessmentResult>
    {
        public string GetReportTitle()
        {
            return "儿童警醒度评估报告";
        }

        public string GetExportTypeCode()
        {
            return "ALERTNESS_ASSESSMENT_PDF";
        }

        /// <summary>
        /// 内容渲染由 AlertnessAssessmentService 负责，此方法保留以满足接口契约。
        /// </summary>
        public double RenderContent(XGraphics graphics, AlertnessAssessmentResult result,
            string assessorName, string organizationName, System.DateTime evalTime,
            double pageWidth, double contentWidth, double cursorY)
        {
            throw new System.NotImplementedException("内容渲染由AlertnessAssessmentService负责。");
        }

        public double OnPageBreak(PdfDocument document, int pageNumber, string organizationName)
        {
            // Adds nothing to the new page and returns the same constant whatever document, page
            // number or organization is passed.
            return 50;
        }
    }
}
