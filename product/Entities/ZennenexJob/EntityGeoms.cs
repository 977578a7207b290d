using System.IO;
using Zennenex.Database;

namespace Zennenex.Entities.ZennenexJob
{
    /// <summary>
    /// Graphics of a layer: the CAM region (mm) and its files.
    /// </summary>
    public class EntityGeoms : IDbEntity
    {
        public int ID { get; set; }
        public int LayerId { get; set; }
        public double LocationX { get; set; }
        public double LocationY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// A <see cref="RotateFlipType"/> value.
        /// </summary>
        public int RotateType { get; set; }

        /// <summary>
        /// Source CAM (Gerber) file.
        /// </summary>
        public string CamFilePath { get; set; }

        /// <summary>
        /// Parsed graphics file loaded by the CAM pool.
        /// </summary>
        public string ObjFilePath { get; set; }

        /// <summary>
        /// Parsed graphics file compensated by the given amount (um): "name_c{n}.ext" beside
        /// ObjFilePath, or ObjFilePath itself for 0. Null when that file does not exist.
        /// </summary>
        public string GetTargetFilePath(int compensate)
        {
            if (string.IsNullOrEmpty(ObjFilePath)) return null;
            var path = compensate == 0
                ? ObjFilePath
                : Path.Combine(Path.GetDirectoryName(ObjFilePath) ?? "", $"{Path.GetFileNameWithoutExtension(ObjFilePath)}_c{compensate}{Path.GetExtension(ObjFilePath)}");
            return File.Exists(path) ? path : null;
        }
    }
}
