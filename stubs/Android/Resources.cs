// Stands in for Android resources: ids from the app's generated Resource class, values and layouts from the XML embedded in the app assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace Android.Content.Res
{
	/// <summary>The resource table of the running app: names and ids, values/*.xml, and the embedded files.</summary>
	static class ResourceTable
	{
		internal static readonly XNamespace AndroidNamespace = "http://schemas.android.com/apk/res/android";
		internal static readonly XNamespace AppNamespace = "http://schemas.android.com/apk/res-auto";
		static readonly Dictionary<int, (string kind, string name)> names = new Dictionary<int, (string, string)>();
		static readonly Dictionary<(string kind, string name), int> ids = new Dictionary<(string, string), int>();
		static readonly Dictionary<(string kind, string name), XElement> values = new Dictionary<(string, string), XElement>();
		static Assembly app;

		internal static void Load(Assembly assembly)
		{
			app = assembly;
			foreach (var type in new[] { typeof(Android.Resource), assembly.GetType(assembly.GetName().Name + ".Resource") })
				foreach (var kind in type.GetNestedTypes().Where(k => k.Name != "Styleable"))
					foreach (var field in kind.GetFields().Where(f => f.IsLiteral && f.FieldType == typeof(int)))
					{
						var key = (kind.Name.ToLowerInvariant().Replace("attribute", "attr"), field.Name);
						ids[key] = (int)field.GetRawConstantValue();
						names[ids[key]] = key;
					}
			foreach (var file in assembly.GetManifestResourceNames().Where(n => Regex.IsMatch(n, @"^Resources[/\\]values[^/\\]*[/\\].*\.xml$")))
				foreach (var element in XDocument.Load(assembly.GetManifestResourceStream(file)).Root.Elements())
				{
					var kind = element.Name.LocalName.EndsWith("array") ? "array" : element.Name.LocalName == "declare-styleable" ? "styleable" : element.Name.LocalName;
					values[(kind, ((string)element.Attribute("name"))?.Replace('.', '_'))] = element;
				}
		}

		internal static Stream Open(string path) => app.GetManifestResourceNames().Where(n => n.Replace('\\', '/') == path).Select(app.GetManifestResourceStream).FirstOrDefault();

		/// <summary>The names of the embedded files directly in a folder.</summary>
		internal static string[] Names(string folder) => app.GetManifestResourceNames().Select(n => n.Replace('\\', '/')).Where(n => n.StartsWith(folder) && n.IndexOf('/', folder.Length) < 0).Select(n => n.Substring(folder.Length)).ToArray();

		internal static int Id(string kind, string name) => ids.TryGetValue((kind, name), out var id) ? id : 0;

		internal static (string kind, string name) Name(int id) => names.TryGetValue(id, out var name) ? name : throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));

		internal static XDocument File(string folder, int id) => XDocument.Load(Open("Resources/" + folder + "/" + Name(id).name + ".xml") ?? throw new Resources.NotFoundException(folder + "/" + Name(id).name));

		internal static XElement Value(int id)
		{
			var key = Name(id);
			return values.TryGetValue(key, out var value) ? value : throw new Resources.NotFoundException(key.kind + "/" + key.name);
		}

		/// <summary>Resolves a reference like @string/name to its value; other text is returned as it stands.</summary>
		internal static string Resolve(string text)
		{
			var match = text == null ? Match.Empty : Regex.Match(text, @"^@(\w+)/(.+)$");
			if (!match.Success || match.Groups[1].Value == "id")
				return text;
			return Text(Value(Id(match.Groups[1].Value, match.Groups[2].Value.Replace('.', '_'))));
		}

		internal static string Text(XElement element)
		{
			var text = element.Value.Trim();
			if (text.StartsWith("@"))
				return Resolve(text);
			if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"')
				text = text.Substring(1, text.Length - 2);
			return Regex.Replace(text, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
		}
	}

	public class Resources : Java.Lang.Object
	{
		internal static readonly Resources Instance = new Resources();

		public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();

		public AssetManager Assets { get; } = new AssetManager();

		public string GetString(int id) => ResourceTable.Text(ResourceTable.Value(id));

		/// <summary>
		/// This formats with .NET string.Format, so {0} placeholders are filled, whereas Android
		/// formats with Java specifiers such as %s and %1$d.
		/// </summary>
		public string GetString(int id, params Java.Lang.Object[] formatArgs) => string.Format(GetString(id), formatArgs);

		public string[] GetStringArray(int id) => ResourceTable.Value(id).Elements("item").Select(ResourceTable.Text).ToArray();

		public Color GetColor(int id) => Color.ParseColor(ResourceTable.Text(ResourceTable.Value(id)));

		public Color GetColor(int id, Theme theme) => GetColor(id);

		/// <summary>
		/// Framework identifiers always give 0 here, whereas Android looks them up in the
		/// platform's resources.
		/// </summary>
		public int GetIdentifier(string name, string defType, string defPackage) => defPackage == "android" ? 0 : ResourceTable.Id(defType, name);

		/// <summary>
		/// This always gives 0 here, whereas Android gives the dimension resource converted to
		/// pixels.
		/// </summary>
		public int GetDimensionPixelSize(int id) => 0;

		public sealed class Theme : Java.Lang.Object
		{
		}

		public class NotFoundException : Exception
		{
			public NotFoundException(string name) : base(name)
			{
			}
		}
	}

	/// <summary>Values of a view's XML attributes read by the styleable's attribute ids.</summary>
	public sealed class TypedArray : Java.Lang.Object
	{
		readonly List<(int index, string value)> entries = new List<(int, string)>();

		/// <summary>
		/// Only app: attributes written on the element itself are read, whereas Android also
		/// applies styles and theme defaults.
		/// </summary>
		internal TypedArray(Context context, Util.IAttributeSet set, int[] attrs)
		{
			for (int i = 0; i < attrs.Length; i++)
			{
				var value = (set as Util.XmlAttributeSet)?.Get(ResourceTable.AppNamespace, ResourceTable.Name(attrs[i]).name);
				if (value != null)
					entries.Add((i, ResourceTable.Resolve(value)));
			}
		}

		public int IndexCount => entries.Count;

		public int GetIndex(int at) => entries[at].index;

		string Get(int index) => entries.Where(e => e.index == index).Select(e => e.value).FirstOrDefault();

		public Color GetColor(int index, int defValue) => Get(index) is string value ? Color.ParseColor(value) : new Color(defValue);

		public void Recycle()
		{
		}
	}
}

