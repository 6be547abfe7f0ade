// Stands in for Android.Webkit's WebView: it records and prints the URL it loads and tells its client the page finished.
using System;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
	public class WebView : ViewGroup
	{
		WebViewClient client;

		public WebView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public WebSettings Settings { get; } = new WebSettings();

		internal string Url { get; private set; }

		public void SetWebViewClient(WebViewClient client)
		{
			this.client = client;
		}

		public void SetDownloadListener(IDownloadListener listener)
		{
		}

		public void LoadUrl(string url)
		{
			Url = url;
			Host.Phone.Print("WEB: " + url);
			Looper.MainLooper.Post(() => client?.OnPageFinished(this, url));
		}

		/// <summary>
		/// Always false in this stub, which keeps no history, so GoBack has nothing to undo;
		/// Android answers from the WebView's back list.
		/// </summary>
		public bool CanGoBack() => false;

		public void GoBack()
		{
		}

		public void EvaluateJavascript(string script, IValueCallback resultCallback)
		{
		}

		internal override string Shown => "<" + Url + ">";
	}

	public sealed class WebSettings : Java.Lang.Object
	{
		public bool JavaScriptEnabled { get; set; }
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual void OnPageFinished(WebView view, string url)
		{
		}

		public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, Net.Http.SslError error)
		{
		}
	}

	public class SslErrorHandler : Java.Lang.Object
	{
		public void Cancel()
		{
		}
	}

	public interface IDownloadListener
	{
		void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
	}

	public interface IValueCallback
	{
	}
}

namespace Android.Net.Http
{
	public class SslError : Java.Lang.Object
	{
	}
}

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object
	{
		readonly string text;

		Uri(string text)
		{
			this.text = text;
		}

		public static Uri Parse(string uriString) => new Uri(uriString);

		public override string ToString() => text;
	}
}
