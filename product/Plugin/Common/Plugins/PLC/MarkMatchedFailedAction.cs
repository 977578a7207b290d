namespace Zennenex.Plugin.Common.Plugins.PLC
{
    /// <summary>What alignment does when marks are not found.</summary>
    public enum MarkMatchedFailedAction
    {
        /// <summary>Ask the operator to match the marks by hand.</summary>
        Manual = 0,
        /// <summary>Stop with an error.</summary>
        Exception = 1,
        /// <summary>Operator fits the missing marks.</summary>
        Manual_Fitting_Mode = 2,
        /// <summary>Board fails.</summary>
        Failed_Mode = 3
    }
}
