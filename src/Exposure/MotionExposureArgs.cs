/*
 * Describes one strip's motion exposure: index, scan direction, velocity, laser power and four
 * path points, which can be shifted together and printed as a text summary built by reflection.
 */
using System.Linq;
using System.Text;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Utity;
using Zennenex.Plugin.Common.Plugins.DLP;

namespace Zennenex.Services.Exposure
{
    public class MotionExposureArgs
    {
        public MotionExposureArgs(int stripIndex, ScanDirection dir,
           double scanVelocity, double laserPower)
        {
            StripIndex = stripIndex;
            ScanDirection = dir;
            ScanVelocity = scanVelocity;
            LaserPower = laserPower;
        }

        public double LaserPower { get; }

        public int StripIndex { get; private set; }

        public PointD ScanStart { get; set; }

        public PointD DataStart { get; set; }

        public PointD DataEnd { get; set; }

        public PointD ScanEnd { get; set; }

        public double ScanVelocity { get; private set; }

        /// <summary>
        /// Only the data span counts, so points (0,0) to (3,4) give 5, whatever ScanStart and
        /// ScanEnd are.
        /// </summary>
        public double TriggerLength
        {
            get { return (DataEnd - DataStart).Length; }
        }

        /// <summary>
        /// Moving all four points by one vector keeps TriggerLength and the spacing between points
        /// unchanged.
        /// </summary>
        public void Offset(VectorD vector)
        {
            ScanStart += vector;
            DataStart += vector;
            DataEnd += vector;
            ScanEnd += vector;
        }

        public ScanDirection ScanDirection { get; private set; }

        /// <summary>
        /// Doubles are reparsed and printed with five decimals, so 1.5 becomes "1.50000"; points
        /// and vectors are rounded to five places.
        /// </summary>
        private string GetString(object obj)
        {
            if (obj is double) return double.Parse(obj.ToString()).ToString("F5");
            if (obj is PointD v) return v.DecimalPoint(5);
            if (obj is VectorD d) return d.DecimalPoint(5);
            else return obj.ToString();
        }

        /// <summary>
        /// Each public property is read by name and appended as "Name=value,", then trailing commas
        /// are trimmed before the closing brace.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(GetType().Name + ":{");
            var properties = GetType().GetProperties();
            var r = properties.Aggregate(sb, (s, p) => s.AppendFormat("{0}={1},",
                p.Name,
                GetString(DynamicMethodAccessor.Instance.GetValue(this,p.Name))));
            
            return r.ToString().TrimEnd(',') + "}";
        }
    }
}
