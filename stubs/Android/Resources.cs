// Stand-in of Android resources: ids from the app's generated Resource class, values and files read
// from the Resources folder copied beside the app, framework ids and strings (Android.Resource).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string Camera = "android.permission.CAMERA";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
		}
	}

	/// <summary>Framework resources (android.R) with their platform values.</summary>
	public static class Resource
	{
		public static class Id
		{
			public const int Content = 16908290;
			public const int Edit = 16908291;
			public const int Icon = 16908294;
			public const int Icon1 = 16908295;
			public const int List = 16908298;
			public const int Message = 16908299;
			public const int Text1 = 16908308;
			public const int Text2 = 16908309;
			public const int Title = 16908310;
			public const int Button1 = 16908313;
			public const int Button2 = 16908314;
			public const int Button3 = 16908315;
			public const int Home = 16908332;
		}

		public static class String
		{
			public const int Cancel = 17039360;
			public const int No = 17039369;
			public const int Ok = 17039370;
			public const int Yes = 17039379;
		}

		public static class Attribute
		{
			public const int TextAppearanceLarge = 16842816;
			public const int TextAppearanceMedium = 16842817;
			public const int TextAppearanceSmall = 16842818;
		}

		public static class Layout
		{
			public const int SimpleListItem1 = 17367043;
			public const int SimpleListItem2 = 17367044;
		}

		/// <summary>
		/// Only these four framework strings, in English whatever the locale, where Android gives
		/// them translated.
		/// </summary>
		internal static readonly Dictionary<int, string> Texts = new Dictionary<int, string>
		{
			[String.Cancel] = "Cancel",
			[String.No] = "No",
			[String.Ok] = "OK",
			[String.Yes] = "Yes",
		};
	}
}

namespace Android.Content.Res
{
	public enum Orientation
	{
		Undefined = 0,
		Portrait = 1,
		Landscape = 2,
	}

	public class Configuration : Java.Lang.Object
	{
		public Orientation Orientation { get; set; } = Orientation.Portrait;
		public Java.Util.Locale Locale => Java.Util.Locale.Default;
	}

	public class Resources : Java.Lang.Object
	{
		public class NotFoundException : Java.Lang.RuntimeException
		{
			public NotFoundException(string message) : base(message) { }
		}

		public Configuration Configuration { get; } = new Configuration();
		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

		public string GetString(int id)
		{
			if (Android.Resource.Texts.TryGetValue(id, out var text)) return text;
			return ResourceTable.Value(id, "string") as string ?? throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
		}

		/// <summary>Java's String.format over the resource text (%s, %d, %1$s, %.2f).</summary>
		public string GetString(int id, params object[] formatArgs) => ResourceTable.JavaFormat(GetString(id), formatArgs);

		public int GetColor(int id) => ResourceTable.Value(id, "color") is int c ? c : throw new NotFoundException("Color resource ID #0x" + id.ToString("x"));
		/// <summary>
		/// The theme argument is ignored here.
		/// </summary>
		public int GetColor(int id, object theme) => GetColor(id);

		public Drawable GetDrawable(int id) => ResourceTable.LoadDrawable(id);
		/// <summary>
		/// The theme argument is ignored, as in GetColor above.
		/// </summary>
		public Drawable GetDrawable(int id, object theme) => GetDrawable(id);
	}

	/// <summary>The app's resources: names and ids from its Resource class, values from Resources/values*/.</summary>
	public static class ResourceTable
	{
		static Dictionary<int, (string type, string name)> names;
		static Dictionary<(string, string), int> ids;
		static Dictionary<int, object> values;
		static readonly object gate = new object();

		public static string Folder => System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");

