/*
 * Pools reusable instances in a ConcurrentBag: Get hands out a pooled instance or a new one from
 * the factory, wrapped so that disposing the wrapper returns it through Put. Instances past the
 * optional lifetime, or returned after the pool is disposed, go to the dispose action instead of
 * back into the bag. The pool has no size limit.
 */
using System;
using System.Collections.Concurrent;

namespace LantaTix.Common
{
	public class ObjectPool<T> : IDisposable
	{
		private readonly Func<T> instanceFactory;
		private readonly Action<T> disposeAction;
		private readonly TimeSpan? instanceLifetime;
		private readonly ConcurrentBag<PoolItem> pool;
		private bool disposed;

		public ObjectPool(Func<T> instanceFactory,
							Action<T> disposeAction = null,
							TimeSpan? instanceLifetime = null)
		{
			this.instanceFactory = instanceFactory;
			this.disposeAction = disposeAction;
			this.instanceLifetime = instanceLifetime;
			pool = new ConcurrentBag<PoolItem>();
		}

		public IPoolItem<T> Get()
		{
			// Expired instances met during the search are disposed and skipped; when none is
			// usable a new one is created, and after Dispose Get throws ObjectDisposedException.
			while (!disposed && pool.TryTake(out var poolItem))
			{
				if (IsExpired(poolItem)) disposeAction?.Invoke(poolItem.Value);
				else return poolItem;
			}

			if (!disposed) return new PoolItem(this, instanceFactory());
			throw new ObjectDisposedException("ObjectPool<T>");
		}

		private void Put(PoolItem item)
		{
			if (disposed || IsExpired(item)) disposeAction?.Invoke(item.Value);
			else pool.Add(item);
		}

		private bool IsExpired(PoolItem item)
		{
			if (!instanceLifetime.HasValue) return false;
			// Age counts from creation, not last use: with a five-minute lifetime, an instance
			// created six minutes ago is expired even if it was just returned.
			return item.CreatedOn.Add(instanceLifetime.Value) < DateTime.Now;
		}

		public void Dispose()
		{
			disposed = true;
			while (pool.TryTake(out var item)) disposeAction?.Invoke(item.Value);
		}

		private class PoolItem : IPoolItem<T>
		{
			private readonly ObjectPool<T> pool;

			public PoolItem(ObjectPool<T> pool, T value)
			{
				this.pool = pool;
				this.Value = value;
				this.CreatedOn = DateTime.Now;
			}

			public T Value { get; }

			public DateTime CreatedOn { get; }

			public void Dispose() => pool.Put(this);
		}
	}
}
