/*
 * Holds the string keys used to pass values between screens in Bundles, such as DeviceData, which
 * the 12Ax fragments read as a byte array from their arguments. Each key shares one dotted prefix
 * and adds a distinct suffix, grouped by subject: general result fields, device, plant, key,
 * button, scenario and recipient.
 */
using System;
using Android.OS;

namespace LantaTix
{
	/// <summary>
	/// The keys are static readonly fields rather than const, so other assemblies read each value
	/// at run time instead of compiling a copy of it in.
	/// </summary>
	public static class Parameters
	{
		/// <summary>
		/// Keys not tied to one subject; like the others, each must be read back with the getter
		/// for the same value type it was stored with.
		/// </summary>
		public	static readonly string	Uuid	= "com.zentavik.Toolbox.Uuid";
		public	static readonly string	Data	= "com.zentavik.Toolbox.Data";
		public	static readonly string	Status	= "com.zentavik.Toolbox.Status";
		public	static readonly string	ErrorCode = "com.zentavik.Toolbox.ErrorCode";

		/// <summary>
		/// Device keys; DeviceData holds the raw device bytes that the configuration fragments
		/// decode.
		/// </summary>
		public	static readonly string	DeviceId		= "com.zentavik.Toolbox.Device.Id";
		public	static readonly string	DeviceTag		= "com.zentavik.Toolbox.Device.Tag";
		public	static readonly string	DevicePin		= "com.zentavik.Toolbox.Device.Pin";
		public	static readonly string	DeviceData		= "com.zentavik.Toolbox.Device.Data";
		public	static readonly string	DeviceConfiguration = "com.zentavik.Toolbox.Device.Configuration";
		public	static readonly string	DeviceFilter	= "com.zentavik.Toolbox.Device.Filter";
		public	static readonly string	DeviceAddress	= "com.zentavik.Toolbox.Device.Address";
		public	static readonly string	DeviceName		= "com.zentavik.Toolbox.Device.Name";
		public	static readonly string	DeviceChannel	= "com.zentavik.Toolbox.Device.Channel";
		public	static readonly string	DeviceCloneId	= "com.zentavik.Toolbox.Device.CloneId";
		public	static readonly string	DeviceIsReplace	= "com.zentavik.Toolbox.Device.IsReplace";
		public	static readonly string	DeviceIsForcedUpgrade = "com.zentavik.Toolbox.Device.IsForcedUpgrade";
		public	static readonly string	DeviceFirmwareVersion = "com.zentavik.Toolbox.Device.FirmwareVersion";
		public	static readonly string	UpdateFirmwareVersion = "com.zentavik.Toolbox.UpdateFirmwareVersion";

		public	static readonly string	PlantId			= "com.zentavik.Toolbox.Plant.Id";
		public	static readonly string	PlantHandle		= "com.zentavik.Toolbox.Plant.Handle";

		public	static readonly string	KeyId			= "com.zentavik.Toolbox.Key.Id";

		/// <summary>
		/// Button keys share the Button prefix segment, so they cannot clash with the Device keys
		/// of the same name, such as Tag.
		/// </summary>
		public	static readonly string	ButtonId		= "com.zentavik.Toolbox.Button.Id";
		public	static readonly string	ButtonDeviceCount = "com.zentavik.Toolbox.Button.DeviceCount";
		public	static readonly string	ButtonIndex		= "com.zentavik.Toolbox.Button.Index";
		public	static readonly string	ButtonNumber	= "com.zentavik.Toolbox.Button.Number";
		public	static readonly string	ButtonIsAutoPair	= "com.zentavik.Toolbox.Button.IsAutoPair";
		public	static readonly string	ButtonType		= "com.zentavik.Toolbox.Button.Type";
		public	static readonly string	ButtonTag		= "com.zentavik.Toolbox.Button.Tag";

		public	static readonly string	ScenarioIndex	= "com.zentavik.Toolbox.Scenario.Index";

		/// <summary>
		/// Recipient keys use no subject segment and sit directly under the common prefix.
		/// </summary>
		public	static readonly string	RecipientEmail	= "com.zentavik.Toolbox.RecipientEmail";
		public	static readonly string	RecipientGivenName = "com.zentavik.Toolbox.RecipientGivenName";
		public	static readonly string	RecipientLastName = "com.zentavik.Toolbox.RecipientLastName";
		public	static readonly string	RecipientIsMyYesly = "com.zentavik.Toolbox.RecipientIsMyYesly";
		public	static readonly string	RecipientIsReadOnly = "com.zentavik.Toolbox.RecipientIsReadOnly";
	}
}
