/*
 * Wraps a DeviceConfiguration so it can travel in an Intent or Bundle as an Android Parcelable.
 * WriteToParcel writes the fields in a fixed order, and the private Parcel constructor, reached
 * through the exported CREATOR, reads them back in that same order. GetDeviceConfiguration unwraps
 * the result from a Bundle. Any change to one side must be made on the other as well, or the
 * fields shift and are misread.
 */
using System;
using Android.OS;
using Java.Interop;
using Java.Lang;

namespace LantaTix
{
	/// <summary>
	/// This class makes it possible to send instance of DeviceConfiguration through an Intent.
	/// </summary>
	public sealed class ParcelableDeviceConfiguration : Java.Lang.Object, IParcelable
	{
		readonly LantaTix.Common.DeviceConfiguration deviceConfiguration;

		public ParcelableDeviceConfiguration()
		{

		}

		public ParcelableDeviceConfiguration(LantaTix.Common.DeviceConfiguration dc)
		{
			if (dc == null)
			{
				throw new ArgumentNullException("dc");
			}

			this.deviceConfiguration = dc;
		}

		/// <summary>
		/// Returns null when the key is absent, or when the bundle is null and isOptional is set. A
		/// value of another type returns null if optional and throws otherwise. A null key always
		/// throws.
		/// </summary>
		public static LantaTix.Common.DeviceConfiguration GetDeviceConfiguration(Bundle bundle, string key, bool isOptional = false)
		{
			if (bundle == null && !isOptional)
			{
				throw new ArgumentNullException("bundle");
			}

			if (key == null)
			{
				throw new ArgumentNullException("key");
			}

			if (bundle != null && bundle.ContainsKey(key))
			{
				var pdc = bundle.GetParcelable(key) as ParcelableDeviceConfiguration;
				if (pdc == null)
				{
					if (isOptional)
						return null;
					else
						throw new InvalidOperationException("IParcelable doesn't contain a ParcelableDeviceConfiguration");
				}

				return pdc.deviceConfiguration;
			}

			return null;
		}

		private ParcelableDeviceConfiguration(Parcel parcel)
		{
			var id = parcel.ReadInt();
			// Null ids are written as 0, so any value of 0 or below comes back as null. For
			// example, a UserId of 5 round-trips, while null and 0 both return null.
			var userId = new int?(parcel.ReadInt());
			var originId = new int?(parcel.ReadInt());
			var originUserId = new int?(parcel.ReadInt());
			var tag = parcel.ReadString();
			var name = parcel.ReadString();
			
			// The byte count written before the array sizes the buffer that ReadByteArray fills.
			var len = parcel.ReadInt();
			var data = new byte[len];
			parcel.ReadByteArray(data);

			// Object-initializer expressions run in order, so IsCloud and LastSave are read after
			// Data, as written. LastSave ticks of 0 become null and then DateTime.MinValue, which
			// itself has 0 ticks.
			deviceConfiguration = new LantaTix.Common.DeviceConfiguration()
			{
				Id = id,
				UserId = userId > 0 ? userId : null,
				OriginId = originId > 0 ? originId : null,
				OriginUserId = originUserId > 0 ? originUserId : null,
				Tag = tag,
				Name = name,
				Data = data,
				IsCloud = parcel.ReadInt() == 1,
				LastSave = ParcelableUtils.ConvertToDateTime(parcel.ReadLong()) ?? DateTime.MinValue
			};
		}

		#region IParcelable implementation

		public int DescribeContents()
		{
			return 0;
		}

		public void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
		{
			dest.WriteInt(deviceConfiguration.Id);
			// Null ids are written as 0 here; the reading constructor turns them back into null.
			dest.WriteInt(deviceConfiguration.UserId.GetValueOrDefault());
			dest.WriteInt(deviceConfiguration.OriginId.GetValueOrDefault());
			dest.WriteInt(deviceConfiguration.OriginUserId.GetValueOrDefault());
			dest.WriteString(deviceConfiguration.Tag);
			dest.WriteString(deviceConfiguration.Name);
			
			// Data is dereferenced here, so it must not be null when the configuration is written.
			dest.WriteInt(deviceConfiguration.Data.Length);
			dest.WriteByteArray(deviceConfiguration.Data);
			
			dest.WriteInt(deviceConfiguration.IsCloud ? 1 : 0);
			dest.WriteLong(deviceConfiguration.LastSave.Ticks);
		}

		static readonly ParcelableCreator<ParcelableDeviceConfiguration> creator = new ParcelableCreator<ParcelableDeviceConfiguration>(parcel => new ParcelableDeviceConfiguration(parcel));

		[ExportField("CREATOR")]
		public static ParcelableCreator<ParcelableDeviceConfiguration> GetCreator()
		{
			return creator;
		}

		#endregion
	}
}
