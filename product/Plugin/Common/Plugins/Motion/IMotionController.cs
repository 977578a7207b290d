using System.Collections.Generic;
using Zennenex.Kernal.Thread;

namespace Zennenex.Plugin.Common.Plugins.Motion
{
    /// <summary>A motion controller plugin and its axes.</summary>
    public interface IMotionController : IPlugin
    {
        List<IAxis> Axes { get; }

        /// <summary>Moves several axes of this controller together; NaN velocity means each axis' own.</summary>
        ZennenexHandle BeginMove(IDictionary<IAxis, double> targets, double velocity = double.NaN);

        /// <summary>Stops every axis at once.</summary>
        void HaltAll();

        /// <summary>True when the safety light grating guarding the axis is clear.</summary>
        bool boolGrating(int axisId);

        /// <summary>Loads a program into a controller buffer and runs it.</summary>
        void RunBuffer(int buffer, string program);
    }
}