		static void Load()
		{
			if (names != null) return;
			var byId = new Dictionary<int, (string, string)>();
			var byName = new Dictionary<(string, string), int>();
			foreach (var field in typeof(Android.Resource).GetNestedTypes().SelectMany(t => t.GetFields()))
			{
				string type = field.DeclaringType.Name.ToLowerInvariant() == "attribute" ? "attr" : field.DeclaringType.Name.ToLowerInvariant();
				string name = "android:" + JavaName(type, field.Name);
				if (field.GetValue(null) is int id)
				{
					byId[id] = (type, name);
					byName[(type, name)] = id;
				}
			}
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				var attribute = assembly.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>();
				var resource = attribute == null ? null : assembly.GetType(attribute.FullName);
				if (resource == null) continue;
				foreach (var nested in resource.GetNestedTypes())
				{
					string type = nested.Name.ToLowerInvariant() == "attribute" ? "attr" : nested.Name.ToLowerInvariant();
					foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
					{
						if (field.GetValue(null) is int id)
						{
							byId[id] = (type, field.Name);
							byName[(type, field.Name)] = id;
						}
					}
				}
			}
			names = byId;
			ids = byName;
		}

		// Text1 -> text1, TextAppearanceSmall -> textAppearanceSmall, SimpleListItem1 -> simple_list_item_1
		static string JavaName(string type, string name) => type switch
		{
			"attr" => char.ToLowerInvariant(name[0]) + name.Substring(1),
			"layout" => Regex.Replace(name, "(?<=[a-z0-9])([A-Z0-9])", "_$1").ToLowerInvariant(),
			_ => name.ToLowerInvariant(),
		};

		public static (string type, string name)? Name(int id)
		{
			lock (gate)
			{
				Load();
				return names.TryGetValue(id, out var n) ? n : null;
			}
		}

