namespace Zennenex.JobDesigner.ViewModel
{
    /// <summary>
    /// Corner of a panel cell the board is anchored to; graphics files are drawn from the
    /// bottom-left corner.
    /// </summary>
    public enum DefaultExposurePos
    {
        BottonLeft,
        TopLeft,
        BottonRight,
        TopRight
    }

    /// <summary>
    /// Which jobs a job list shows.
    /// </summary>
    public enum UcJobViewType
    {
        /// <summary>
        /// Jobs with boards still to print.
        /// </summary>
        ReadyPrint,

        /// <summary>
        /// Jobs whose layers have all printed their copies.
        /// </summary>
        FinishPrint
    }
}
