/*
 * Event data that ServiceBase.ProcessStatus raises through StatusProcess: an integer progress
 * value, the table configuration it concerns, the PrintProecess stage and, from the four-argument
 * constructor, the elapsed seconds.
 */
using System;
using Zennenex.Product;
using Zennenex.Product.Configuration;

namespace Zennenex.Services
{
    /// <summary>
    /// Progress report for one table; ElapsedSeconds stays 0 when the three-argument constructor is used.
    /// </summary>
    public class ProcessEventArgs : EventArgs
    {
        public int Value { get; set; }

        public double ElapsedSeconds { get; set; }

        public ITableConfiguration Table { get; set; }

        /// <summary>
        /// Filled from the constructors' exposureProecess argument; the property keeps the spelling
        /// Proecess, so subscribers must use that name.
        /// </summary>
        public PrintProecess Proecess { get; set; }

        public ProcessEventArgs(int value, ITableConfiguration table, PrintProecess exposureProecess)
        {
            this.Value = value;
            this.Table = table;
            this.Proecess = exposureProecess;
        }

        public ProcessEventArgs(int value, double elapsedSeconds, ITableConfiguration table, PrintProecess exposureProecess)
        {
            this.ElapsedSeconds = elapsedSeconds;
            this.Value = value;
            this.Table = table;
            this.Proecess = exposureProecess;
        }
    }
}
