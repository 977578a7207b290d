/*
 * Holds one camera frame as packed 8-bit grey bytes and writes it out as an uncompressed BMP. The
 * constructor rejects a buffer whose length differs from width × height, so SaveAsBitmap can read
 * each row as Width bytes starting at y × Width.
 */
using System;
using System.IO;

namespace Zennenex.Kernal.Camera
{
    /// <summary>An 8-bit grey image from a camera, row by row from the top, Width bytes per row.</summary>
    public class CameraImageData
    {
        public CameraImageData(int width, int height, byte[] pixels)
        {
            if (pixels == null || pixels.Length != width * height)
                throw new ArgumentException("pixel count does not match width x height");
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        public int Width { get; }

        public int Height { get; }

        public byte[] Pixels { get; }

        /// <summary>Writes an 8-bit grey-palette BMP file.</summary>
        public void SaveAsBitmap(string path)
        {
            // Each BMP row is padded to a multiple of four bytes: Width 10 gives (10 + 3) / 4 * 4
            // = 12, so two zero bytes follow each row.
            var stride = (Width + 3) / 4 * 4;
            // File header, info header and a 256-entry palette of four bytes each: 14 + 40 + 1024
            // = 1078 bytes before the pixels.
            const int headers = 14 + 40 + 256 * 4;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write((byte)'B');
                w.Write((byte)'M');
                w.Write(headers + stride * Height);
                w.Write(0);
                w.Write(headers);
                w.Write(40);
                w.Write(Width);
                // A positive height tells readers the rows are stored bottom-up.
                w.Write(Height);
                w.Write((short)1);
                w.Write((short)8);
                w.Write(0);
                w.Write(stride * Height);
                w.Write(2835);
                w.Write(2835);
                w.Write(256);
                w.Write(0);
                for (var i = 0; i < 256; i++)
                {
                    w.Write((byte)i);
                    w.Write((byte)i);
                    w.Write((byte)i);
                    w.Write((byte)0);
                }
                // BMP rows run bottom-up.
                var pad = new byte[stride - Width];
                for (var y = Height - 1; y >= 0; y--)
                {
                    w.Write(Pixels, y * Width, Width);
                    w.Write(pad);
                }
            }
        }
    }
}
