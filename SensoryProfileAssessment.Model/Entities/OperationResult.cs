namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 操作结果实体。
    /// 作用：BLL 层执行新增、修改、删除、登录等操作后，向窗体层返回成功或失败原因。
    /// 窗体层不要直接拼装 SQL 或判断数据库规则，而是通过该实体展示提示信息。
    /// </summary>
    public class OperationResult
    {
        /// <summary>
        /// 操作是否成功。
        /// true 表示成功，false 表示失败。
        /// </summary>
        public bool Success { get; protected set; }

        /// <summary>
        /// 操作结果提示信息。
        /// 成功时可显示“操作成功”，失败时显示具体原因，例如“手机号已存在”“档号已被使用”等。
        /// </summary>
        public string Message { get; protected set; }

        /// <summary>
        /// 创建操作成功结果。
        /// BLL 操作完成后可以直接返回 OperationResult.Ok()。
        /// </summary>
        public static OperationResult Ok(string message = "操作成功")
        {
            // Success and Message have protected setters, so outside code gets instances only
            // through Ok and Fail and cannot change them afterward.
            return new OperationResult { Success = true, Message = message };
        }

        /// <summary>
        /// 创建操作失败结果。
        /// 所有业务校验、账号禁用、名额超限、数据库异常等失败原因都应通过 Message 返回给窗体。
        /// </summary>
        public static OperationResult Fail(string message)
        {
            // Fail passes the message through unchanged, so a null message gives a failure with no
            // text for the form to show.
            return new OperationResult { Success = false, Message = message };
        }
    }
}
