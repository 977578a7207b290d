// Stands in for the product's mark-finding vision library (MVService<T>), which no served
// package replaces. It finds the circles of the expected radius in 8-bit grey images: blobs
// darker (or brighter, as Background says) than the background level, not cut by the frame edge,
// with a size within half and one and a half times the expected one and a fill of at least Score.
// It throws when an image holds none, as the real library does.
using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Camera;
using Zennenex.Kernal.Mark;
using Zennenex.MachineVision.Extrator;
using Zennenex.MachineVision.Extrator.SunCircle;

namespace Zennenex.CalibrationLib.MVService
{
    public class MVService<T> where T : MarkExtractParam
    {
        public static MVService<T> Instance { get; } = new MVService<T>();

        /// <summary>The centre (pixels) of the found mark nearest the image centre; size is its diameter in pixels.</summary>
        public PointD ExtractMark(T param, CameraImageData[] images, ref SizeD size)
        {
            var image = images[0];
            var centre = new PointD((image.Width - 1) / 2.0, (image.Height - 1) / 2.0);
            var found = Find(param, image).OrderBy(c => c.Centre.GetDistance(centre)).First();
            size = found.Size;
            return found.Centre;
        }

        /// <summary>The centres (pixels) of every mark found in the images; size is the diameter of the last one.</summary>
        public List<PointD> ExtractMarks(T param, CameraImageData[] images, ref SizeD size)
        {
            var found = images.SelectMany(i => Find(param, i)).ToList();
            size = found.Last().Size;
            return found.Select(c => c.Centre).ToList();
        }

        private class Blob
        {
            public PointD Centre;
            public SizeD Size;
        }

        private static List<Blob> Find(T param, CameraImageData image)
        {
            var circles = FindCircles(param, image);
            if (param is SunCircleExtractParam && circles.Count > 0)
            {
                if (circles.Count < param.CircleNum)
                    throw new InvalidOperationException(string.Format("found {0} of the {1} circles of the mark", circles.Count, param.CircleNum));
                circles = new List<Blob>
                {
                    new Blob
                    {
                        Centre = new PointD(circles.Average(c => c.Centre.X), circles.Average(c => c.Centre.Y)),
                        Size = new SizeD(circles.Max(c => c.Centre.X + c.Size.Width / 2) - circles.Min(c => c.Centre.X - c.Size.Width / 2),
                            circles.Max(c => c.Centre.Y + c.Size.Height / 2) - circles.Min(c => c.Centre.Y - c.Size.Height / 2))
                    }
                };
            }
            if (circles.Count == 0)
                throw new InvalidOperationException("no mark found in the image");
            return circles;
        }

        private static List<Blob> FindCircles(T param, CameraImageData image)
        {
            int w = image.Width, h = image.Height;
            var pixels = image.Pixels;
            var histogram = new int[256];
            foreach (var p in pixels)
                histogram[p]++;
            var background = Array.IndexOf(histogram, histogram.Max());
            var dark = param.Background == BackGround.Dark;
            var extreme = dark ? Array.FindIndex(histogram, n => n > 0) : Array.FindLastIndex(histogram, n => n > 0);
            var result = new List<Blob>();
            if (Math.Abs(background - extreme) < param.Contrast * 100)
                return result;
            var threshold = (background + extreme) / 2.0;
            var seen = new bool[pixels.Length];
            var stack = new Stack<int>();
            for (var start = 0; start < pixels.Length; start++)
            {
                if (seen[start] || !IsMark(pixels[start], threshold, dark))
                    continue;
                // Flood fill of one blob.
                long count = 0;
                double sumX = 0, sumY = 0;
                int minX = w, maxX = 0, minY = h, maxY = 0;
                var cut = false;
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    var i = stack.Pop();
                    int x = i % w, y = i / w;
                    count++;
                    sumX += x;
                    sumY += y;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                    if (x == 0 || y == 0 || x == w - 1 || y == h - 1)
                        cut = true;
                    if (x > 0) Visit(i - 1);
                    if (x < w - 1) Visit(i + 1);
                    if (y > 0) Visit(i - w);
                    if (y < h - 1) Visit(i + w);
                }
                double bw = maxX - minX + 1, bh = maxY - minY + 1;
                var radius = (bw + bh) / 4;
                var fill = count / (Math.PI * bw * bh / 4);
                if (!cut && radius >= param.Radius * 0.5 && radius <= param.Radius * 1.5 && fill >= param.Score)
                    result.Add(new Blob { Centre = new PointD(sumX / count, sumY / count), Size = new SizeD(bw, bh) });
            }
            return result;

            void Visit(int j)
            {
                if (!seen[j] && IsMark(pixels[j], threshold, dark))
                {
                    seen[j] = true;
                    stack.Push(j);
                }
            }
        }

        private static bool IsMark(byte level, double threshold, bool dark) => dark ? level < threshold : level > threshold;
    }
}
