/*
 * Applies access rules and business checks to evaluation records before passing reads and writes
 * to the repositories. Each public method first rejects a null user context. Super admins see
 * every organization, other users only their own OrgId, and users with neither admin flag are
 * further limited to records whose ManagerUserId equals their UserId. Create validates the child,
 * an age floor for two evaluation types, and the child's organization status and quota, then
 * stamps the org, time, assessor and manager fields and inserts. Update and Delete reload the
 * stored record and check scope against it, not against the values the caller sends.
 */
namespace SensoryProfileAssessment.BLL.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SensoryProfileAssessment.DAL.Repositories;
    using SensoryProfileAssessment.Model.Entities;
    using SensoryProfileAssessment.Model.Enums;

    /// <summary>
    /// 评估业务服务。
    /// </summary>
    public class EvaluationService
    {
        private readonly EvaluationRepository _repository = new EvaluationRepository();
        private readonly ChildProfileRepository _childRepository = new ChildProfileRepository();
        private readonly OrganizationRepository _organizationRepository = new OrganizationRepository();
        private readonly AssessorUserRepository _userRepository = new AssessorUserRepository();

        /// <summary>
        /// 获取当前机构评估列表。
        /// </summary>
        public List<EvaluationRecord> GetList(CurrentUserContext currentUser)
        {
            if (currentUser == null)
            {
                return new List<EvaluationRecord>();
            }

            // IsSuperAdmin is passed so the repository can widen the query. The per-user
            // restriction below is then applied in memory to the whole organization list.
            List<EvaluationRecord> query = _repository.GetByOrg(currentUser.OrgId, currentUser.IsSuperAdmin);
            if (currentUser.IsSuperAdmin || currentUser.IsOrgAdmin)
            {
                return query;
            }

            // Ordinary users keep only the records they manage. For example, a user with UserId 5
            // sees only rows whose ManagerUserId is 5.
            return query.Where(item => item.ManagerUserId == currentUser.UserId).ToList();
        }

        /// <summary>
        /// 获取评估分页列表。
        /// </summary>
        public PagedListResult<EvaluationRecord> GetPagedList(
            CurrentUserContext currentUser,
            string keyword,
            long filterOrgId,
            EvalType? filterEvalType,
            string filterEntryStatus,
            int page,
            int pageSize,
            string sortColumn,
            bool sortAscending)
        {
            if (currentUser == null)
            {
                // A null user still gets a result that echoes the requested page and page size, so
                // paging state stays consistent.
                return new PagedListResult<EvaluationRecord> { Page = page, PageSize = pageSize };
            }

            // A zero or negative filter is collapsed to 0 before the role check.
            long effectiveOrgId = filterOrgId <= 0 ? 0 : filterOrgId;
            // A non-super admin's filter is always overwritten. A user of org 3 asking for org 7
            // is still queried against org 3.
            if (!currentUser.IsSuperAdmin)
            {
                effectiveOrgId = currentUser.OrgId;
            }

            // This is true only for users with neither admin flag. The repository gets UserId
            // alongside it to match the manager.
            bool limitToSelf = !currentUser.IsSuperAdmin && !currentUser.IsOrgAdmin;
            // A null status becomes empty, and any other value is trimmed and upper-cased, so the
            // repository sees one canonical form.
            string normalizedEntryStatus = (filterEntryStatus ?? string.Empty).Trim().ToUpperInvariant();
            // 机构可见范围由 org_id 历史字段保障，列表不再按人员关联机构过滤。
            return _repository.GetByOrgPaged(
                currentUser.OrgId,
                currentUser.IsSuperAdmin,
                limitToSelf,
                currentUser.UserId,
                keyword,
                effectiveOrgId,
                filterEvalType,
                normalizedEntryStatus,
                page,
                pageSize,
                sortColumn,
                sortAscending);
        }

        /// <summary>
        /// 获取当前机构下可选儿童列表。
        /// </summary>
        public List<ChildProfile> GetChildOptions(CurrentUserContext currentUser)
        {
            if (currentUser == null)
            {
                return new List<ChildProfile>();
            }

            // Only children with IsInTraining are offered, sorted by name. There is no manager
            // restriction, so ordinary users see every child the repository returns for their
            // organization.
            return _childRepository.GetByOrg(currentUser.OrgId, currentUser.IsSuperAdmin)
                .Where(item => item.IsInTraining)
                .OrderBy(item => item.ChildName)
                .ToList();
        }

        /// <summary>
        /// 获取当前机构下可选评估人员列表。
        /// </summary>
        public List<AssessorUser> GetAssessorOptions(CurrentUserContext currentUser)
        {
            if (currentUser == null)
            {
                return new List<AssessorUser>();
            }

            // Only Enabled assessors are offered, sorted by RealName.
            return _userRepository.GetByOrg(currentUser.OrgId, currentUser.IsSuperAdmin)
                .Where(item => item.Status == RecordStatus.Enabled)
                .OrderBy(item => item.RealName)
                .ToList();
        }

        /// <summary>
        /// 根据主键获取评估。
        /// </summary>
        public OperationResult<EvaluationRecord> GetById(CurrentUserContext currentUser, long evalId)
        {
            // Ids of zero or below are rejected before any repository call.
            if (currentUser == null || evalId <= 0)
            {
                return OperationResult<EvaluationRecord>.Fail("参数错误。");
            }

            EvaluationRecord item = _repository.GetById(evalId);
            if (item == null)
            {
                return OperationResult<EvaluationRecord>.Fail("评估记录不存在。");
            }

            // 权限边界以评估记录所属机构为准，避免因评估员临时兼管外部机构儿童而丢失可见性。
            if (!currentUser.IsSuperAdmin && item.OrgId != currentUser.OrgId)
            {
                return OperationResult<EvaluationRecord>.Fail("无权限查看其他机构评估。");
            }

            // The manager check runs only after the organization check passes. Org admins skip it
            // and can view every record of their organization.
            if (!currentUser.IsSuperAdmin && !currentUser.IsOrgAdmin && item.ManagerUserId != currentUser.UserId)
            {
                return OperationResult<EvaluationRecord>.Fail("仅可查看本人管理的评估记录。");
            }

            return OperationResult<EvaluationRecord>.Ok(item);
        }

        /// <summary>
        /// 新增评估。
        /// </summary>
        public OperationResult<long> Create(CurrentUserContext currentUser, EvaluationRecord entity)
        {
            if (currentUser == null)
            {
                return OperationResult<long>.Fail("登录信息无效。");
            }

            // The permission check comes before entity validation, so a caller without EVAL_CREATE
            // gets the permission message even for an empty entity.
            if (!currentUser.HasCreateEvalPermission)
            {
                return OperationResult<long>.Fail("无权限执行该操作（权限点：EVAL_CREATE）。");
            }

            if (entity == null || entity.ChildId <= 0)
            {
                return OperationResult<long>.Fail("请选择儿童信息。");
            }

            // The child's stored OrgId, not any value on the entity, decides which organization
            // the new record belongs to.
            ChildProfile child = _childRepository.GetById(entity.ChildId);
            if (child == null)
            {
                return OperationResult<long>.Fail("儿童信息不存在。");
            }

            if (!currentUser.IsSuperAdmin && child.OrgId != currentUser.OrgId)
            {
                return OperationResult<long>.Fail("无权限为其他机构儿童创建评估。");
            }

            // An unset EvalTime means "now". The same value is used for the age check and is
            // stored, so the two cannot disagree.
            DateTime evalTime = entity.EvalTime == default(DateTime) ? DateTime.Now : entity.EvalTime;
            //年龄基准规则：姿势障碍评估(4)和动作运用障碍评估(5)，评估时间月算年龄月，不满36个月则提示不满足要求
            if (entity.EvalType == EvalType.PostureDisorderAssessment || entity.EvalType == EvalType.PraxisDisorderAssessment)
            {
                int ageInMonths = CalculateAgeInMonths(child.BirthDate, evalTime);
                // For example, 35 months fails with the message showing 2 years 11 months
                // (Math.Floor of 35/12 and 35 % 12). 36 months passes.
                if (ageInMonths < 36)
                {
                    string evalName = entity.EvalType == EvalType.PostureDisorderAssessment ? "姿势障碍评估" : "动作运用障碍评估";
                    return OperationResult<long>.Fail(string.Format("{0}要求儿童年龄满3周岁，当前儿童年龄约{1}岁{2}个月，不符合条件。", evalName, Math.Floor((double)ageInMonths / 12), ageInMonths % 12));
                }
            }

            // The organization is the child's, so a super admin creating for another organization
            // is checked against that organization's status and quota.
            Organization organization = _organizationRepository.GetById(child.OrgId);
            if (organization == null || organization.Status != RecordStatus.Enabled)
            {
                return OperationResult<long>.Fail("所属机构不可用。");
            }

            // A quota of zero or below blocks creation. This method only reads AuthQuota and does
            // not change it.
            if (organization.AuthQuota <= 0)
            {
                return OperationResult<long>.Fail("机构授权数不足，无法新建评估。");
            }

            // Any OrgId supplied by the caller is overwritten with the child's.
            entity.OrgId = child.OrgId;
            entity.EvalTime = evalTime;
            // The assessor defaults to the current user when none is given. The manager is always
            // the creating user, which later drives the manager-only checks.
            entity.AssessorUserId = entity.AssessorUserId <= 0 ? currentUser.UserId : entity.AssessorUserId;
            entity.ManagerUserId = currentUser.UserId;

            long id = _repository.Insert(entity);
            return OperationResult<long>.Ok(id);
        }

        /// <summary>
        /// 编辑评估基础信息。
        /// </summary>
        public OperationResult Update(CurrentUserContext currentUser, EvaluationRecord entity)
        {
            if (currentUser == null || entity == null || entity.EvalId <= 0)
            {
                return OperationResult.Fail("参数错误。");
            }

            if (!currentUser.HasEditEvalPermission)
            {
                return OperationResult.Fail("无权限执行该操作（权限点：EVAL_EDIT）。");
            }

            // The stored record, not the submitted entity, is the source of truth for the org and
            // manager checks below.
            EvaluationRecord current = _repository.GetById(entity.EvalId);
            if (current == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            if (!currentUser.IsSuperAdmin && current.OrgId != currentUser.OrgId)
            {
                return OperationResult.Fail("无权限编辑其他机构评估。");
            }

            if (!currentUser.IsSuperAdmin && !currentUser.IsOrgAdmin && current.ManagerUserId != currentUser.UserId)
            {
                return OperationResult.Fail("仅可编辑本人管理的评估记录。");
            }

            ChildProfile child = _childRepository.GetById(entity.ChildId);
            if (child == null)
            {
                return OperationResult.Fail("儿童信息不存在。");
            }

            // This applies even to super admins: a record can only point to a child of its own
            // organization.
            if (child.OrgId != current.OrgId)
            {
                return OperationResult.Fail("不可跨机构调整儿童信息。");
            }

            // EvalType must match the stored value. This also keeps the age rule applied at
            // creation from being bypassed by switching type.
            if (entity.EvalType != current.EvalType)
            {
                return OperationResult.Fail("评估类别创建后不可修改。");
            }

            // The org and manager are restored from the stored record, so an edit cannot move the
            // record or reassign its manager.
            entity.OrgId = current.OrgId;
            entity.ManagerUserId = current.ManagerUserId;
            // Zero affected rows is reported as failure.
            if (_repository.Update(entity) <= 0)
            {
                return OperationResult.Fail("评估更新失败。");
            }

            return OperationResult.Ok("操作成功");
        }

        /// <summary>
        /// 删除评估。
        /// </summary>
        public OperationResult Delete(CurrentUserContext currentUser, long evalId)
        {
            if (currentUser == null || evalId <= 0)
            {
                return OperationResult.Fail("参数错误。");
            }

            if (!currentUser.HasDeleteEvalPermission)
            {
                return OperationResult.Fail("无权限执行该操作（权限点：EVAL_DELETE）。");
            }

            // The same existence, organization and manager checks as GetById are repeated here, in
            // the same order.
            EvaluationRecord item = _repository.GetById(evalId);
            if (item == null)
            {
                return OperationResult.Fail("评估记录不存在。");
            }

            if (!currentUser.IsSuperAdmin && item.OrgId != currentUser.OrgId)
            {
                return OperationResult.Fail("无权限删除其他机构评估。");
            }

            if (!currentUser.IsSuperAdmin && !currentUser.IsOrgAdmin && item.ManagerUserId != currentUser.UserId)
            {
                return OperationResult.Fail("仅可删除本人管理的评估记录。");
            }

            // Zero affected rows is reported as failure.
            if (_repository.Delete(evalId) <= 0)
            {
                return OperationResult.Fail("删除失败。");
            }

            return OperationResult.Ok("操作成功");
        }

        /// <summary>
        /// Counts whole elapsed months, dropping one if the day of the month has not been reached.
        /// For example, born on day 20 and referenced three years later on day 19 gives 36 - 1 =
        /// 35. A reference date before birth is clamped to 0.
        /// </summary>
        private static int CalculateAgeInMonths(DateTime birthDate, DateTime referenceDate)
        {
            int months = (referenceDate.Year - birthDate.Year) * 12;
            months += referenceDate.Month - birthDate.Month;
            if (referenceDate.Day < birthDate.Day)
            {
                months -= 1;
            }
            return Math.Max(0, months);
        }
    }
}
