using Zennenex.Product.Configuration;
using Zennenex.Services.OnlineFlow;

namespace Zennenex.Start
{
    /// <summary>
    /// Online (production-line) mode: the check the start runs before the loader line feeds the
    /// tables, and what the online flow shows (its steps come as messages, its dialogs here).
    /// </summary>
    public partial class Shell
    {
        private static OnlineFlow Online => OnlineFlow.Instance;

        private void OnlineCheck(string[] args)
        {
            var passed = Online.CheckOnlineModeConditions();
            _out.WriteLine("online mode {0}: conditions {1}", OnlineConfiguration.Instance.OnlineMode ? "on" : "off", passed ? "passed" : "refused");
        }

        /// <summary>Prints the online flow's dialogs and answers them as the window does, and the boards taken off the NG list.</summary>
        private void PrintOnlineEvents()
        {
            Online.MessWaitConfirmEvent += Confirm;
            Online.UpdateNGBoardList += board => _out.WriteLine("board {0} off the NG list", board);
        }
    }
}
