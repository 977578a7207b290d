// Stands in for the parameter classes of the product's mark-finding vision library (see
// MVService.cs): what the callers set before a search.
using Zennenex.Kernal.Mark;

namespace Zennenex.MachineVision.Extrator
{
    /// <summary>What every circle search is given.</summary>
    public abstract class MarkExtractParam
    {
        /// <summary>Least fill of a found blob against the ellipse of its size, 0..1.</summary>
        public float Score { get; set; } = 0.6f;

        /// <summary>Dark: the mark is darker than the image around it; Light: brighter.</summary>
        public BackGround Background { get; set; }

        /// <summary>Expected circle radius in pixels.</summary>
        public float Radius { get; set; }

        /// <summary>Circles that make up one mark.</summary>
        public int CircleNum { get; set; } = 1;

        /// <summary>Least grey-level contrast of a mark to the background, as a fraction of 100 levels.</summary>
        internal abstract double Contrast { get; }
    }
}

namespace Zennenex.MachineVision.Extrator.Circle
{
    /// <summary>Search for single circles.</summary>
    public class CircleExtractParam : MarkExtractParam
    {
        public double EdgeStrength { get; set; } = 0.3;

        public double OutOfFocusScore { get; set; }

        internal override double Contrast => EdgeStrength;
    }
}

namespace Zennenex.MachineVision.Extrator.SunCircle
{
    /// <summary>Search for a mark made of CircleNum circles; its centre is the centre of the circles.</summary>
    public class SunCircleExtractParam : MarkExtractParam
    {
        public double edge_Strength { get; set; } = 0.3;

        public double outOfFocusScore { get; set; }

        internal override double Contrast => edge_Strength;
    }
}
