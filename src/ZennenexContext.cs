/*
 * Process-wide static store shared by the services. It holds a string-keyed cache, a cache keyed
 * by runtime type, per-platform dictionaries for table data, next move locations and alignment, a
 * coordinate cache, the per-platform trace files and the current production capacity record. The
 * Get methods return default(T) instead of throwing when the platform, the key or the stored type
 * does not match, while the three-argument Set methods log and rethrow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zennenex.Kernal._2D;
using Zennenex.Kernal.Logs;
using Zennenex.Product;
using Zennenex.Product.Configuration;
using Zennenex.Services.Workflow;
using Zennenex.ProduceInfo.ProduceCapacity;
using System.Windows.Forms;
using Zennenex.Services.Job;
using Zennenex.Product.ProduceRecord;

namespace Zennenex.Services {
	public class ZennenexContext {
		/// <summary>
		/// Platform name, then key, to value; filled by the three-argument Set and
		/// SetDefaultMatrices, and emptied per platform by Clear(platformName).
		/// </summary>
		private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> _tablecaches = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();
		private static readonly IDictionary<string, object> _caches = new ConcurrentDictionary<string, object>();
		/// <summary>
		/// Keyed by the runtime type of the stored object, so Set of a derived instance files it
		/// under the derived type, not T.
		/// </summary>
		private static readonly IDictionary<Type, object> _typeCaches = new ConcurrentDictionary<Type, object>();

		private static readonly IDictionary<string, IEnumerable<ICoordinate>> _coordinateCache = new ConcurrentDictionary<string, IEnumerable<ICoordinate>>();
		private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> _nextmovelocation = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();
		private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> _alignmentcaches = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();

		/// <summary>
		/// Serializes Initialize and Clear(platformName) on ExposureTrace; the reads in ServiceBase
		/// do not take it.
		/// </summary>
		private static object lockInit = new object();
		public static object lockexandcheck = new object();
		public static object lockDeviceCheck = new object();


		/// <summary>
		/// Null until InitializeProduceCapacity runs; UpdateProduceCapacity may replace it with a
		/// new record.
		/// </summary>
		public static ProduceCapacity ProduceCapacity;


		public static void Set<T>(T obj) where T : class {
			var type = obj.GetType();
			_typeCaches[type] = obj;
		}
		public static void Set<T>(string key, T obj) {
			_caches[key] = obj;
		}
		/// <summary>
		/// A stored null also yields default, since null never passes the is T test; Set("a", 5)
		/// followed by Get&lt;string&gt;("a") returns null.
		/// </summary>
		public static T Get<T>(string key) {
			if (_caches.ContainsKey(key) && _caches[key] is T)
				return (T)_caches[key];
			return default(T);
		}
		/// <summary>
		/// A plain Dictionary, null until the first Initialize; Clear(platformName) keeps the key
		/// but sets its value to null, which ServiceBase reads as a signal to queue trace calls.
		/// </summary>
		public static Dictionary<string, IExposureTrace> ExposureTrace {
			get;
			private set;
		}

		/// <summary>
		/// Creates the dictionary on first use and replaces any trace entry already held for
		/// platformName with a new ExposureTraceFile at TraceLevel.All.
		/// </summary>
		public static void Initialize(string logFileName, string platformName) {
			lock (lockInit) {
				if (ExposureTrace == null) {
					ExposureTrace = new Dictionary<string, IExposureTrace>();
				}
				ExposureTrace[platformName] = new ExposureTraceFile(logFileName, TraceLevel.All);

			}
		}
		/// <summary>
		/// Adds or overwrites the value, and both branches assign the same way. A failure is logged
		/// with platform and key and rethrown by throw e, so the stack trace then starts here.
		/// </summary>
		public static void Set<T>(string platformName, string key, T obj) {
			try {
				// TryAdd keeps the platform's cache a concurrent caller added first.
				if (!_tablecaches.Keys.Contains(platformName)) {
					_tablecaches.TryAdd(platformName, new ConcurrentDictionary<string, object>());
				}
				if (!_tablecaches[platformName].Keys.Contains(key)) {
					_tablecaches[platformName][key] = obj;
				}
				else {
					_tablecaches[platformName][key] = obj;
				}
			}
			catch (Exception e) {
				Log.Error(platformName + "  " + key, "ZennenexContext_Set错误", e);
				throw e;
			}



		}
		/// <summary>
		/// Same add-or-overwrite pattern as the three-argument Set, in a store that
		/// Clear(platformName) does not touch; only ClearNextMoveLocation empties it, for all
		/// platforms at once.
		/// </summary>
		public static void SetNextMoveLocation<T>(string platformName, string key, T obj) {
			try {
				if (!_nextmovelocation.Keys.Contains(platformName)) {
					_nextmovelocation.TryAdd(platformName, new ConcurrentDictionary<string, object>());
				}
				if (!_nextmovelocation[platformName].Keys.Contains(key)) {
					_nextmovelocation[platformName][key] = obj;
				}
				else {
					_nextmovelocation[platformName][key] = obj;
				}
			}
			catch (Exception e) {
				Log.Error(platformName + "  " + key, "ZennenexContext_Set错误", e);
				throw e;
			}

		}
		public static T GetNextMoveLocation<T>(string platformName, string key) {
			if (_nextmovelocation.ContainsKey(platformName) && _nextmovelocation[platformName].ContainsKey(key) && _nextmovelocation[platformName][key] is T)
				return (T)_nextmovelocation[platformName][key];
			return default(T);
		}

		/// <summary>
		/// Alignment values live apart from the table cache and survive Clear(platformName);
		/// ClearAlignment drops them for every platform.
		/// </summary>
		public static void SetAlignment<T>(string platformName, string key, T obj) {
			try {
				if (!_alignmentcaches.Keys.Contains(platformName)) {
					_alignmentcaches.TryAdd(platformName, new ConcurrentDictionary<string, object>());
				}
				if (!_alignmentcaches[platformName].Keys.Contains(key)) {
					_alignmentcaches[platformName][key] = obj;
				}
				else {
					_alignmentcaches[platformName][key] = obj;
				}
			}
			catch (Exception e) {
				Log.Error(platformName + "  " + key, "ZennenexContext_SetAlignment错误", e);
				throw e;
			}

		}
		public static T GetAlignment<T>(string platformName, string key) {
			if (_alignmentcaches.ContainsKey(platformName) && _alignmentcaches[platformName].ContainsKey(key) && _alignmentcaches[platformName][key] is T)
				return (T)_alignmentcaches[platformName][key];
			return default(T);
		}
		public static T Get<T>(string platformName, string key) {
			if (_tablecaches.ContainsKey(platformName) && _tablecaches[platformName].ContainsKey(key) && _tablecaches[platformName][key] is T)
				return (T)_tablecaches[platformName][key];
			return default(T);
		}
		/// <summary>
		/// Empties the platform's table cache but keeps its inner dictionary, then closes and nulls
		/// its trace; next-move, alignment and coordinate entries stay.
		/// </summary>
		public static void Clear(string platformName) {

			if (_tablecaches.Keys.Contains(platformName)) {
				_tablecaches[platformName].Clear();
			}
			lock (lockInit) {
				if (ExposureTrace != null && ExposureTrace.Keys.Contains(platformName)) {
					ExposureTrace[platformName]?.Close();
					ExposureTrace[platformName] = null;
				}
			}
		}

		public static void Clear(string platformName, string key) {

			if (_tablecaches.Keys.Contains(platformName) && _tablecaches[platformName].Keys.Contains(key)) {
				object tempObj;
				_tablecaches[platformName].TryRemove(key, out tempObj);
			}

		}
		/// <summary>
		/// Clears only the string-keyed and type-keyed caches; per-platform stores and
		/// ExposureTrace are left as they are.
		/// </summary>
		public static void Clear() {
			_caches.Clear();
			_typeCaches.Clear();
		}
		public static void ClearNextMoveLocation() {
			_nextmovelocation.Clear();
		}
		public static void ClearAlignment() {
			_alignmentcaches.Clear();
		}

		/// <summary>
		/// Stored in the per-platform table cache under ContextKeys.DefaultMatrices, so
		/// Clear(platformName) removes them too.
		/// </summary>
		internal static void SetDefaultMatrices(string platformName, IDictionary<RectD, Matrix> defaultMatrices) {
			Set(platformName, ContextKeys.DefaultMatrices, defaultMatrices);
		}

		internal static IDictionary<RectD, Matrix> GetDefaultMatrices(string platformName) {
			return Get<IDictionary<RectD, Matrix>>(platformName, ContextKeys.DefaultMatrices);
		}

		/// <summary>
		/// Returns null, not an empty sequence, when nothing was set for the platform.
		/// </summary>
		public static IEnumerable<ICoordinate> GetCoordinate(string platform) {
			if (_coordinateCache.Keys.Contains(platform)) {

				return _coordinateCache[platform];
			}
			return null;
		}

		public static void SetCoordinate(string platform, IEnumerable<ICoordinate> coordinate) {
			if (_coordinateCache.Keys.Contains(platform)) {
				_coordinateCache[platform] = coordinate;
			}
			else {
				_coordinateCache.Add(platform, coordinate);
			}
		}

		#region 产能数据
		public static void InitializeProduceCapacity() {
			// Hours since the shift start decide the duty: with ShiftTime at 08:00 today, 21:00
			// gives 13 hours and Night, and 19:00 gives 11 hours and Day.
			var duty = (DateTime.Now - SystemConfiguration.Instance.ShiftTime).TotalHours > 12 ? Duty.Night : Duty.Day;
			var produceCapacity = ProduceCapacityHelper.GetRecords<ProduceCapacity>(null).OrderByDescending(c => c.DateEnd).Where(c => c.Duty == duty && c.IsToday).FirstOrDefault();
			// The newest matching record is reused only for the current job and, unless
			// DurationIdeTime is negative, only when it ended less than DurationIdeTime minutes
			// ago: with 30, an end 20 minutes ago is reused, and 45 minutes ago starts a new
			// record.
			if (produceCapacity != null
				&& produceCapacity.JobName == JobProviderService.Instance.CurrentJob.Name
				&& (SystemConfiguration.Instance.DurationIdeTime<0 || (DateTime.Now - produceCapacity.DateEnd).TotalMinutes < SystemConfiguration.Instance.DurationIdeTime)) {
				ZennenexContext.ProduceCapacity = produceCapacity;
				return;

			}
			else {
				ZennenexContext.ProduceCapacity = new ProduceCapacity();
				ZennenexContext.ProduceCapacity.ShiftTime = SystemConfiguration.Instance.ShiftTime;
				ZennenexContext.ProduceCapacity.SetResultSummary();
				ZennenexContext.ProduceCapacity.DateStart = DateTime.Now;
				ZennenexContext.ProduceCapacity.JobName = JobProviderService.Instance.CurrentJob.Name;
				ZennenexContext.ProduceCapacity.Duty = duty;
			}
		}
		/// <summary>
		/// Does nothing until InitializeProduceCapacity has run; every call saves the record.
		/// </summary>
		public static void UpdateProduceCapacity(int alignmentCount) {
			if (ProduceCapacity != null) {
				ProduceCapacity.DateEnd = DateTime.Now;
				// Duty is measured from the record's own ShiftTime. A record that is no longer
				// today or whose duty flipped is replaced by one built from the configured
				// ShiftTime, the current time, the new duty and the current job name, and this
				// call's alignmentCount is added to that new record.
				var duty = (DateTime.Now - ProduceCapacity.ShiftTime).TotalHours > 12 ? Duty.Night : Duty.Day;
				/// 当天班次变化
				if (!ProduceCapacity.IsToday || ProduceCapacity.Duty != duty) {
					ProduceCapacity = new ProduceCapacity(SystemConfiguration.Instance.ShiftTime, DateTime.Now, duty, JobProviderService.Instance.CurrentJob.Name);
					ProduceCapacity.SetResultSummary();
					ProduceCapacity.DateEnd = DateTime.Now;
				}
				ProduceCapacity.Capacitaty += alignmentCount;
				ProduceCapacityHelper.Save(ProduceCapacity);
			}
		}
		#endregion
	}

	/// <summary>
	/// String keys for the per-platform table cache, as SetDefaultMatrices uses DefaultMatrices.
	/// </summary>
	class ContextKeys {
		public static string AlignmentHandle = "@alignmentHadle";
		public static string LoadCamHandle = "@loadCamHandle";
		public static string TransformCamHandle = "@transformCamHandle";
		public static string DefaultMatrices = "@defaultMatrices";
	}

}
