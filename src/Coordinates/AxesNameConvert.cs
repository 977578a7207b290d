/*
 * Offers a fixed drop-down of axis names for a string property. GetStandardValues collects the
 * Name of every axis on each enabled motion-controller plugin, and the two flags make that list
 * both offered and exclusive.
 */
using System.Linq;
using Zennenex.Plugin.Common.Plugins.Motion;
using Zennenex.Product.Plugin;

namespace Zennenex.Services.Coordinates
{
    public class AxesNameConvert : System.ComponentModel.StringConverter
    {
        public override bool GetStandardValuesSupported(System.ComponentModel.ITypeDescriptorContext context)
        {
            return true;
        }

        public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(System.ComponentModel.ITypeDescriptorContext context)
        {
            // The list is rebuilt on every call, so enabling or disabling a plugin changes it, and
            // duplicate names across controllers are kept.
            return new System.ComponentModel.TypeConverter.StandardValuesCollection(
                PluginHelper.QueryPlugins<IMotionController>(FilterAddonState.AddonState_Enabled)
                    .SelectMany(c => c.Axes).Select(a => a.Name).ToArray()
            );
        }

        public override bool GetStandardValuesExclusive(System.ComponentModel.ITypeDescriptorContext context)
        {
            return true;
        }
    }
}
