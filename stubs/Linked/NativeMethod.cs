// Stand-in for the native VIcalib stage calibration library (VIcalib2_* exports) that
// Zennenex.Services.Coordinates.VIcalibcompensate calls. It reads each coordinate system's
// compensation grid from its .data file and maps ruler (controller) XY to real XY.
//
// .data format (plain text, '#' starts a comment, positions in mm, errors in µm):
//   origin <x0> <y0>        position of grid node (0, 0)
//   step <dx> <dy>          distance between grid nodes
//   size <nx> <ny>          number of nodes along X and Y
//   <i> <j> <ex> <ey>       one line per node: real - ruler at node (x0 + i*dx, y0 + j*dy)
// Between nodes the error is interpolated bilinearly; outside the grid the edge value holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Zennenex.CalibrationLib
{
    public static class NativeMethod
    {
        private const int Ok = 0;
        private const int NotInitialised = 1;
        private const int BadId = 2;
        private const int BadFile = 3;
        private const int NoData = 4;

        private static readonly object _lock = new object();
        private static Grid[] _slots;

        /// <summary>Prepares <paramref name="count"/> empty data slots.</summary>
        public static int VIcalib2_CoordInit(int count)
        {
            if (count <= 0) return BadId;
            lock (_lock)
            {
                _slots = new Grid[count];
            }
            return Ok;
        }

        /// <summary>
        /// Reads a .data file into slot <paramref name="id"/>. The path is passed as a reference to
        /// the first byte of a null-terminated UTF-16 string.
        /// </summary>
        public static int VIcalib2_CoordInitReadData(int id, ref byte path)
        {
            var fileName = ReadUtf16(ref path);
            Grid grid;
            try
            {
                grid = Grid.Read(fileName);
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is IndexOutOfRangeException || ex is UnauthorizedAccessException)
            {
                return BadFile;
            }
            lock (_lock)
            {
                if (_slots == null) return NotInitialised;
                if (id < 0 || id >= _slots.Length) return BadId;
                _slots[id] = grid;
            }
            return Ok;
        }

        /// <summary>Ruler (controller) position to real position: real = ruler + error(ruler).</summary>
        public static int VIcalib2_CoordRulerXYToRealXYMultiFiles(int id, double rulerX, double rulerY, int fileIndex, ref double realX, ref double realY)
        {
            var code = TryGetGrid(id, out var grid);
            if (code != Ok) return code;
            grid.Error(rulerX, rulerY, out var ex, out var ey);
            realX = rulerX + ex;
            realY = rulerY + ey;
            return Ok;
        }

        /// <summary>
        /// Real position to ruler position, the inverse of VIcalib2_CoordRulerXYToRealXYMultiFiles,
        /// found by fixed-point iteration of ruler = real - error(ruler). The mode and image size
        /// arguments select the camera-based variant of the native call, which the stage grids
        /// here do not have.
        /// </summary>
        public static int CoordGetRulerValueMultiFiles(int id, int mode, double realX, double realY, int fileIndex, int imageWidth, int imageHeight, ref double rulerX, ref double rulerY)
        {
            var code = TryGetGrid(id, out var grid);
            if (code != Ok) return code;
            double x = realX, y = realY;
            for (var i = 0; i < 50; i++)
            {
                grid.Error(x, y, out var ex, out var ey);
                double nx = realX - ex, ny = realY - ey;
                var done = Math.Abs(nx - x) < 1e-10 && Math.Abs(ny - y) < 1e-10;
                x = nx;
                y = ny;
                if (done) break;
            }
            rulerX = x;
            rulerY = y;
            return Ok;
        }

        private static int TryGetGrid(int id, out Grid grid)
        {
            grid = null;
            lock (_lock)
            {
                if (_slots == null) return NotInitialised;
                if (id < 0 || id >= _slots.Length) return BadId;
                grid = _slots[id];
            }
            return grid == null ? NoData : Ok;
        }

        /// <summary>Reads the null-terminated UTF-16 string that starts at the referenced byte.</summary>
        private static unsafe string ReadUtf16(ref byte path)
        {
            fixed (byte* p = &path)
            {
                return new string((char*)p);
            }
        }

        private class Grid
        {
            private double _x0, _y0, _dx, _dy;
            private int _nx, _ny;
            private double[,] _ex, _ey;

            public static Grid Read(string fileName)
            {
                var grid = new Grid();
                var nodes = new List<double[]>();
                foreach (var raw in File.ReadAllLines(fileName))
                {
                    var line = raw.Split('#')[0].Trim();
                    if (line.Length == 0) continue;
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    switch (parts[0].ToLowerInvariant())
                    {
                        case "origin":
                            grid._x0 = Parse(parts[1]);
                            grid._y0 = Parse(parts[2]);
                            break;
                        case "step":
                            grid._dx = Parse(parts[1]);
                            grid._dy = Parse(parts[2]);
                            break;
                        case "size":
                            grid._nx = int.Parse(parts[1], CultureInfo.InvariantCulture);
                            grid._ny = int.Parse(parts[2], CultureInfo.InvariantCulture);
                            break;
                        default:
                            nodes.Add(new[] { Parse(parts[0]), Parse(parts[1]), Parse(parts[2]), Parse(parts[3]) });
                            break;
                    }
                }
                if (grid._nx < 1 || grid._ny < 1 || grid._dx <= 0 || grid._dy <= 0 || nodes.Count != grid._nx * grid._ny)
                    throw new FormatException("incomplete compensation grid in " + fileName);
                grid._ex = new double[grid._nx, grid._ny];
                grid._ey = new double[grid._nx, grid._ny];
                foreach (var n in nodes)
                {
                    grid._ex[(int)n[0], (int)n[1]] = n[2] / 1000;
                    grid._ey[(int)n[0], (int)n[1]] = n[3] / 1000;
                }
                return grid;
            }

            /// <summary>Bilinearly interpolated error (mm) at a ruler position.</summary>
            public void Error(double x, double y, out double ex, out double ey)
            {
                Cell(x, _x0, _dx, _nx, out var i, out var u);
                Cell(y, _y0, _dy, _ny, out var j, out var v);
                var i1 = Math.Min(i + 1, _nx - 1);
                var j1 = Math.Min(j + 1, _ny - 1);
                ex = Blend(_ex[i, j], _ex[i1, j], _ex[i, j1], _ex[i1, j1], u, v);
                ey = Blend(_ey[i, j], _ey[i1, j], _ey[i, j1], _ey[i1, j1], u, v);
            }

            private static void Cell(double p, double p0, double step, int n, out int index, out double t)
            {
                var f = Math.Max(0, Math.Min(n - 1, (p - p0) / step));
                index = Math.Min((int)Math.Floor(f), Math.Max(0, n - 2));
                t = n == 1 ? 0 : f - index;
            }

            private static double Blend(double a00, double a10, double a01, double a11, double u, double v)
            {
                return (a00 * (1 - u) + a10 * u) * (1 - v) + (a01 * (1 - u) + a11 * u) * v;
            }

            private static double Parse(string s)
            {
                return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }
    }
}
