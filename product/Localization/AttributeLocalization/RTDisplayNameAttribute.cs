using System;
using System.ComponentModel;

namespace Zennenex.Localization.AttributeLocalization
{
    /// <summary>A display name (property grids) looked up by resource key when read.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Event)]
    public class RTDisplayNameAttribute : DisplayNameAttribute
    {
        public RTDisplayNameAttribute(string key) : base(key)
        {
            Key = key;
        }

        public string Key { get; }

        public override string DisplayName => ResourceManagerHelper.GetString(Key);
    }
}
