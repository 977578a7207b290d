/*
 * Exposes the alignment settings as one shared instance, read from alignment.json in the configs
 * folder. Json.NET fills the properties through their private setters, so other code can only read
 * them. PhotoMode is the one exception and can still be set at run time.
 */
using System;
using Newtonsoft.Json;
using Zennenex.Kernal.Core;
using Zennenex.MachineVision.Extrator;
using Zennenex.Plugin.Common.Plugins.Platforms;
using Zennenex.Plugin.Common.Plugins.PLC;

namespace Zennenex.Product.Configuration
{
    /// <summary>Alignment (mark finding) settings, read from configs/alignment.json on first use.</summary>
    public class AlignmentConfiguration
    {
        /// <summary>
        /// Lazy in its default thread-safe mode runs the load once, even when several threads read
        /// Instance at the same time. If the load throws, for example because the file is missing,
        /// the exception is cached and every later read of Instance throws it again.
        /// </summary>
        private static readonly Lazy<AlignmentConfiguration> _instance = new Lazy<AlignmentConfiguration>(() => SettingsFile.Load<AlignmentConfiguration>("alignment.json"));

        public static AlignmentConfiguration Instance => _instance.Value;

        /// <summary>Smallest X distance the left and right alignment axes keep between them.</summary>
        [JsonProperty]
        public double AxesDistance { get; private set; }

        [JsonProperty]
        public double ViewHeight { get; private set; }

        [JsonProperty]
        public PhotoMode PhotoMode { get; set; }

        /// <summary>
        /// The file names this value by its enum name, such as 对位口, because SettingsFile reads with
        /// a string enum converter.
        /// </summary>
        [JsonProperty]
        public BoardFlipMode BoardFlipMode { get; private set; }

        [JsonProperty]
        public ImageSaveMode ImageSaveMode { get; private set; }

        [JsonProperty]
        public MarkMatchedFailedAction MarkMatchedFailedAction { get; private set; }

        [JsonProperty]
        public bool ManualFitting { get; private set; }

        [JsonProperty]
        public bool ManualConfirm { get; private set; }

        /// <summary>Comma-separated list of items exposed even when alignment fails.</summary>
        [JsonProperty]
        public string ForcedExposure { get; private set; }

        [JsonProperty]
        public int ValidAreaWidth { get; private set; }

        [JsonProperty]
        public int ValidAreaHeight { get; private set; }

        [JsonProperty]
        public double BoundaryWidth { get; private set; }

        [JsonProperty]
        public double BoundaryHeight { get; private set; }

        [JsonProperty]
        public double BoundaryOutWidth { get; private set; }

        [JsonProperty]
        public double BoundaryOutHeight { get; private set; }
    }
}
