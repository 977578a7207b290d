using System.ComponentModel;

namespace Zennenex.Entities.ZennenexJob
{
    public enum JobState
    {
        [Description("等待")] Waiting,
        [Description("就绪")] JobReady,
        [Description("运行")] JobRuning,
        [Description("曝光中")] Exposing
    }

    public enum JobType
    {
        [Description("普通")] Normal,
        [Description("单面")] Single,
        [Description("双面")] Double,
        [Description("内层")] 内层,
        [Description("底部内层")] BottomInner,
        [Description("配准")] Registration,
        [Description("光刻")] Lithography,
        [Description("矢量")] Vector,
        [Description("管理员")] Admin,
        [Description("生产")] Production,
        [Description("备份")] Backup,
        [Description("分割")] Split,
        [Description("PCS")] PCS,
        [Description("Panel")] Panel,
        [Description("计划")] Plan,
        [Description("涨缩")] Scale
    }

    /// <summary>
    /// Side of the board a layer is exposed on. The product names the same two sides in several
    /// ways; the aliases share the value of Front or Reverse.
    /// </summary>
    public enum LayerSide
    {
        Front = 0,
        A = 0,
        Top = 0,
        Up = 0,
        Outer = 0,
        Out = 0,
        Reverse = 1,
        B = 1,
        Bottom = 1,
        BACK = 1,
        BottomOrB = 1,
        Down = 1,
        Secondary = 1,
        Inner = 1
    }

    public enum WorkMode
    {
        [Description("双面")] BothSide = 0,
        DoubleSide = 0,
        DoubleSided = 0,
        [Description("单面")] OneSide = 1,
        [Description("翻板阻焊")] TurnoverSM = 2
    }

    public enum AlignmentType
    {
        [Description("不对位")] NoAlignment,
        [Description("CCD对位")] CCD,
        [Description("中心对位")] AfterCenter,
        [Description("飞拍对位")] FlyPhoto
    }

    /// <summary>
    /// How the registration scale of a job is obtained; also used as the registration fit mode
    /// (Similarity/Linear/NonLinear/Off).
    /// </summary>
    public enum ScaleMode
    {
        [Description("无")] 无 = 0,
        [Description("无")] Off = 0,
        [Description("手动")] Manual,
        [Description("标定")] CALI,
        [Description("单次调整")] 单次调整,
        [Description("光源补偿")] 光源补偿,
        [Description("补偿涨缩")] 补偿涨缩,
        [Description("光源全局涨缩参数")] 光源全局涨缩参数,
        [Description("内外层半自动")] 内外层半自动,
        [Description("BLED全局涨缩参数")] BLED全局涨缩参数,
        [Description("涨缩到标准分版")] SCALE2STANDART_SAEPARATION,
        [Description("涨缩到老化误差")] SCALE2AGING_ERROR,
        [Description("固定曝光")] FIX_EXPOSURE,
        [Description("相似变换")] SimilarityScale = 20,
        [Description("相似变换")] Similarity = 20,
        [Description("线性变换")] LinearScale = 21,
        [Description("线性变换")] Linear = 21,
        [Description("非线性变换")] NonLinear = 22,
        [Description("两点三区域")] TwoPointThreeArea,
        [Description("AB交叉")] CrossAB
    }

    public enum GraphPolarity
    {
        [Description("正片")] Positive,
        [Description("负片")] Negative
    }

    public enum ResistPolarity
    {
        [Description("正性")] Positive,
        [Description("负性")] Negative
    }

    /// <summary>
    /// Horizontal placement of the pattern on the board format.
    /// </summary>
    public enum HorizontalMode
    {
        [Description("左对齐")] Left,
        [Description("居中")] Center,
        [Description("右对齐")] Right
    }

    /// <summary>
    /// Vertical placement of the pattern on the board format.
    /// </summary>
    public enum VerticalMode
    {
        [Description("下对齐")] Bottom,
        [Description("居中")] Center,
        [Description("上对齐")] Top
    }
}
