/*
 * Builds the dashboard summary for the signed-in user from their organization row, their user row
 * and an evaluation count, plus role display texts. A missing org row yields "-" and a zero quota,
 * and a missing user row yields zero evaluations.
 */
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;

namespace SensoryProfileAssessment.BLL.Services
{
    public class DashboardService
    {
        private readonly OrganizationRepository _organizationRepository = new OrganizationRepository();
        private readonly AssessorUserRepository _userRepository = new AssessorUserRepository();
        private readonly EvaluationRepository _evaluationRepository = new EvaluationRepository();

        public DashboardSummary GetSummary(CurrentUserContext currentUser)
        {
            // A null caller or a non-positive UserId returns a default summary without any
            // lookups.
            if (currentUser == null || currentUser.UserId <= 0)
                return new DashboardSummary();

            var org = _organizationRepository.GetById(currentUser.OrgId);
            var user = _userRepository.GetById(currentUser.UserId);
            // Super admins get the size of the collection from GetByOrg with the flag set, and
            // other users get CountByOrg for their own org.
            return new DashboardSummary
            {
                OrgName = org == null ? "-" : org.OrgName,
                AuthQuota = org == null ? 0 : org.AuthQuota,
                OrgEvalCount = currentUser.IsSuperAdmin
                    ? _evaluationRepository.GetByOrg(currentUser.OrgId, true).Count
                    : _evaluationRepository.CountByOrg(currentUser.OrgId),
                UserEvalCount = user == null ? 0 : user.EvalTotalCount,
                PermissionText = GetPermissionText(currentUser.Role),
                UserName = currentUser.RealName,
                RoleText = GetRoleText(currentUser.Role)
            };
        }

        /// <summary>
        /// SuperAdmin and OrgAdmin have their own texts, and every other role value falls through
        /// to the assessor text.
        /// </summary>
        private static string GetRoleText(UserRole role)
        {
            switch (role)
            {
                case UserRole.SuperAdmin: return "超级管理员";
                case UserRole.OrgAdmin: return "机构管理员";
                default: return "评估人员";
            }
        }

        /// <summary>
        /// This uses the same three-way role split as GetRoleText, so a new role must be added to
        /// both switches.
        /// </summary>
        private static string GetPermissionText(UserRole role)
        {
            switch (role)
            {
                case UserRole.SuperAdmin: return "全部权限";
                case UserRole.OrgAdmin: return "机构内人员与业务管理";
                default: return "评估业务权限";
            }
        }
    }
}
