/*
 * Writes one audit row to dbo.OperationLog per call, with CreatedAt taken from the database server
 * clock and nothing returned.
 */
using System;
using System.Data.SqlClient;
using SensoryProfileAssessment.DAL.Infrastructure;

namespace SensoryProfileAssessment.DAL.Repositories
{
    public class OperationLogRepository
    {
        public void Insert(long? userId, long? orgId, string moduleName, string actionName, string targetId, string detailJson, string clientIp)
        {
            string sql = @"INSERT INTO dbo.OperationLog
                                 (UserId, OrgId, ModuleName, ActionName, TargetId, DetailJson, ClientIp, CreatedAt)
                                 VALUES
                                 (@UserId, @OrgId, @ModuleName, @ActionName, @TargetId, @DetailJson, @ClientIp, GETDATE())";

            // Missing user, organisation, target, detail or client values are stored as NULL. A
            // null module or action name is stored as an empty string, so those two columns always
            // receive a value.
            SqlDbHelper.ExecuteNonQuery(sql,
                new SqlParameter("@UserId", (object)userId ?? DBNull.Value),
                new SqlParameter("@OrgId", (object)orgId ?? DBNull.Value),
                new SqlParameter("@ModuleName", moduleName ?? string.Empty),
                new SqlParameter("@ActionName", actionName ?? string.Empty),
                new SqlParameter("@TargetId", (object)targetId ?? DBNull.Value),
                new SqlParameter("@DetailJson", (object)detailJson ?? DBNull.Value),
                new SqlParameter("@ClientIp", (object)clientIp ?? DBNull.Value));
        }
    }
}
