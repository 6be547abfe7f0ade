using System;
using System.Threading.Tasks;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// The interface object to FINDER device platform.
	/// </summary>
	public interface IFinderPlatform : IDisposable
	{
		// The current platform / OS running the code - iOS, Android, Windows.
		string Name { get; }

		// The platform build number.
		int Build { get; }

		// The platform has NFC capability.
		bool HasNfc { get; }

		// The platform has BLE capability.
		bool HasBle { get; }

		// The user is authenticated on the platform.
		bool ClientIsAuthenticated { get; }

		// The client secret as returned from authentication on the platform.
		string ClientSecret { get; }

		// The language used on the platform.
		string ClientLanguage { get; }

		// The local path for caching - can't be http or https.
		string CachePath { get; }

		// Translate a string from the XLIFF file.
		string GetLocalizedString(string tag);

		// Write a debug message to the platform log.
		void Debug(string msg, params object[] args);

		// Write an error message to the platform log.
		void Error(string msg, params object[] args);

		// Write an error message to the platform log - with exception.
		void Error(string msg, Exception exception, params object[] args);

		// Download a string from the URL.
		[Obsolete]
		string DownloadString(Uri url);

		// Download a string from the URL with POST data.
		[Obsolete]
		string DownloadString(Uri url, string method, Dictionary<string, object> formData);

		// Send an API request with POST data.
		[Obsolete]
		Task<ApiResponse1> SendApiRequest(Uri url, string method, IDictionary<string, object> parameters, int timeout = 5);

		// Download a file to the path.
		[Obsolete]
		void DownloadFile(Uri url, string path);
	}
}
