using System;
using System.Collections.Generic;

namespace Zennenex.Product.Configuration
{
    /// <summary>
    /// All coordinate systems of the machine, read from configs/coordinates.json on first use.
    /// Each entry names its class with "$type", so this layer does not depend on the classes.
    /// </summary>
    public class CoorManager
    {
        private static readonly Lazy<CoorManager> _instance = new Lazy<CoorManager>(() => new CoorManager(SettingsFile.Load<List<ICoordinate>>("coordinates.json")));

        public static CoorManager Instance => _instance.Value;

        private CoorManager(List<ICoordinate> coordinates)
        {
            this.Coordinates = coordinates;
        }

        public List<ICoordinate> Coordinates { get; }
    }
}
