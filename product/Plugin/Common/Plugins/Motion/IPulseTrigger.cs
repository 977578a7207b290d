using System.Collections.Generic;
using Zennenex.Kernal._2D;

namespace Zennenex.Plugin.Common.Plugins.Motion
{
    /// <summary>
    /// Position-synchronised pulse output (PEG): fires pulses to the DLPs/cameras as an axis
    /// passes given positions.
    /// </summary>
    public interface IPulseTrigger : IPlugin
    {
        /// <summary>Evenly spaced pulses from start to end every distance; single = one pulse per position.</summary>
        void SetTrigger(IAxis axis, double pulseOnTimeMs, double pulseTotalTimeMs, double start, double end, double distance, bool single);

        /// <summary>Pulses at the given drive positions, multiple pulses per position.</summary>
        void SetRandomTrigger(IAxis axis, List<PointD> drivePositions, int multiple, double pulseOnTimeMs, double pulseTotalTimeMs);

        /// <summary>Pulses at positions[firstIndex..lastIndex] (drive units), bound to a name.</summary>
        void SetRandomTrigger(IAxis axis, double pulseOnTimeMs, List<double> positions, int firstIndex, int lastIndex, string bindName);

        /// <summary>One pulse at the axis' current position.</summary>
        void SetCurrentTrigger(IAxis axis, double pulseOnTimeMs, string bindName);

        /// <summary>Positions the controller's 2D error map gives for the drive positions (zone of the map).</summary>
        List<PointD> GetRPositions(int zoneId, PointD[] drivePositions);

        void StartTrigger(IAxis axis);

        void StopTrigger(IAxis axis, string bindName);

        /// <summary>Routes the PEG output to the given axis.</summary>
        void SwitchPEG(IAxis axis);
    }
}
