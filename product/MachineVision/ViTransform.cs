using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Kernal._2D;

namespace Zennenex.MachineVision
{
    /// <summary>Transform fits of the vision calibration library.</summary>
    public static class ViTransform
    {
        /// <summary>
        /// Least-squares rigid map (rotation and shift, no scale) of the source points onto the
        /// target points, as a homogeneous 3x3 matrix; needs 2 point pairs.
        /// </summary>
        public static Matrix ViRigidTransform3D(List<PointD> source, List<PointD> target)
        {
            if (source.Count != target.Count || source.Count < 2)
                throw new ArgumentException("a rigid fit needs at least 2 point pairs of equal count");
            var sx = source.Average(p => p.X);
            var sy = source.Average(p => p.Y);
            var tx = target.Average(p => p.X);
            var ty = target.Average(p => p.Y);
            double dot = 0, cross = 0;
            for (var i = 0; i < source.Count; i++)
            {
                double ax = source[i].X - sx, ay = source[i].Y - sy, bx = target[i].X - tx, by = target[i].Y - ty;
                dot += ax * bx + ay * by;
                cross += ax * by - ay * bx;
            }
            var angle = Math.Atan2(cross, dot);
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Matrix(new[] { c, -s, tx - (c * sx - s * sy), s, c, ty - (s * sx + c * sy), 0, 0, 1 });
        }
    }
}
