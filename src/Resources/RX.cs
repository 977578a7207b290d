/*
 * Registers this namespace's lang.xml resource from the executing assembly and returns strings by
 * key, passing them through string.Format when arguments are given.
 */
using System.Reflection;
using Zennenex.Localization;
namespace Zennenex.Services.Resources {
	internal static class RX {
		private static IResourceManager _manager = ResourceManagerHelper.Register(typeof(RX).Namespace + ".lang.xml", Assembly.GetExecutingAssembly());
		public static string GetString(string key) {
			return ResourceManagerHelper.GetString(key);
		}

		public static string GetString(string key, params object[] args) {
			return string.Format(GetString(key), args);
		}
	}
}
