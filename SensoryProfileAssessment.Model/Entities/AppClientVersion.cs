using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// PC端版本记录。
    /// 对应表：AppClientVersion
    /// </summary>
    public class AppClientVersion
    {
        /// <summary>
        /// 版本记录主键
        /// </summary>
        public long AppVersionId { get; set; }

        /// <summary>
        /// 应用名称
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// 目标版本号
        /// </summary>
        public string VersionNo { get; set; }

        /// <summary>
        /// 最低要求版本
        /// </summary>
        public string MinRequiredVersion { get; set; }

        /// <summary>
        /// 是否强制升级
        /// </summary>
        public bool IsMandatory { get; set; }

        /// <summary>
        /// 安装包下载地址
        /// </summary>
        public string PackageUrl { get; set; }

        /// <summary>
        /// 安装包SHA256哈希
        /// </summary>
        public string PackageSha256 { get; set; }

        /// <summary>
        /// 安装包大小
        /// </summary>
        public long? PackageSize { get; set; }

        /// <summary>
        /// 更新说明
        /// </summary>
        public string ReleaseNotes { get; set; }

        /// <summary>
        /// 数据库脚本基线版本
        /// </summary>
        public int? DbScriptBaseline { get; set; }

        /// <summary>
        /// 发布渠道：internal/public
        /// </summary>
        public string Channel { get; set; }

        /// <summary>
        /// 机构范围：all/orgId列表
        /// </summary>
        public string OrgScope { get; set; }

        /// <summary>
        /// 是否启用：0禁用/1启用
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// 发布时间
        /// </summary>
        public DateTime PublishedAt { get; set; }

        /// <summary>
        /// 创建人
        /// </summary>
        public long? CreatedBy { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>
    /// 升级决策结果
    /// </summary>
    public class AppUpgradeDecision
    {
        /// <summary>
        /// 是否存在可用的更新
        /// </summary>
        public bool HasUpdate { get; set; }

        /// <summary>
        /// 是否强制升级
        /// </summary>
        public bool IsMandatory { get; set; }

        /// <summary>
        /// 当前本地版本
        /// </summary>
        public string LocalVersion { get; set; }

        /// <summary>
        /// 目标最新版本
        /// </summary>
        public string TargetVersion { get; set; }

        /// <summary>
        /// 最低要求版本
        /// </summary>
        public string MinRequiredVersion { get; set; }

        /// <summary>
        /// 安装包下载地址
        /// </summary>
        public string PackageUrl { get; set; }

        /// <summary>
        /// 安装包SHA256哈希
        /// </summary>
        public string PackageSha256 { get; set; }

        /// <summary>
        /// 更新说明
        /// </summary>
        public string ReleaseNotes { get; set; }

        /// <summary>
        /// 发布渠道
        /// </summary>
        public string Channel { get; set; }

        /// <summary>
        /// 结论消息提示
        /// </summary>
        public string Message { get; set; }
    }
}
