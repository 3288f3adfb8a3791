/*
 * Keeps a process-wide registry of collection caches. Each registered Dictionary or List is
 * wrapped in a CacheWrapper and stored under the wrapper's Name, so registering the same name
 * again replaces the earlier entry. Every access to the registry locks the registry dictionary
 * itself. Clean asks every wrapper to clear itself, and GetCaches returns a snapshot array that
 * callers can enumerate without holding the lock.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ralroro.SyslogServer.Core
{
	public static class CacheManager
	{
		private static Dictionary<string, CacheWrapper> caches;

		static CacheManager()
		{
			caches = new Dictionary<string, CacheWrapper>();
		}

		/// <summary>
		/// Overloads without autoClean leave the choice to the wrapper's own default.
		/// </summary>
		public static void Register<T1, T2>(string name, Dictionary<T1, T2> cache)
		{
			var wrapper = new DictionaryCacheWrapper<T1, T2>(name, cache);
			lock (caches)
				caches[wrapper.Name] = wrapper;
		}

		public static void Register<T1, T2>(string name, Dictionary<T1, T2> cache, bool autoClean)
		{
			var wrapper = new DictionaryCacheWrapper<T1, T2>(name, cache, autoClean);
			lock (caches)
				caches[wrapper.Name] = wrapper;
		}

		public static void Register<T>(string name, List<T> cache)
		{
			var wrapper = new ListCacheWrapper<T>(name, cache);
			lock (caches)
				caches[wrapper.Name] = wrapper;
		}

		public static void Register<T>(string name, List<T> cache, bool autoClean)
		{
			var wrapper = new ListCacheWrapper<T>(name, cache, autoClean);
			lock (caches)
				caches[wrapper.Name] = wrapper;
		}

		public static void Clean()
		{
			lock (caches)
				foreach (var cacheWrapper in caches.Values)
					cacheWrapper.Clean();
		}

		public static CacheWrapper[] GetCaches()
		{
			lock (caches)
				return caches.Values.ToArray();
		}
	}
}
