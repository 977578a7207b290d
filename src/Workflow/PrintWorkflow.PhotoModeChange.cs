/*
 * Declares a parameterless delegate type nested in the partial PrintWorkflow class.
 */
namespace Zennenex.Services.Workflow
{
    public partial class PrintWorkflow : ServiceBase
    {
        /// <summary>
        /// Handlers take no arguments and return nothing, so callers pass no data.
        /// </summary>
        public delegate void PhotoModeChangedHandler();
    }
}
