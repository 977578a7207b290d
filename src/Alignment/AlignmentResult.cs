/*
 * Holds the outcome of an alignment, meaning a matrix together with the marks it was computed from
 * and, optionally, error tables per mark. It also defines event arguments that carry several such
 * results, keyed by a pair of rectangles, out to subscribers for confirmation.
 */
using System;
using System.Collections.Generic;
using Zennenex.Kernal._2D;
using Zennenex.Product;

namespace Zennenex.Services.Alignment
{
    public class AlignmentResult
    {
        public AlignmentResult(Matrix matrix, IReadOnlyList<RuntimeMarkInfo> marks)
        {
            Matrix = matrix;
            Marks = marks;
        }

        public Zennenex.Kernal._2D.Matrix Matrix { get; set; }

        public IReadOnlyList<RuntimeMarkInfo> Marks { get; }

        /// <summary>
        /// Neither constructor sets this or PEError, so both stay null until a caller assigns them.
        /// </summary>
        public IDictionary<RuntimeMarkInfo, ZennenexJEError> JEError { get; set; }

        /// <summary>
        /// Errors are nested by two marks, so a lookup needs both the outer mark and the inner
        /// mark.
        /// </summary>
        public IDictionary<RuntimeMarkInfo, IDictionary<RuntimeMarkInfo, ZennenexPEError>> PEError { get; set; }
    }

    /// <summary>
    /// 当程序找到相应的固定点，并自按计算得到对位矩阵之后，将结果放入此类参与传递，
    /// 订阅此事件的函数将有机会操作此结果。
    /// 订阅此事件的函数来校验工作和运动偏差以验证之；或进行手动的工作偏差补偿，
    /// 然后函数返回boolean型值false将阻止自动运行，否则将继续执行余下一系列任务，包括最后的自动对位，移动参考点处进行固定点查找等
    /// </summary>
    public class AlignmentResultManualConfirmEventArgs : EventArgs
    {
        public AlignmentResultManualConfirmEventArgs(ITableConfiguration table, IDictionary<(RectD, RectD), AlignmentResult> alignmentResult)
        {
            Table = table;
            AlignmentResult = alignmentResult;
            // Success starts false in both constructors, so a subscriber must set it to true
            // explicitly for the run to count as confirmed.
            Success = false;
        }

        /// <summary>
        /// 因没有窗口模式，使用此方法来建立一个该事件的参数
        /// </summary>
        public AlignmentResultManualConfirmEventArgs(IDictionary<(RectD, RectD), AlignmentResult> alignmentResult)
        {
            // Table is left null with this constructor.
            AlignmentResult = alignmentResult;
            Success = false;
        }

        public bool Success { get; set; }
        public IDictionary<(RectD, RectD), AlignmentResult> AlignmentResult { get; private set; }
        public ITableConfiguration Table { get; set; }
    }
}
