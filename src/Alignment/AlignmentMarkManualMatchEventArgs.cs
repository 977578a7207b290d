/*
 * Two event argument types for alignment marks. One carries the marks that still have no confirmed
 * match, grouped by region rectangle, together with the platform. The other carries a single
 * grabbed mark. Handlers of the first type report a manual match through the settable Success
 * flag.
 */
using System;
using System.Collections.Generic;
using Zennenex.Entities.ZennenexJob.ProductMap;
using Zennenex.Kernal._2D;
using Zennenex.Product;

namespace Zennenex.Services.Alignment
{
    /// <summary>
    /// 掩膜对位警告提示的事件参数。
    /// </summary>
    public class AlignmentMarkManualMatchEventArgs : EventArgs
    {
        public AlignmentMarkManualMatchEventArgs(IDictionary<RectD, List<RuntimeMarkInfo>> notMatchedMarks, ITableConfiguration platform)
        {
            NotMatchedMarks = notMatchedMarks;
            NotMatchedplatform = platform;
            // Success starts false and can only be changed by a handler, because the marks and
            // platform have private setters and are fixed at construction.
            Success = false;
        }
        /// <summary>
        /// 确认是否已经手动匹配成功。
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// 尚未确认的匹配图形。
        /// </summary>
        public IDictionary<RectD, List<RuntimeMarkInfo>> NotMatchedMarks { get; private set; }
        /// <summary>
        /// 匹配图形
        /// </summary>
        public ITableConfiguration NotMatchedplatform { get; private set; }
    }

    /// <summary>
    /// 特殊对位点左右区分后，需要内部程序记住左右，返回左右下标。
    /// </summary>
    public class AlignmentMarkGrappedEventArgs : EventArgs
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="mark">对位图形。</param>
        public AlignmentMarkGrappedEventArgs(RuntimeMarkInfo mark)
        {
            Mark = mark;
        }
        /// <summary>
        /// 对位图形。
        /// </summary>
        public RuntimeMarkInfo Mark { get; }
    }
}