		/// <summary>Id of a resource by type and name ("android:text1" for framework ones); 0 when unknown.</summary>
		public static int Find(string type, string name)
		{
			lock (gate)
			{
				Load();
				if (ids.TryGetValue((type, name), out int id)) return id;
				foreach (var kv in ids)
				{
					if (kv.Key.Item1 == type && string.Equals(kv.Key.Item2, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
				}
				return 0;
			}
		}

		/// <summary>The file of a file-based resource (layout, menu, xml, drawable), or null.</summary>
		public static string File(int id)
		{
			var n = Name(id);
			if (n == null) return null;
			string dir = System.IO.Path.Combine(Folder, n.Value.type);
			if (!Directory.Exists(dir)) return null;
			return Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(System.IO.Path.GetFileName(f).Split('.')[0], n.Value.name, StringComparison.OrdinalIgnoreCase));
		}

		public static XDocument Xml(int id)
		{
			string file = File(id) ?? throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
			return XDocument.Load(file, LoadOptions.SetLineInfo);
		}

		public static object Value(int id, string type)
		{
			var n = Name(id);
			if (n == null || n.Value.type != type) return null;
			lock (gate)
			{
				values ??= LoadValues();
				return values.TryGetValue(id, out var v) ? v : null;
			}
		}

		static Dictionary<int, object> LoadValues()
		{
			var result = new Dictionary<int, object>();
			var folders = new List<string> { System.IO.Path.Combine(Folder, "values") };
			// Only the base values folder and one named by the bare language are read, the
			// language folder overriding the base; Android also matches region, night mode,
			// density and other qualifiers.
			string localized = System.IO.Path.Combine(Folder, "values-" + Java.Util.Locale.Default.Language);
			if (Directory.Exists(localized)) folders.Add(localized);
			var raw = new Dictionary<(string, string), XElement>();
			foreach (var folder in folders.Where(Directory.Exists))
			{
				foreach (var file in Directory.GetFiles(folder, "*.xml"))
				{
					foreach (var e in XDocument.Load(file).Root.Elements())
					{
						string type = e.Name.LocalName switch { "string-array" => "array", "integer-array" => "array", "item" => (string)e.Attribute("type"), var t => t };
						raw[(type, (string)e.Attribute("name"))] = e;
					}
				}
			}
			foreach (var kv in raw)
			{
				int id = Find(kv.Key.Item1, kv.Key.Item2);
				if (id == 0) continue;
				var e = kv.Value;
				result[id] = kv.Key.Item1 switch
				{
					"string" => Unescape(string.Concat(e.Nodes().Select(n => n.ToString()))),
					"color" => ResolveColor(e.Value.Trim(), raw),
					"array" => e.Elements("item").Select(i => Unescape(i.Value)).ToArray(),
					"bool" => bool.Parse(e.Value.Trim()),
					"integer" => int.Parse(e.Value.Trim(), CultureInfo.InvariantCulture),
					_ => e.Value.Trim(),
				};
			}
			return result;
		}

		static object ResolveColor(string value, Dictionary<(string, string), XElement> raw)
		{
			while (value.StartsWith("@color/")) value = raw[("color", value.Substring(7))].Value.Trim();
			return ParseColor(value);
		}

		public static int ParseColor(string value)
		{
			string hex = value.TrimStart('#');
			if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
			uint argb = uint.Parse(hex, NumberStyles.HexNumber);
			if (hex.Length == 6) argb |= 0xFF000000;
			return unchecked((int)argb);
		}

		/// <summary>Android's string resource rules: outer quotes keep spaces, else whitespace collapses; backslash escapes.</summary>
		public static string Unescape(string text)
		{
			text = text.Trim();
			if (text.Length >= 2 && text[0] == '"' && text[^1] == '"') text = text[1..^1];
			else text = Regex.Replace(text, @"\s+", " ");
			text = System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", ""));
			var sb = new StringBuilder();
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c != '\\' || i + 1 == text.Length)
				{
					sb.Append(c);
					continue;
				}
				c = text[++i];
				if (c == 'u' && i + 4 < text.Length)
				{
					sb.Append((char)Convert.ToInt32(text.Substring(i + 1, 4), 16));
					i += 4;
					continue;
				}
				sb.Append(c switch { 'n' => '\n', 't' => '\t', _ => c });
			}
			return sb.ToString();
		}

		/// <summary>Resolves an attribute value of a resource file: @string/x, @color/x, @+id/x, @android:id/x; literals as they are.</summary>
		public static object Resolve(string value)
		{
			if (value == null || !value.StartsWith("@") || value == "@null") return value == "@null" ? null : value;
			var m = Regex.Match(value, @"^@\+?(android:)?([a-z]+)/(.+)$");
			if (!m.Success) return value;
			string type = m.Groups[2].Value;
			string name = m.Groups[1].Success ? "android:" + m.Groups[3].Value : m.Groups[3].Value;
			int id = Find(type, name);
			return type switch
			{
				"string" => id == 0 ? value : AndroidHostResources.GetString(id),
				"color" => id == 0 ? (object)value : AndroidHostResources.GetColor(id),
				_ => id,
			};
		}

		static Resources AndroidHostResources => Android.Host.AndroidHost.Resources;

		public static Drawable LoadDrawable(int id)
		{
			if (Value(id, "color") is int color) return new ColorDrawable(new Color(color));
			string file = File(id) ?? throw new Resources.NotFoundException("Drawable resource ID #0x" + id.ToString("x"));
			string name = Name(id).Value.name;
			if (!file.EndsWith(".xml")) return new BitmapDrawable(file) { ResourceName = name };
			var root = XDocument.Load(file).Root;
			XNamespace android = "http://schemas.android.com/apk/res/android";
			if (root.Name.LocalName == "shape")
			{
				var solid = (string)root.Element("solid")?.Attribute(android + "color");
				var shape = new GradientDrawable { ResourceName = name };
				if (solid != null && Resolve(solid) is int c) shape.SetColor(c);
				return shape;
			}
			// Any other XML drawable (vector, selector, layer list and so on) becomes a bare
			// Drawable that carries just its name, where Android inflates it.
			return new Drawable { ResourceName = name };
		}

		/// <summary>"12dp" / "14sp" / "3px" to pixels at the display density.</summary>
		public static int Dimension(string value)
		{
			var m = Regex.Match(value ?? "", @"^(-?[0-9.]+)(dp|dip|sp|px)?$");
			if (!m.Success) return 0;
			double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
			// sp is scaled by the density like dp, ignoring the font scale Android applies, and
			// units such as pt, in or mm give 0.
			return (int)Math.Round(m.Groups[2].Value == "px" ? n : n * AndroidHostResources.DisplayMetrics.Density);
		}

		/// <summary>
		/// Only the s, d, f, x, % and n conversions are handled, and numbers use the invariant
		/// culture rather than the configured locale. The ',', '+' and ' ' flags are accepted but
		/// ignored. Any other conversion stays in the text as it is, where Java throws.
		/// </summary>
		public static string JavaFormat(string format, object[] args)
		{
			int next = 0;
			return Regex.Replace(format, @"%(?:(\d+)\$)?([-0,+ ]*)(\d+)?(?:\.(\d+))?([sdfx%n])", m =>
			{
				char conv = m.Groups[5].Value[0];
				if (conv == '%') return "%";
				if (conv == 'n') return "\n";
				object arg = args[m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++];
				string s = conv switch
				{
					'd' => Convert.ToInt64(arg).ToString(CultureInfo.InvariantCulture),
					'x' => Convert.ToInt64(arg).ToString("x"),
					'f' => Convert.ToDouble(arg).ToString("F" + (m.Groups[4].Success ? m.Groups[4].Value : "6"), CultureInfo.InvariantCulture),
					_ => Convert.ToString(arg, CultureInfo.InvariantCulture),
				};
				int width = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
				return m.Groups[2].Value.Contains('-') ? s.PadRight(width) : s.PadLeft(width, m.Groups[2].Value.Contains('0') ? '0' : ' ');
			});
		}
	}
}

