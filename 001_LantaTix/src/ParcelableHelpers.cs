/*
 * Supports Parcelable types with a generic CREATOR that rebuilds each object through a supplied
 * delegate, and with a tick converter in which 0 means no date.
 */
using System;
using Android.OS;
using Java.Lang;

namespace LantaTix
{
	public sealed class ParcelableCreator<T> : Java.Lang.Object, IParcelableCreator
		where T : global::Java.Lang.Object, new()
	{
		readonly global::System.Func<Parcel, T> create;

		public ParcelableCreator(global::System.Func<Parcel, T> create)
		{
			this.create = create;
		}

		#region IParcelableCreator implementation

		public Java.Lang.Object CreateFromParcel(Parcel source)
		{
			return create.Invoke(source);
		}

		public Java.Lang.Object[] NewArray(int size)
		{
			return new T[size];
		}

		#endregion
	}

	public static class ParcelableUtils
	{
		public static DateTime? ConvertToDateTime(long ticks)
		{
			// Zero ticks map to null; any other value becomes a DateTime with those ticks.
			return ticks == 0 ? (DateTime?)null : new DateTime(ticks);
		}
	}
}
