// Stands in for Square.Picasso: it records on the ImageView the source it was asked to show.
using Android.Content;
using Android.Widget;

namespace Square.Picasso
{
	public sealed class Picasso : Java.Lang.Object
	{
		public static Picasso With(Context context) => new Picasso();

		public void CancelRequest(ImageView view)
		{
		}

		public RequestCreator Load(int resourceId) => new RequestCreator("@drawable/" + Android.Content.Res.ResourceTable.Name(resourceId).name);

		public RequestCreator Load(string path) => new RequestCreator(path);

		public RequestCreator Load(Android.Net.Uri uri) => new RequestCreator(uri.ToString());
	}

	public sealed class RequestCreator : Java.Lang.Object
	{
		readonly string source;

		internal RequestCreator(string source)
		{
			this.source = source;
		}

		public RequestCreator Resize(int targetWidth, int targetHeight) => this;

		public RequestCreator OnlyScaleDown() => this;

		public void Into(ImageView target)
		{
			// No image is loaded; the source is only recorded on the view, whereas Picasso fetches
			// and decodes it into the view.
			target.Source = source;
		}
	}
}
