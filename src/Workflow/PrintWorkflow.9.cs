namespace Zennenex.Services.Workflow
{
    /// <summary>
    /// Print 工作流默认实现
    /// </summary>
    public partial class PrintWorkflow : ServiceBase
    {
        /// <summary>
        /// Created once in the static initializer; every caller shares this one workflow.
        /// </summary>
        private static readonly PrintWorkflow _instance = new PrintWorkflow();
    }
}