namespace Android.Util
{
	public class DisplayMetrics : Java.Lang.Object
	{
		/// <summary>
		/// Fixed metrics of one phone-sized display, where Android reports the real screen's.
		/// </summary>
		public float Density { get; } = 3.0f;
		public int WidthPixels { get; } = 1080;
		public int HeightPixels { get; } = 1920;
	}
}

namespace Android.Graphics
{
	public struct Color
	{
		public Color(int argb) { ToArgb_ = argb; }
		public Color(int r, int g, int b) : this(unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b) { }
		public Color(int r, int g, int b, int a) : this((a << 24) | (r << 16) | (g << 8) | b) { }

		readonly int ToArgb_;

		public int ToArgb() => ToArgb_;

		public static implicit operator int(Color color) => color.ToArgb_;

		public static Color ParseColor(string value) => new Color(Android.Content.Res.ResourceTable.ParseColor(value));

		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static Color White => new Color(unchecked((int)0xFFFFFFFF));
		public static Color WhiteSmoke => new Color(unchecked((int)0xFFF5F5F5));
		public static Color Blue => new Color(unchecked((int)0xFF0000FF));
		public static Color Green => new Color(unchecked((int)0xFF008000));

		public override string ToString() => "#" + ((uint)ToArgb_).ToString("X8");
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object
	{
		/// <summary>The resource it was loaded from, for the screen dump.</summary>
		public string ResourceName { get; set; }

		/// <summary>Colour filter or tint laid over it, if any.</summary>
		public Color? Tint { get; private set; }

		/// <summary>
		/// Records the colour only; the blend mode is ignored.
		/// </summary>
		public void SetColorFilter(Color color, PorterDuff.Mode mode) => Tint = color;

		public override string ToString() => (ResourceName ?? GetType().Name) + (Tint == null ? "" : " tint " + Tint);
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Color color) { Color = color; }
		public Color Color { get; set; }
		public override string ToString() => Color.ToString();
	}

	public class GradientDrawable : Drawable
	{
		public Color? Color { get; private set; }
		public void SetColor(int argb) => Color = new Color(argb);
		public override string ToString() => base.ToString() + (Color == null ? "" : " " + Color);
	}

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable(string file) { File = file; }
		/// <summary>
		/// The resources argument is ignored and File stays null.
		/// </summary>
		public BitmapDrawable(Android.Content.Res.Resources resources, Bitmap bitmap) { Bitmap = bitmap; }
		public string File { get; }
		public Bitmap Bitmap { get; }
	}
}

namespace Android.Graphics
{
	public static class PorterDuff
	{
		public enum Mode
		{
			SrcIn = 5,
			SrcAtop = 9,
			Multiply = 13,
		}
	}
}
