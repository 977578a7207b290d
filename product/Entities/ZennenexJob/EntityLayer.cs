using System;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Database;
using Zennenex.JobDesigner.ViewModel;
using Zennenex.Kernal.Camera;

namespace Zennenex.Entities.ZennenexJob
{
    /// <summary>
    /// One exposure layer of a job (one board side); its graphics, marks, divide lines and
    /// auxiliary text are read afresh from the job database on every Get call.
    /// </summary>
    public class EntityLayer : IDbEntity
    {
        public int ID { get; set; }
        public int JobId { get; set; }
        public string Name { get; set; }
        public LayerSide LayerSide { get; set; }

        /// <summary>
        /// Camera exposure time used when grabbing this layer's marks.
        /// </summary>
        public double ExposureTime { get; set; }
        public LightingType LightType { get; set; }
        public GraphPolarity GraphPolarity { get; set; }

        /// <summary>
        /// Frame indent of the graphics (mm).
        /// </summary>
        public double IndentValue { get; set; }

        public double AuxiliaryTextX { get; set; }
        public double AuxiliaryTextY { get; set; }

        /// <summary>
        /// Rotation of the auxiliary text in degrees.
        /// </summary>
        public double AuxiliaryRotate { get; set; }

        /// <summary>
        /// Boards printed so far on this layer.
        /// </summary>
        public int Printed { get; set; }
        public DateTime LastPrint { get; set; }

        public EntityGeoms GetGeoms()
        {
            return DBHelper.JobSystem.Query<EntityGeoms>(g => g.LayerId == ID).FirstOrDefault();
        }

        public List<EntityMarkInfo> GetMarks()
        {
            return DBHelper.JobSystem.Query<EntityMarkInfo>(m => m.LayerId == ID);
        }

        public List<EntityDivideLine> GetLines()
        {
            return DBHelper.JobSystem.Query<EntityDivideLine>(l => l.LayerId == ID);
        }

        public EntityAuxiliaryText GetAuxiliaryText()
        {
            return DBHelper.JobSystem.Query<EntityAuxiliaryText>(t => t.LayerId == ID).FirstOrDefault();
        }
    }
}
