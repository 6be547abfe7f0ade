/*
 * Shortens a name one character at a time from the end until its UTF-8 bytes fit within maxLength.
 */
using System.Text;

namespace LantaTix.Configurations
{
	public static class DeviceSupport
	{
		public static byte[] GetNameBytes(string name, int maxLength)
		{
			var result = Encoding.UTF8.GetBytes(name);

			for (; result.Length > maxLength;
				result = Encoding.UTF8.GetBytes(name))
			{
				name = name.Substring(0, name.Length - 1);
			}

			return result;
		}
	}
}
