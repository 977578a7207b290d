/*
 * Keeps per-coordinate compensation tables in a native calibration library and uses them to
 * convert X/Y between ruler and real values. The static constructor initialises the library and
 * throws its return code on failure. It then subscribes to calibration mode changes and loads each
 * coordinate that has a data file, giving it a slot id. The conversion methods look up that id by
 * coordinate name and pass it back to the library.
 */
using System;
using System.Collections.Generic;
using System.IO;
#region calib
using Zennenex.CalibrationLib;
using System.Text;
using Zennenex.Product.Configuration;
using System.Windows.Forms;
using Zennenex.Entities;
using Zennenex.Entities.ZennenexExposure;
#endregion
namespace Zennenex.Services.Coordinates
{
    public static class VIcalibcompensate
    {
        /// <summary>
        /// Coordinate name to native slot id; a name stays here only if its data file was read
        /// successfully.
        /// </summary>
        private static Dictionary<string, int> VIcalibcompensateName_ID;

        static VIcalibcompensate()
        {
            VIcalibcompensateName_ID = new Dictionary<string, int>();
            var iRet = NativeMethod.VIcalib2_CoordInit(10);
            if (iRet != 0)
            {
                throw new Exception($"{iRet}");              
            }
            SystemConfiguration.Instance.CalibModeChangeEventHandler += OnCalibModeChanged;
            ReLoadALLcompensate();
        }

        public static void ReLoadALLcompensate()
        {
            // Clearing first drops coordinates whose file has since gone; slots are then handed
            // out again from 0.
            VIcalibcompensateName_ID.Clear();
            foreach (var item in Zennenex.Product.Configuration.CoorManager.Instance.Coordinates)
            {
                // The file sits in a configs folder one level above the application base directory
                // and is named after the coordinate.
                var configName = AppDomain.CurrentDomain.BaseDirectory + "\\..\\configs\\" + item.Name + ".data";
                if (!File.Exists(configName))
                {
                    continue;
                }
                // Ids come from the current count, so loaded coordinates get 0, 1, 2 in order.
                // After a failed read the entry is removed, and its id is reused by the next
                // coordinate.
                var id = VIcalibcompensateName_ID.Count;
                VIcalibcompensateName_ID.Add(item.Name, id);
                // The path is handed over as a null-terminated UTF-16 buffer, passed by reference
                // to its first byte.
                var iret = NativeMethod.VIcalib2_CoordInitReadData(id, ref ToUnicodeBytes(configName)[0]);
                if (iret != 0)
                {
                    // A file the library could not read gives no compensation, as a missing one.
                    VIcalibcompensateName_ID.Remove(item.Name);
                }
            }
        }
        /// <summary>
        /// 字符串转成Unicode编码的byte[]
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static byte[] ToUnicodeBytes(string s)
        {
            // Copies the UTF-16LE bytes into an array two bytes longer whose last two bytes are
            // zero, a wide-character terminator; e.g. "ab" becomes 4 bytes plus 2 zeros.
            byte[] bts = System.Text.Encoding.Unicode.GetBytes(s);
            int bytesLen = bts.Length;
            byte[] bts2 = new byte[bytesLen + 2];
            for (int i = 0; i < bytesLen; i++)
            {
                bts2[i] = bts[i];
            }
            bts2[bytesLen] = 0x00;
            bts2[bytesLen + 1] = 0x00;
            return bts2;
        }

        /// <summary>
        /// Converts x and y in place from ruler values to real values; unknown names leave them
        /// unchanged, and a failed conversion throws.
        /// </summary>
        public static void GetVIcalibcompensate(string CoorName, ref double x, ref double y)
        {
            var id = -1;
            if (VIcalibcompensateName_ID.TryGetValue(CoorName, out id))
            {
                // x and y go in by value and come back by ref, so the converted values overwrite
                // the caller's variables.
                var iret = NativeMethod.VIcalib2_CoordRulerXYToRealXYMultiFiles(id, x, y, 0, ref x, ref y);
                if (iret != 0)
                {
                    throw new Exception($"{CoorName}: {iret}");
                }
            }
        }

        /// <summary>
        /// Reverse of GetVIcalibcompensate, converting in place; unknown names leave x and y
        /// unchanged, and a failed conversion throws.
        /// </summary>
        public static void RemoveVIcalibcompensate(string CoorName, ref double x, ref double y)
        {
            var id = -1;
            if (VIcalibcompensateName_ID.TryGetValue(CoorName, out id))
            { 
                // Uses the same slot id as the forward conversion, and its results likewise
                // overwrite x and y.
                var iret = NativeMethod.CoordGetRulerValueMultiFiles(id, 2, x, y, 0, 640, 512, ref x, ref y);
                if (iret != 0)
                {
                    throw new Exception($"{CoorName}: {iret}");
                }
            }
        }

        private static void OnCalibModeChanged(object sender, EventArgs e)
        {
            // Only a change into VI mode reloads the tables; leaving VI mode keeps those already
            // loaded.
            if (SystemConfiguration.Instance.Calibmode == CalibMode.VI)
            {
                ReLoadALLcompensate();
            }
        }
    }
}
