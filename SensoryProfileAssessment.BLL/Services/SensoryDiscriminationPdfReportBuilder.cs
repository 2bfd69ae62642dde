/*
 * Supplies the fixed title and export type code for the sensory discrimination PDF report through
 * the generic report builder interface. It draws no page content itself. RenderContent always
 * throws.
 */
using System;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    // 幼儿感觉区辨障碍评估报告构建器（适配IPdfReportBuilder接口，
    // 具体渲染由SensoryDiscriminationAssessmentService直接编排）
    public class SensoryDiscriminationPdfReportBuilder : IPdfReportBuilder<SensoryDiscriminationAssessmentResult>
    {
        public string GetReportTitle()
        {
            return "幼儿感觉区辨障碍评估报告";
        }

        public string GetExportTypeCode()
        {
            return "SENSORY_DISCRIMINATION_ASSESSMENT_PDF";
        }

        public double RenderContent(XGraphics graphics, SensoryDiscriminationAssessmentResult result,
            string assessorName, string organizationName, DateTime evalTime, double pageWidth,
            double contentWidth, double cursorY)
        {
            // 具体渲染由外部服务编排，此处不实现
            throw new NotImplementedException("内容渲染由SensoryDiscriminationAssessmentService负责。");
        }

        /// <summary>
        /// Ignores all three arguments and adds nothing to the document, so every page break
        /// returns the same value, 50.
        /// </summary>
        public double OnPageBreak(PdfDocument document, int pageNumber, string organizationName)
        {
            return 50;
        }
    }
}
