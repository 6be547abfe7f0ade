using System;

// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// Because it is IDisposable, an item can be held in a using block around Value.
	/// </summary>
	public interface IPoolItem<T> : IDisposable
	{
		T Value { get; }
	}
}
