/*
 * Contract a report type implements so that shared PDF code can draw it. It supplies the report
 * title and export type code, draws content for its own IAssessmentResult type starting at
 * cursorY, and handles page breaks, each returning a double.
 */
using System;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// PDF报告构建器接口。
    /// </summary>
    public interface IPdfReportBuilder<TResult> where TResult : IAssessmentResult
    {
        string GetReportTitle();
        string GetExportTypeCode();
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
        double OnPageBreak(PdfSharp.Pdf.PdfDocument document, int pageNumber, string organizationName);
    }
}
