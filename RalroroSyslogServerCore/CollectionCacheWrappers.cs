/*
 * Adapts a Dictionary or a List to the CacheWrapper base so the cache registry can report its size
 * and empty it. Each wrapper keeps a reference to the caller's collection, so Clean empties the
 * very object its owner still uses. Clean does this only when autoClean is set.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ralroro.SyslogServer.Core
{
	public class DictionaryCacheWrapper<T1, T2> : CacheWrapper
	{
		private Dictionary<T1, T2> dictionary;
		private bool autoClean;

		/// <summary>
		/// Without an autoClean argument the wrapper defaults to true, so Clean will empty the
		/// dictionary.
		/// </summary>
		public DictionaryCacheWrapper(string name, Dictionary<T1, T2> dictionary)
			: this(name, dictionary, true)
		{
		}

		public DictionaryCacheWrapper(string name, Dictionary<T1, T2> dictionary, bool autoClean)
			: base(name)
		{
			this.dictionary = dictionary;
			this.autoClean = autoClean;
		}

		public override long Count()
		{
			return dictionary.Count;
		}

		public override void Clean()
		{
			if (autoClean)
				dictionary.Clear();
		}
	}

	public class ListCacheWrapper<T> : CacheWrapper
	{
		private List<T> list;
		private bool autoClean;

		public ListCacheWrapper(string name, List<T> list)
			: this(name, list, true)
		{
		}

		public ListCacheWrapper(string name, List<T> list, bool autoClean)
			: base(name)
		{
			this.list = list;
			this.autoClean = autoClean;
		}

		public override long Count()
		{
			return list.Count;
		}

		public override void Clean()
		{
			if (autoClean)
				list.Clear();
		}
	}
}
