/*
 * Child profile operations scoped by organization. Listing and paging pass the caller's org and
 * super-admin flag to the repository. Create, update and delete first check the caller and the
 * target record, then write. Callers who are not super admins can only act on profiles in their
 * own org, while super admins may act across orgs. Mutations report problems through
 * OperationResult failures rather than exceptions.
 */
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.DAL.Repositories;
using System.Collections.Generic;

namespace SensoryProfileAssessment.BLL.Services
{
    public class ChildProfileService
    {
        /// <summary>
        /// Each service instance creates its own repository, so there is no shared state between
        /// services.
        /// </summary>
        private readonly ChildProfileRepository _repository = new ChildProfileRepository();

        public List<ChildProfile> GetList(CurrentUserContext currentUser)
        {
            // With no caller context, an empty list is returned and the repository is never
            // queried.
            if (currentUser == null)
                return new List<ChildProfile>();
            return _repository.GetByOrg(currentUser.OrgId, currentUser.IsSuperAdmin);
        }

        public PagedListResult<ChildProfile> GetPagedList(
            CurrentUserContext currentUser,
            string keyword,
            int trainingStatus,
            int page,
            int pageSize,
            string sortColumn,
            bool sortAscending)
        {
            // Returns an empty result that still echoes the requested page and size, so paging UI
            // can render.
            if (currentUser == null)
                return new PagedListResult<ChildProfile> { Page = page, PageSize = pageSize };
            return _repository.GetByOrgPaged(
                currentUser.OrgId,
                currentUser.IsSuperAdmin,
                keyword,
                trainingStatus,
                page,
                pageSize,
                sortColumn,
                sortAscending);
        }

        public OperationResult<long> Create(CurrentUserContext currentUser, ChildProfile entity)
        {
            if (currentUser == null) return OperationResult<long>.Fail("登录信息无效。");
            if (entity == null || string.IsNullOrWhiteSpace(entity.ChildName)) return OperationResult<long>.Fail("儿童姓名不能为空。");

            // Non-super-admins are always pinned to their own OrgId. A super admin keeps a
            // supplied positive OrgId and otherwise falls back to their own. For example, a super
            // admin in org 3 creating with OrgId 0 gets 3, and creating with OrgId 7 keeps 7.
            if (!currentUser.IsSuperAdmin)
                entity.OrgId = currentUser.OrgId;
            else if (entity.OrgId <= 0)
                entity.OrgId = currentUser.OrgId;

            // This only fails when the caller's own OrgId is also zero or negative.
            if (entity.OrgId <= 0)
                return OperationResult<long>.Fail("当前账号未绑定有效机构，无法创建儿童档案。");

            entity.CreatedBy = currentUser.UserId;
            // A SqlException from the insert becomes a failure about an invalid org, and any other
            // exception type propagates to the caller.
            try
            {
                return OperationResult<long>.Ok(_repository.Insert(entity), "操作成功");
            }
            catch (System.Data.SqlClient.SqlException)
            {
                return OperationResult<long>.Fail("保存失败：机构信息无效或不存在，请检查当前账号所属机构。");
            }
        }

        public OperationResult Update(CurrentUserContext currentUser, ChildProfile entity)
        {
            if (currentUser == null || entity == null || entity.ChildId <= 0) return OperationResult.Fail("参数错误。");
            var exist = _repository.GetById(entity.ChildId);
            if (exist == null) return OperationResult.Fail("儿童信息不存在。");
            if (!currentUser.IsSuperAdmin && exist.OrgId != currentUser.OrgId) return OperationResult.Fail("无权限编辑其他机构数据。");
            // OrgId and CreatedBy are taken from the stored row, so an edit cannot move a profile
            // to another org or change its creator.
            entity.OrgId = exist.OrgId;
            entity.CreatedBy = exist.CreatedBy;
            // A repository count of zero or less is treated as a failed update.
            if (_repository.Update(entity) <= 0) return OperationResult.Fail("儿童信息更新失败。");
            return OperationResult.Ok("操作成功");
        }

        public OperationResult Delete(CurrentUserContext currentUser, long childId)
        {
            if (currentUser == null || childId <= 0) return OperationResult.Fail("参数错误。");
            var exist = _repository.GetById(childId);
            if (exist == null) return OperationResult.Fail("儿童信息不存在。");
            if (!currentUser.IsSuperAdmin && exist.OrgId != currentUser.OrgId) return OperationResult.Fail("无权限删除其他机构数据。");
            if (_repository.Delete(childId) <= 0) return OperationResult.Fail("删除失败。");
            return OperationResult.Ok("操作成功");
        }
    }
}