namespace Android.Util
{
	/// <summary>The screen's density and, once a display fills them in, its size in pixels.</summary>
	public sealed class DisplayMetrics : Java.Lang.Object
	{
		/// <summary>
		/// The density is fixed at 1 here, whereas on Android it is the device's own display
		/// density.
		/// </summary>
		public float Density => 1;

		public int WidthPixels { get; internal set; }

		public int HeightPixels { get; internal set; }
	}

	/// <summary>The system log, kept as logcat.txt in the app's home folder.</summary>
	public static class Log
	{
		static void Write(string level, string tag, string message, object[] args)
		{
			lock (typeof(Log))
				System.IO.File.AppendAllText(System.IO.Path.Combine(Application.Home, "logcat.txt"), level + "/" + tag + ": " + (args.Length > 0 ? string.Format(message, args) : message) + "\n");
		}

		public static void Debug(string tag, string message, params object[] args) => Write("D", tag, message, args);

		public static void Warn(string tag, string message, params object[] args) => Write("W", tag, message, args);

		public static void Error(string tag, string message, params object[] args) => Write("E", tag, message, args);
	}

	public interface IAttributeSet
	{
	}

	/// <summary>The attributes of one element of a layout file.</summary>
	sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
	{
		readonly XElement element;

		internal XmlAttributeSet(XElement element)
		{
			this.element = element;
		}

		internal string Get(System.Xml.Linq.XNamespace ns, string name) => (string)element.Attribute(ns + name);

		/// <summary>An android: attribute, references resolved.</summary>
		internal string this[string name] => Android.Content.Res.ResourceTable.Resolve(Get(Android.Content.Res.ResourceTable.AndroidNamespace, name));
	}
}
