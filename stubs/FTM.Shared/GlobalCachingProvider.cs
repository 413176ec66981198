// Stand-in for FTM.Shared.GlobalCachingProvider (outside code that can't be had here): a small
// in-memory cache with only the members that RecordLinkingFramework calls.
using System;
using System.Collections.Generic;

namespace FTM.Shared.GlobalCachingProvider
{
	/// <summary>
	/// A cache that components look values up in and add values to.
	/// </summary>
	public interface ICachingProvider
	{
		void AddItem(string key, object value);
		object GetItem(string key);
		bool Contains(string key);
		bool IsAlive { get; }
	}

	/// <summary>
	/// A named in-memory cache kept within a size limit: when an item would pass the limit,
	/// the oldest items are dropped first.
	/// </summary>
	public class CachingProviderBase : IDisposable
	{
		private readonly long limitBytes;
		private readonly Dictionary<string, object> items = new Dictionary<string, object>();
		private readonly LinkedList<string> order = new LinkedList<string>();
		private long sizeBytes;
		private bool disposed;

		public CachingProviderBase(long limitMegabytes, string name)
		{
			limitBytes = limitMegabytes * 1024 * 1024;
		}

		public bool IsAlive
		{
			get { return !disposed; }
		}

		public void AddItem(string key, object value)
		{
			lock (items)
			{
				RemoveItem(key);
				sizeBytes += SizeOf(key, value);
				items[key] = value;
				order.AddLast(key);
				while (sizeBytes > limitBytes && order.Count > 0)
				{
					RemoveItem(order.First.Value);
				}
			}
		}

		public object GetItem(string key, bool remove)
		{
			lock (items)
			{
				object value;
				if (!items.TryGetValue(key, out value))
				{
					return null;
				}
				if (remove)
				{
					RemoveItem(key);
				}
				return value;
			}
		}

		public bool Contains(string key)
		{
			lock (items)
			{
				return items.ContainsKey(key);
			}
		}

		public void RemoveItem(string key)
		{
			lock (items)
			{
				object value;
				if (items.TryGetValue(key, out value))
				{
					items.Remove(key);
					order.Remove(key);
					sizeBytes -= SizeOf(key, value);
				}
			}
		}

		public void Dispose()
		{
			lock (items)
			{
				items.Clear();
				order.Clear();
				sizeBytes = 0;
				disposed = true;
			}
		}

		private static long SizeOf(string key, object value)
		{
			string text = value as string;
			return 2 * key.Length + (text != null ? 2 * text.Length : 8) + 64;
		}
	}
}
