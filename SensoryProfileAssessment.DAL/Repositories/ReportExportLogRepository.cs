/*
 * Writes one row to dbo.ReportExportLog per report export, stamping ExportAt with the database
 * clock.
 */
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class ReportExportLogRepository
    {
        /// <summary>
        /// A null exportType is stored as an empty string, but a null filePath as NULL. No row
        /// count is returned.
        /// </summary>
        public void Insert(long evalId, string exportType, string filePath, long exportBy)
        {
            const string sql = @"INSERT INTO dbo.ReportExportLog(EvalId, ExportType, FilePath, ExportBy, ExportAt)
                                 VALUES(@EvalId, @ExportType, @FilePath, @ExportBy, GETDATE())";

            SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@EvalId", evalId),
                new SqlParameter("@ExportType", exportType ?? string.Empty),
                new SqlParameter("@FilePath", (object)filePath ?? System.DBNull.Value),
                new SqlParameter("@ExportBy", exportBy));
        }
    }
}
