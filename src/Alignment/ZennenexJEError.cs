/*
 * Measures how far one mark lands from its reference world position when its camera position is
 * mapped through a camera-to-world matrix. The result is X, Y and straight-line errors multiplied
 * by 1000 and printed as um. The values stay NaN when a needed matrix is null.
 */
using Zennenex.Kernal._2D;
using Zennenex.Product;

namespace Zennenex.Services.Alignment
{
    public class ZennenexJEError
    {
        public double JEX { get; } = double.NaN;

        public double JEY { get; } = double.NaN;

        public double JED { get; } = double.NaN;

        public ZennenexJEError(RuntimeMarkInfo mark, Matrix cam2WorldMatrix)
        {
            if (cam2WorldMatrix == null) return;
            var mapped = cam2WorldMatrix.Transform(mark.GetCamPosition());
            var reference = mark.RealWorldPosition;
            // A mapped X of 10.0021 against a reference X of 10.0000 gives a JEX of 2.1.
            JEX = ((mapped.X - reference.X) * 1000.0);
            JEY = ((mapped.Y - reference.Y) * 1000.0);
            JED = mapped.GetDistance(reference) * 1000.0;
        }

        public ZennenexJEError(RuntimeMarkInfo mark, Matrix cam2WorldMatrix, Matrix innerOffsetMatrix)
        {
            if (cam2WorldMatrix == null) return;
            if (innerOffsetMatrix == null) return;
            // Composes the inverse of the inner offset matrix with the camera matrix, so the
            // offset is taken out before the mapped position is compared.
            var finalMatrix = innerOffsetMatrix.Invert() * cam2WorldMatrix;
            var mapped = finalMatrix.Transform(mark.GetCamPosition());
            var reference = mark.RealWorldPosition;
            JEX = ((mapped.X - reference.X) * 1000.0);
            JEY = ((mapped.Y - reference.Y) * 1000.0);
            JED = mapped.GetDistance(reference) * 1000.0;
        }

        public override string ToString()
        {
            return $"JEX={JEX:F3} um,JEY={JEY:F3} um,JED={JED:F3} um";
        }
    }
}
