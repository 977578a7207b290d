using System.ComponentModel;
using System.Linq;
using Zennenex.Product.Configuration;

namespace Zennenex.Product.PropertyGridEditorConverters
{
    /// <summary>
    /// Property-grid converter that offers the names of the machine's tables as a drop-down list.
    /// </summary>
    public class TableNameConvert : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(TableManager.Instance.Tables.Select(t => t.Name).ToArray());
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }
    }
}
