using System.ComponentModel;

namespace Zennenex.CommonUI.Graph
{
    /// <summary>
    /// Macros an auxiliary text may hold, written {Name} or {Name:format}; they are filled when
    /// the board is printed.
    /// </summary>
    public enum AuxiliaryContentMacro
    {
        [Description("机台编号")] MachineSN,
        [Description("日期")] Date,
        [Description("时间")] Time,
        [Description("涨缩X")] ScaleX,
        [Description("涨缩Y")] ScaleY,
        [Description("计数")] Count,
        [Description("操作员")] Worker,
        [Description("台面")] Table,
        [Description("板序")] BoardIndex
    }
}
