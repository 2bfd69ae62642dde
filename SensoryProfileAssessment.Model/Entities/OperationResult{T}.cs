namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 带返回数据的操作结果。
    /// 作用：登录成功后除了告诉窗体“成功”，还要返回当前用户上下文。
    /// </summary>
    /// <typeparam name="T">返回数据类型，例如 CurrentUserContext。</typeparam>
    public class OperationResult<T> : OperationResult
    {
        /// <summary>
        /// 操作成功后返回的数据对象。
        /// 例如登录成功后返回 CurrentUserContext。
        /// </summary>
        public T Data { get; private set; }

        /// <summary>
        /// 创建带数据的成功结果。
        /// </summary>
        public static OperationResult<T> Ok(T data, string message = "操作成功")
        {
            // Data has a private setter, so this factory is the only way a successful typed result
            // gets its payload.
            return new OperationResult<T> { Data = data, Message = message, Success = true };
        }

        /// <summary>
        /// 创建带数据的失败结果，一般 Data 为 null。
        /// </summary>
        public static new OperationResult<T> Fail(string message)
        {
            // The new modifier hides the base Fail, so a call through OperationResult<T> returns
            // the typed result with Data left at its default, null for reference types.
            return new OperationResult<T> { Message = message, Success = false };
        }
    }
}
