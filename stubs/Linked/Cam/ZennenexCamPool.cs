// Stand-in for the product's CAM rasteriser (Zennenex.Cam.Common): the pool that loads a layer's
// parsed geometry file (JSON: Width, Height, Shapes) into a provider.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Zennenex.Kernal.Utity;

namespace Zennenex.Cam.Common.Logic.CamProvider
{
    public static class ZennenexCamPool
    {
        private class GeometryFile
        {
            public double Width { get; set; }

            public double Height { get; set; }

            public List<CamShape> Shapes { get; set; } = new List<CamShape>();
        }

        /// <summary>Loads the file; a relative path is taken from the configs folder.</summary>
        public static ICamProvider LoadCamData(string path)
        {
            var full = Path.IsPathRooted(path) ? path : Path.Combine(FileSystem.ConfigsPath, path);
            if (!File.Exists(full))
                throw new FileNotFoundException("CAM file not found", full);
            var file = JsonConvert.DeserializeObject<GeometryFile>(File.ReadAllText(full));
            return new CamProvider(full, file.Width, file.Height, file.Shapes);
        }
    }
}
