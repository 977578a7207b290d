using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Kernal._2D;

namespace Zennenex.Kernal.Utity
{
    /// <summary>
    /// Least-squares fits of a transform that maps source points onto target points (same count,
    /// same order). Points are normalised (centroid at 0, mean distance √2) before fitting, so
    /// stage coordinates of hundreds of mm stay well conditioned.
    /// </summary>
    public static class SimpleMath
    {
        #region fits
        /// <summary>Rotation, uniform scale and shift (4 parameters); needs 2 points.</summary>
        public static Matrix SimilarityTransform(this IList<PointD> source, IList<PointD> target)
        {
            return Fit(source, target, 2, (p, q) => new[]
            {
                new[] { p.X, -p.Y, 1, 0, q.X },
                new[] { p.Y, p.X, 0, 1, q.Y }
            }, h => new[] { h[0], -h[1], h[2], h[1], h[0], h[3], 0, 0, 1 });
        }

        /// <summary>The same similarity fit, used on mirrored source points.</summary>
        public static Matrix SimilarityTransform_2(this IList<PointD> source, IList<PointD> target) => SimilarityTransform(source, target);

        /// <summary>General affine map (6 parameters); needs 3 points.</summary>
        public static Matrix AffineTransform(this IList<PointD> source, IList<PointD> target)
        {
            return Fit(source, target, 3, (p, q) => new[]
            {
                new[] { p.X, p.Y, 1, 0, 0, 0, q.X },
                new[] { 0, 0, 0, p.X, p.Y, 1, q.Y }
            }, h => new[] { h[0], h[1], h[2], h[3], h[4], h[5], 0, 0, 1 });
        }

        /// <summary>Projective map (8 parameters, M33 = 1); needs 4 points.</summary>
        public static Matrix ProjectionTransform(this IList<PointD> source, IList<PointD> target)
        {
            return Fit(source, target, 4, (p, q) => new[]
            {
                new[] { p.X, p.Y, 1, 0, 0, 0, -p.X * q.X, -p.Y * q.X, q.X },
                new[] { 0, 0, 0, p.X, p.Y, 1, -p.X * q.Y, -p.Y * q.Y, q.Y }
            }, h => new[] { h[0], h[1], h[2], h[3], h[4], h[5], h[6], h[7], 1 });
        }
        #endregion

        #region solving
        /// <summary>
        /// Builds one equation row pair per point pair (coefficients then right-hand side) in
        /// normalised coordinates, solves them and undoes the normalisation.
        /// </summary>
        private static Matrix Fit(IList<PointD> source, IList<PointD> target, int minimum,
            Func<PointD, PointD, double[][]> rows, Func<double[], double[]> toMatrix)
        {
            if (source.Count != target.Count)
                throw new ArgumentException("source and target point counts differ");
            if (source.Count < minimum)
                throw new ArgumentException(string.Format("at least {0} point pairs are needed, got {1}", minimum, source.Count));

            var ns = Normalisation(source);
            var nt = Normalisation(target);
            var equations = source.Zip(target, (p, q) => rows(ns.Transform(p), nt.Transform(q))).SelectMany(r => r).ToList();
            var fitted = new Matrix(toMatrix(SolveLeastSquares(equations)));
            var result = nt.Invert() * fitted * ns;
            // Scales a projective result back to M33 = 1.
            var m = result.Storage;
            return m[8] == 0 || m[8] == 1 ? result : new Matrix(m.Select(v => v / m[8]).ToArray());
        }

        private static Matrix Normalisation(IList<PointD> points)
        {
            var cx = points.Average(p => p.X);
            var cy = points.Average(p => p.Y);
            var mean = points.Average(p => Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)));
            var s = mean > 0 ? Math.Sqrt(2) / mean : 1;
            return Matrix.CreateDefault().Offset(-cx, -cy).Scale(s, s);
        }

        /// <summary>Solves the normal equations AᵀA h = Aᵀb by Gauss elimination with partial pivoting.</summary>
        private static double[] SolveLeastSquares(List<double[]> equations)
        {
            var n = equations[0].Length - 1;
            var a = new double[n, n + 1];
            foreach (var e in equations)
                for (var i = 0; i < n; i++)
                    for (var j = 0; j <= n; j++)
                        a[i, j] += e[i] * e[j];

            for (var col = 0; col < n; col++)
            {
                var pivot = col;
                for (var r = col + 1; r < n; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-12)
                    throw new InvalidOperationException("the points do not determine the transform (degenerate layout)");
                for (var j = 0; j <= n; j++)
                {
                    var t = a[col, j]; a[col, j] = a[pivot, j]; a[pivot, j] = t;
                }
                for (var r = 0; r < n; r++)
                {
                    if (r == col) continue;
                    var f = a[r, col] / a[col, col];
                    for (var j = col; j <= n; j++) a[r, j] -= f * a[col, j];
                }
            }
            var h = new double[n];
            for (var i = 0; i < n; i++) h[i] = a[i, n];
            for (var i = 0; i < n; i++) h[i] /= a[i, i];
            return h;
        }
        #endregion
    }
}
