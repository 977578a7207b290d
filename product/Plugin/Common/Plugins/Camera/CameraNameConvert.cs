using System.ComponentModel;
using System.Linq;
using Zennenex.Product.Plugin;

namespace Zennenex.Plugin.Common.Plugins.Camera
{
    /// <summary>
    /// Property-grid converter that offers the names of the enabled camera plugins as a
    /// drop-down list.
    /// </summary>
    public class CameraNameConvert : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(
                PluginHelper.QueryPlugins<ICamera>(FilterAddonState.Enabled).Select(c => c.Name).ToArray());
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }
    }
}
