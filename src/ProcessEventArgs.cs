using System;
using Zennenex.Product;
using Zennenex.Product.Configuration;

namespace Zennenex.Services
{
    /// <summary>
    /// Progress report for one table; tim stays 0 when the three-argument constructor is used.
    /// </summary>
    public class ProcessEventArgs : EventArgs
    {
        public int Value { get; set; }

        public double tim { get; set; }

        public ITableConfiguration Table { get; set; }

        public PrintProecess Proecess { get; set; }

        public ProcessEventArgs(int value, ITableConfiguration table, PrintProecess exposureProecess)
        {
            this.Value = value;
            this.Table = table;
            this.Proecess = exposureProecess;
        }

        public ProcessEventArgs(int value, double tim, ITableConfiguration table, PrintProecess exposureProecess)
        {
            this.tim = tim;
            this.Value = value;
            this.Table = table;
            this.Proecess = exposureProecess;
        }
    }
}
