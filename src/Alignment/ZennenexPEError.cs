/*
 * Compares the distance between two marks in three ways: between the reference world positions,
 * between the raw camera positions, and between the camera positions mapped through the matrix.
 * PED is the mapped distance minus the reference distance, and TDE is the camera distance minus
 * the reference distance, both multiplied by 1000 for the um text. TS is the ratio of reference
 * distance to camera distance. A null matrix leaves the errors NaN and TS at 1.
 */
using System;
using Zennenex.Entities.ZennenexExposure;
using Zennenex.Kernal._2D;
using Zennenex.Product;
using Zennenex.Product.Configuration;

namespace Zennenex.Services.Alignment
{
    public class ZennenexPEError
    {
        public double PeX { get; } = double.NaN;

        public double PeY { get; } = double.NaN;

        public double PED { get; } = double.NaN;
        /// <summary>
        /// Truth Distance Error
        /// </summary>
        public double TDE { get; } = double.NaN;

        public double TS { get; } = 1;

        public ZennenexPEError(RuntimeMarkInfo first, RuntimeMarkInfo second, Matrix cam2WorldMatrix)
        {
            if (cam2WorldMatrix == null) return;
            var cam1 = first.GetCamPosition();
            var reference1 = first.RealWorldPosition;
            var finalposition1 = cam2WorldMatrix.Transform(cam1);
            var cam2 = second.GetCamPosition();
            var reference2 = second.RealWorldPosition;
            var finalposition2 = cam2WorldMatrix.Transform(cam2);
            var rd = reference1.GetDistance(reference2);
            var cd = cam1.GetDistance(cam2);
            var fd = finalposition2.GetDistance(finalposition1);
            PED = (fd - rd) * 1000.0;
            TDE = (cd - rd) * 1000.0;
            // With a reference distance of 100.000 and a camera distance of 100.010, TDE is 10.0
            // and TS is 0.9999. A zero camera distance makes the ratio infinite or NaN.
            TS = Math.Abs(rd / cd);
        }

        public ZennenexPEError(RuntimeMarkInfo first, RuntimeMarkInfo second, Matrix cam2WorldMatrix, Matrix innerOffsetMatrix)
        {
            if (cam2WorldMatrix == null) return;
            if (innerOffsetMatrix == null) return;
            // The inverse inner offset is composed with the camera matrix before mapping, as in
            // ZennenexJEError.
            var finalMatrix = innerOffsetMatrix.Invert() * cam2WorldMatrix;
            var cam1 = first.GetCamPosition();
            var reference1 = first.RealWorldPosition;
            var finalposition1 = finalMatrix.Transform(cam1);
            var cam2 = second.GetCamPosition();
            var reference2 = second.RealWorldPosition;
            var finalposition2 = finalMatrix.Transform(cam2);
            var rd = reference1.GetDistance(reference2);
            var cd = cam1.GetDistance(cam2);
            var fd = finalposition2.GetDistance(finalposition1);
            // In 模拟 calibration mode, TDE and TS compare against the distance between the two
            // marks' alignment positions instead of their reference positions. PED is computed the
            // same way in both branches.
            if (SystemConfiguration.Instance.Calibmode == CalibMode.模拟)
            {
                first.GetAligmentPos(out PointD alignPos1);
                second.GetAligmentPos(out PointD alignPos2);
                var alignDistance = alignPos1.GetDistance(alignPos2);
                PED = (fd - rd) * 1000.0;
                TDE = (cd - alignDistance) * 1000.0;
                TS = Math.Abs(alignDistance / cd);
            }
            else
            {
                PED = (fd - rd) * 1000.0;
                TDE = (cd - rd) * 1000.0;
                TS = Math.Abs(rd / cd);
            }
        }

        public override string ToString()
        {
            return $"PED={PED:F3} um,TDE={TDE:F3} um,TS={TS:F7}";
        }
    }
}
