/*
 * Supplies the Android-specific services that the shared LantaTix.Common code reaches through
 * IFinderPlatform: storage paths, locale, logging, device features, localized strings and HTTP
 * access. The static helpers work from any Context. An instance wraps one Context and is used
 * inside a using block; Dispose clears that Context, and the members that check it then throw
 * ObjectDisposedException. The client secret and language are read from LanviVex's configuration
 * when one is loaded, so they change after a login refreshes it. HTTP goes either through
 * TimeoutWebClient or through SendApiRequest, which builds an HttpWebRequest, runs it on a task
 * and wraps status, body or exception in an ApiResponse1.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Util;
using LantaTix.Common;
using Java.Util;

namespace LantaTix
{
    ///<summary> Implementation of IFinderPlatform for the Android platform.</summary>
    public class Platform: IFinderPlatform
    {
        // Android Logging tag
        private const string TAG = "LANTATIX";

        // Local database parameters
        private const string DatabaseName = "finder.db";
        
        // Context memeber
        private Context mContext;
        
        ///<summary> Are we running over Android Lollipop or newer? </summary>
        public static bool IsLollipop
        {
            // API level 21 is Lollipop; the SDK enum is cast to int so it can be compared
            // numerically.
            get { return (Int32)Build.VERSION.SdkInt >= 21; }
        }
        
        ///<summary> Returns the Android fully qualified path of the cache directory and optional subpath.</summary>
        public static string GetCachePath(Context context, string subpath = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            else if (subpath == null)
            {
                // With no subpath the cache root itself is returned; a subpath such as "backup" is
                // appended, giving "<cacheDir>/backup".
                return context.CacheDir.AbsolutePath;
            }
            else
            {
                return Path.Combine(context.CacheDir.AbsolutePath, subpath);
            }
        }

        ///<summary> Returns the Android current locale.</summary>
        public static string GetLocale(Context context)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            // The context is only null-checked; the language comes from the JVM default locale,
            // with "en" used if it is null.
            return Locale.Default.Language ?? "en";
        }

        ///<summary> Clears the obsolete cache folders and creates the backup folder if needed.</summary>
        public static void EnsureCacheExists(Context context)
        {
            // Each folder is checked before it is touched, so repeated calls are harmless. The
            // three folders below are deleted recursively with their contents, and the backup
            // folder is created only when it is missing.
            string cache = GetCachePath(context);
            string products = Path.Combine(cache, "products");
            if (Directory.Exists(products))
            {
                Directory.Delete(products, true);
            }
            string news = Path.Combine(cache, "news");
            if (Directory.Exists(news))
            {
                Directory.Delete(news, true);
            }
            string pdfs = Path.Combine(cache, "pdfs");
            if (Directory.Exists(pdfs))
            {
                Directory.Delete(pdfs, true);
            }
            string path = Path.Combine(cache, "backup");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        ///<summary> Ensures that the local SQLite Finder Database exists.</summary> 
        public static bool EnsureDatabaseExists(Context context)
        {
            // Opening the database through GetDatabase is the existence check; a null result
            // reports failure.
            return GetDatabase(context) != null;
        }

        ///<summary> Returns the FinderDatabase object for the current platform.</summary>
        public static FinderDatabase GetDatabase(Context context)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            // The database lives under the app's files directory rather than the cache, so it is
            // not removed along with cache contents.
            string path = Path.Combine(context.FilesDir.AbsolutePath, DatabaseName);
            // The locale is passed along so the database is opened for the device language.
            return LanviVex.GetDatabase(path, GetLocale(context));
        }

        ///<summary> Sends a debug message through the Android logging system.</summary>
        public static void Debug(string msg)
        {
            // Passing null as the whole params array leaves args null, so the message takes the
            // unformatted branch and braces in it are logged literally.
            Debug(msg, null);
        }

        ///<summary> Sends a debug message with arguments through the Android logging system.</summary>
        public static void Debug(string msg, params object[] args)
        {
            if (args != null)
            {
                Log.Debug(TAG, msg, args);
            }
            else
            {
                Log.Debug(TAG, msg);
            }
        }

        ///<summary> Sends an error message through the Android logging system.</summary>
        public static void Error(string msg)
        {
            // Same null-array routing as Debug, so the message is logged verbatim.
            Error(msg, null);
        }

        ///<summary> Sends an error message with arguments through the Android logging system.</summary>
        public static void Error(string msg, params object[] args)
        {
            if (args != null)
            {
                Log.Error(TAG, msg, args);
            }
            else
            {
                Log.Error(TAG, msg);
            }
        }
        
        // CLASS IMPLEMENTATION
        // ----------------------------

        ///<summary> Constructs the platform with a context.</summary>
        public Platform(Context context)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            // The context is kept only until Dispose; every interface member that checks it
            // depends on this reference.
            mContext = context;
        }

        ///<summary> Returns the FinderDatabase for the current platform.</summary>        
        public FinderDatabase GetDatabase()
        {
            if (mContext == null) { throw new ObjectDisposedException("IFinderPlatform (Android implementation)"); }
            return GetDatabase(mContext);
        }
        
        ///<summary> The Android platform requires no special disposal logic.</summary>
        public void Dispose()
        {
            // No Android resource is released here; dropping the reference makes later instance
            // calls that check it fail fast, and the static helpers are unaffected.
            mContext = null;
        }

        // INTERFACE IMPLEMENTATION
        // ----------------------------

        /// <summary>
        /// The literal name of the platform.
        /// </summary>
        /// <value>Returns ANDROID always on this platform.</value>
        string IFinderPlatform.Name
        {
            get { return "ANDROID"; }
        }

        ///<inheritdoc/>
        int IFinderPlatform.Build
        {
            get { 
                if (mContext == null) { throw new ObjectDisposedException("IFinderPlatform (Android implementation)"); }
                // Reads the installed package's version code through the package manager, with no
                // extra info flags.
                return mContext.PackageManager.GetPackageInfo(mContext.PackageName, 0).VersionCode;
            }
        }

        ///<inheritdoc/>
        public bool ClientIsAuthenticated
        {
            // This goes through ClientSecret, so it also throws after Dispose, and it is false
            // until LanviVex holds a configuration.
            get { return ((IFinderPlatform)this).ClientSecret != null; }
        }

        ///<inheritdoc/>
        bool IFinderPlatform.HasNfc
        {
            get { 
                if (mContext == null) { throw new ObjectDisposedException("IFinderPlatform (Android implementation)"); }
                // Both conditions must hold; the API-level test comes first, so the feature query
                // is skipped below level 16.
                return (Int32)Build.VERSION.SdkInt >= 16 && mContext.PackageManager.HasSystemFeature(PackageManager.FeatureNfc);
            }
        }

        ///<inheritdoc/>
        bool IFinderPlatform.HasBle
        {
            get {
                if (mContext == null) { throw new ObjectDisposedException("IFinderPlatform (Android implementation)"); }
                // Same pattern as HasNfc, with API level 18 required for Bluetooth LE.
                return (Int32)Build.VERSION.SdkInt >= 18 && mContext.PackageManager.HasSystemFeature(PackageManager.FeatureBluetoothLe);
            }
        }

        ///<inheritdoc/>
        string IFinderPlatform.CachePath
        {
            get { 
                if (mContext == null) { throw new ObjectDisposedException("IFinderPlatform (Android implementation)"); }
                // Returns the cache root, the same value as GetCachePath(mContext) with no
                // subpath.
                return mContext.CacheDir.AbsolutePath; 
            }
        }

        ///<inheritdoc/>
        string IFinderPlatform.ClientSecret
        {
            get {
                if (mContext == null) { throw new ObjectDisposedException("IFinderPlatform (Android implementation)"); }
                // Before any configuration is loaded there is no secret, and null marks the client
                // as unauthenticated.
                if (!LanviVex.HasConfiguration)
                {
                    return null;
                }
                return LanviVex.Configuration.MobileToken;
            }
        }

        ///<inheritdoc/> 
        string IFinderPlatform.ClientLanguage
        {
            get {
                if (mContext == null) { throw new ObjectDisposedException("IFinderPlatform (Android implementation)"); }
                // Before a configuration exists the device language is used; afterwards the user's
                // configured language takes over.
                if (!LanviVex.HasConfiguration)
                {
                    return GetLocale(mContext);
                }   
                return LanviVex.Configuration.UserLanguage;
            }
        }

        ///<inheritdoc/>
        string IFinderPlatform.GetLocalizedString(string tag)
        {
            if (mContext == null) { throw new ObjectDisposedException("IFinderPlatform (Android implementation)"); }
            // The tag is looked up as a string resource name in this package; GetIdentifier
            // returns 0 when no resource has that name.
            int id = mContext.Resources.GetIdentifier(tag, "string", mContext.PackageName);
            // An unknown tag is returned unchanged, so a missing translation shows its key rather
            // than failing.
            return id != 0 ? mContext.Resources.GetString(id) : tag;
        }

        ///<inheritdoc/>
        string IFinderPlatform.DownloadString(Uri url)
        {
            // A 5000 ms timeout applies, and the client is disposed after the single download.
            using (var wc = new TimeoutWebClient { Timeout = 5000 })
            {
                wc.Credentials = null;
                wc.Headers["UserAgent"] = "FinderToolbox/1.0/Debug";
                return wc.DownloadString(url);
            }
        }

        ///<inheritdoc/>
        string IFinderPlatform.DownloadString(Uri url, string method, Dictionary<string, object> formData)
        {
            // Builds a form body in which each value is escaped and a null value becomes empty,
            // while keys are joined as given, e.g. {a:"x y", b:null} gives "a=x%20y&b=".
            string data = string.Join("&", formData.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value != null ? x.Value.ToString() : "")));
            var wc = new TimeoutWebClient();
            // Uploads get a 30-second timeout instead of the 5-second default.
            wc.Timeout = 30000;
            wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            return wc.UploadString(url, method, data);
        }

        ///<inheritdoc/>
		public Task<ApiResponse1> SendApiRequest(Uri url, string method, IDictionary<string, object> parameters = null, int timeout = 5)
		{
			// The argument checks run before any task is created, so these errors reach the caller
			// directly instead of being wrapped in a response.
			if (url == null) { throw new ArgumentNullException("url"); }
			if (method == null) { throw new ArgumentNullException("method"); }
			var req = CreateDefaultHttpWebRequest(url, method, timeout);
			// A GET with parameters is answered with a response that wraps
			// NotImplementedException, not with a thrown exception.
			if (method == "GET") {
                if (parameters != null)
                {
                    return Task.FromResult(new ApiResponse1(new NotImplementedException()));
                }
                else
                {
                    // The request runs on a thread-pool task because GetResponse blocks.
                    return Task.Factory.StartNew(() => RetrieveString(req));
                }
            } else if (method == "POST" || method == "PUT" || method == "DELETE") {
                string data;
                if (parameters != null) {
                    // Only pairs with a non-null key and value go into the body, both sides
                    // escaped, e.g. {q:"a b", x:null} gives "q=a%20b". The skipped pairs are
                    // logged just below.
                    var values = from x in parameters where (x.Key != null && x.Value != null) select Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value.ToString());
                    data = string.Join("&", values);
                    // The content type is set only when parameters are present; with none, an
                    // empty body is sent without it.
                    req.ContentType = "application/x-www-form-urlencoded";
                    foreach (var x in (from x in parameters where(x.Key == null || x.Value == null) select x)) 
                    {
                        Debug("Wrong parameter: key='{0}' value='{1}'", x.Key, x.Value );
                    }
                }
                else
                {
                    data = "";
                }
                // The body is encoded as UTF-8 and written on a background task before the
                // response is read.
                return Task.Factory.StartNew(() => SendApiRequestWithDataTask(req, Encoding.UTF8.GetBytes(data)));

            } else {
                // This is the case of unrecognized http verb. Return a not-implemented exception
                return Task.FromResult(new ApiResponse1(new NotImplementedException()));
            }
		}

        private static HttpWebRequest CreateDefaultHttpWebRequest(Uri url, string method, int timeout = 5)
        {
			// Shared setup: redirects are followed and JSON is requested.
			var req = (HttpWebRequest)HttpWebRequest.Create(url);
			req.Method = method;
			req.AllowAutoRedirect = true;
			req.Accept = "application/json";
			req.UserAgent = "FinderToolbox/1.0";
            // The timeout is given in seconds and the request needs milliseconds, e.g. 30 becomes
            // 30000.
            req.Timeout = timeout * 1000; // Default to a 5 second request timeout
            return req;
		}

        private static ApiResponse1 SendApiRequestWithDataTask(HttpWebRequest req, byte[] data)
        {
            try {
                // A failure while opening or writing the request stream is returned as a response
                // and skips reading the server reply.
                using (Stream el = req.GetRequestStream())
                {
                    el.Write(data, 0, data.Length);
                }
            } catch (Exception ex) {
                return new ApiResponse1(ex);
            }
            // Reached only after the full body has been written.
            return RetrieveString(req);
        }

        private static ApiResponse1 RetrieveString(HttpWebRequest req)
        {
            HttpWebResponse answer = null;
            try {
                // GetResponse throws WebException for error statuses; when that exception carries
                // a response, it is used, so the caller still gets codes such as 401 and their
                // bodies.
                answer = req.GetResponse() as HttpWebResponse;
            } catch (Exception ex) {
                var webEx = ex as WebException;
                if (webEx != null && webEx.Response != null) {
                    answer = webEx.Response as HttpWebResponse;
                } else {
                    if (answer != null) {
                        answer.Close();
                    }
                    // Exceptions with no response, such as timeouts or DNS failures, are returned
                    // wrapped.
                    return new ApiResponse1(ex);
                }
            }
            Stream rs = null;
            try {
                rs = answer.GetResponseStream();
            } catch (Exception ex) {
                if (rs != null) {
                    rs.Dispose();
                }
                // The response is closed before returning so its connection is released.
                answer.Close();
                // ERROR!
                return new ApiResponse1(ex);
            }
            ApiResponse1 result = null;
            // If the body cannot be read, the exception is printed and returned inside the
            // response object.
            using (StreamReader sr = new StreamReader(rs, Encoding.UTF8)) {
                try {
                    // The status code is cast to int, and the body is read to the end as UTF-8.
                    result = new ApiResponse1((Int32)answer.StatusCode, answer.StatusDescription, sr.ReadToEnd());
                } catch (Exception ex) {
                    System.Console.WriteLine(ex);
                    result = new ApiResponse1(ex);
                }
            }
            // Closed after the reader has been disposed, on both the success path and the
            // read-failure path.
            answer.Close();
            return result;
        }

        ///<inheritdoc/>
        void IFinderPlatform.DownloadFile(Uri url, string path)
        {
            // Creates the target's parent directory so the download can write into it.
            var dirPath = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            try
            {
                var mustDownload = false;
                var file = new FileInfo(path);
                // An existing file is checked with a HEAD request before anything is transferred.
                if (file.Exists == true)
                {
                    var req = (HttpWebRequest)HttpWebRequest.Create(url);
                    req.Accept = "*/*";
                    req.Method = "HEAD";
                    using (var resp = req.GetResponse())
                    {
                        DateTime time;
                        if (DateTime.TryParse(resp.Headers[HttpResponseHeader.LastModified], out time))
                        {
                            // The file is fetched again if the server's Last-Modified is later
                            // than the local file's creation time.
                            mustDownload |= (time > file.CreationTime);
                        }
                        int size;
                        if (int.TryParse(resp.Headers[HttpResponseHeader.ContentLength], out size))
                        {
                            // The file is also fetched again when the sizes differ, e.g. 2048
                            // bytes on the server against 2000 locally. If neither header parses,
                            // the existing file is kept.
                            mustDownload |= (size != file.Length);
                        }
                    }
                }
                else
                {
                    mustDownload = true;
                }

                if (mustDownload == true)
                {
                    // The download uses the client's default 5-second timeout.
                    new TimeoutWebClient().DownloadFile(url, path);
                }
            }
            catch
            {
                // Any failure, including a failed HEAD check, deletes the local file before
                // rethrowing, so no partial or unverified file is left behind.
                if (File.Exists(path)) { File.Delete(path); }
                throw;
            }
        }

        ///<inheritdoc/>
        void IFinderPlatform.Debug(string msg, params object[] args)
        {
            // Unlike the static Debug, this always formats the message with args.
            Log.Debug(TAG, msg, args);
        }
        
        ///<inheritdoc/>
        void IFinderPlatform.Error(string msg, params object[] args)
        {
            Log.Error(TAG, msg, args);
        }
        
        ///<inheritdoc/>
        void IFinderPlatform.Error(string msg, Exception exception, params object[] args)
        {
            // This overload writes to the console rather than the Android log, with the exception
            // printed on its own line.
            Console.WriteLine(msg, args);
            Console.WriteLine(exception);
        }

        ///<summary> Implements a web client with a configurable timeout.</summary>
        private class TimeoutWebClient : WebClient
        {
            /// <summary>
            /// The value is in milliseconds.
            /// </summary>
            public static readonly int DefaultTimeout = 5000; // Default timeout is 5 seconds
            
            ///<summary> Constructs a web client and sets a default timeout.</summary>
            public TimeoutWebClient()
            {
                // Set in the constructor, so a Timeout assigned afterwards, as DownloadString
                // does, overrides it.
                Timeout = DefaultTimeout;
            }

            ///<summary> Gets or sets the client query timeout.</summary>
            public int Timeout { get; set; }

            ///<inheritdoc/>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var req = base.GetWebRequest(address);
                // Applied to each request the client creates, because WebClient itself exposes no
                // timeout setting.
                req.Timeout = this.Timeout;
                return req;
            }
        }

    }
}
