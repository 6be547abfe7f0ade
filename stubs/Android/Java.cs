// Stands in for the Java runtime types the app sees through Xamarin (Java.Lang, Java.Util, Android.Runtime).
using System;

namespace Java.Lang
{
	public class Object
	{
	}

	public interface ICharSequence
	{
		int Length();
	}

	public sealed class String : Object, ICharSequence
	{
		readonly string value;

		public String(string value)
		{
			this.value = value;
		}

		public int Length() => value.Length;

		public override string ToString() => value;
	}

	public class Thread : Object
	{
		public static void Sleep(long milliseconds) => System.Threading.Thread.Sleep((int)milliseconds);
	}
}

namespace Java.Util
{
	public sealed class Locale : Java.Lang.Object
	{
		/// <summary>
		/// The invariant culture, whose two-letter name is "iv", is reported as English here, while
		/// Java gives the device's default language.
		/// </summary>
		public static Locale Default => new Locale { Language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "iv" ? "en" : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName };

		public string Language { get; private set; }
	}

	public class TimeZone : Java.Lang.Object
	{
		public static TimeZone Default { get; } = new TimeZone();

		public int GetOffset(long date) => (int)System.TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.FromUnixTimeMilliseconds(date)).TotalMilliseconds;
	}

	public class Calendar : Java.Lang.Object
	{
		public static Calendar Instance => new Calendar();

		public long TimeInMillis { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
	}

	public sealed class UUID : Java.Lang.Object, Java.IO.ISerializable
	{
		readonly string value;

		UUID(string value)
		{
			this.value = value.ToLowerInvariant();
		}

		/// <summary>
		/// Parsing goes through Guid.Parse, which accepts forms that Java's UUID.fromString
		/// rejects, such as braces or no hyphens. It always stores the lowercase hyphenated form.
		/// </summary>
		public static UUID FromString(string value) => new UUID(Guid.Parse(value).ToString());

		public override string ToString() => value;

		public override bool Equals(object other) => other is UUID uuid && uuid.value == value;

		public override int GetHashCode() => value.GetHashCode();
	}
}

namespace Java.Interop
{
	/// <summary>Marks the static method that gives a parcelable's CREATOR.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ExportFieldAttribute : Attribute
	{
		public ExportFieldAttribute(string name)
		{
		}
	}
}

namespace Android.Runtime
{
	/// <summary>The Java name of a class, which layouts may use for a custom view.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}

}
