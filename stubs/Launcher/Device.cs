// Stand-in of the Android system's part: the device a user holds. It starts the app the way Android
// does, turns touch-like commands into the events Android would deliver, and prints the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Host;
using Android.Views;
using Android.Widget;

namespace Launcher
{
	/// <summary>
	/// Drives the app from text commands the way a user at an Android device would. Start boots the
	/// host, writes the given settings into the app's default shared preferences and launches the
	/// app. Execute splits a line into arguments (a quoted argument keeps its quotes until Arg
	/// trims them), runs view work on the host's UI thread through Ui, and then waits for the host
	/// to go idle before returning any message. Targets are looked up among the shown views of the
	/// top dialog, or else of the activity. Dump renders the activity, its dialogs, notifications,
	/// started intents and crashes as indented text, and it skips as many toasts as earlier dumps
	/// have already listed.
	/// </summary>
	public class Device
	{
		public const string Help = @"commands:
  dump                              print the screen
  tap TARGET | longtap TARGET       TARGET: @id_name, ""text"" or text, with #N for the N-th match
  type TARGET TEXT                  type into a text field
  back | up                         the back key | the toolbar's up arrow or drawer toggle
  menu @id | drawer @id             pick an options-menu item | a navigation-drawer item
  item @list N | longitem @list N   tap | long-tap row N (from 0) of a list
  button positive|negative|neutral  press a button of the top dialog
  refresh @id                       pull to refresh
  map longpress LAT LON | map tap MARKER | map drag MARKER LAT LON | map move LAT LON [ZOOM] | map tiles
  provider NAME MINZOOM MAXZOOM DIR URL   point the map page's tile provider at URL ({0} zoom, {1} x, {2} y)
  gps LAT LON [ALT] | gpsnmea SENTENCE    feed the phone GPS
  notification ID [ACTION]          tap a notification or one of its actions
  usb allow|deny | usb unplug VID.PID     answer the USB permission dialog | unplug a device
  camera [JPEG] | result N ok|cancel      the camera app takes a picture | answer started intent N
  wait MS | quit";

		int toastsShown;

		public Device(string dataDirectory) { DataDirectory = dataDirectory; }

		public string DataDirectory { get; }
		public Activity Activity => AndroidHost.CurrentActivity;

		/// <summary>Boots the system, sets the given app settings (true/false as booleans, else strings) and launches the app's launcher activity.</summary>
		public void Start(IDictionary<string, string> settings = null)
		{
			AndroidHost.Start(DataDirectory);
			var editor = SharedPreferences.Get(AndroidHost.PackageName + "_preferences").Edit();
			foreach (var kv in settings ?? new Dictionary<string, string>())
			{
				if (bool.TryParse(kv.Value, out bool b)) editor.PutBoolean(kv.Key, b);
				else editor.PutString(kv.Key, kv.Value);
			}
			editor.Commit();
			AndroidHost.Launch(typeof(QzDroid.MainActivity).Assembly);
		}

		public void Stop() => AndroidHost.Stop();

		public string Execute(string line)
		{
			var args = Regex.Matches(line, @"""([^""]*)""|(\S+)").Select(m => m.Groups[1].Success ? "\"" + m.Groups[1].Value + "\"" : m.Value).ToArray();
			string Arg(int i) => i < args.Length ? args[i].Trim('"') : throw new ArgumentException("missing argument; 'help' lists the commands");
			double Num(int i) => double.Parse(Arg(i), CultureInfo.InvariantCulture);
			string rest = args.Length > 2 ? line.Substring(line.IndexOf(args[1], StringComparison.Ordinal) + args[1].Length).Trim() : "";
			string output = "";
			switch (args[0])
			{
				case "help":
					return Help;
				case "dump":
					AndroidHost.WaitIdle();
					return AndroidHost.Run(Dump);
				case "tap":
					output = Ui(() => Tap(Find(args[1]), false));
					break;
				case "longtap":
					output = Ui(() => Tap(Find(args[1]), true));
					break;
				case "type":
					Ui(() => ((EditText)Find(args[1])).Type(rest.Trim('"')));
					break;
				case "back":
					AndroidHost.PressBack();
					break;
				case "up":
					output = Ui(() => Views(Activity.Window.DecorView, false).OfType<AndroidX.AppCompat.Widget.Toolbar>().Any(t => t.PerformNavigationClick()) ? "" : "no up arrow or drawer toggle");
					break;
				case "menu":
					Ui(() => Activity.OnOptionsItemSelected(Activity.OptionsMenu.FindItem(Id(Arg(1))) ?? throw new ArgumentException("no menu item " + Arg(1))));
					break;
				case "drawer":
					Ui(() =>
					{
						var drawer = Views(Activity.Window.DecorView, false).OfType<AndroidX.DrawerLayout.Widget.DrawerLayout>().First();
						drawer.OpenDrawer((int)GravityFlags.Start);
						Views(drawer, false).OfType<Google.Android.Material.Navigation.NavigationView>().First().SelectItem(Id(Arg(1)));
					});
					break;
				case "item":
				case "longitem":
					output = Ui(() =>
					{
						var list = (ListView)Find(args[1]);
						int n = int.Parse(Arg(2));
						if (args[0] == "item") return list.PerformItemClick(n) ? "" : "nothing at row " + n;
						return list.PerformItemLongClick(list.GetChildAt(n), n, n) ? "" : "nothing at row " + n;
					});
					break;
				case "button":
					output = Ui(() =>
					{
						var dialog = AndroidHost.TopDialog as AndroidX.AppCompat.App.AlertDialog ?? throw new InvalidOperationException("no dialog with buttons");
						var which = Enum.Parse<DialogButtonType>(Arg(1), true);
						var button = dialog.GetButton((int)which) ?? throw new ArgumentException("the dialog has no " + Arg(1) + " button");
						return button.Enabled ? (button.PerformClick() ? "" : "") : "disabled";
					});
					break;
				case "refresh":
					Ui(() => ((AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout)Find(args[1])).PullToRefresh());
					break;
				case "map":
					output = MapCommand(Arg(1), args, Num);
					break;
				case "provider":
					Ui(() => SetTileProvider(Arg(1), (int)Num(2), (int)Num(3), Arg(4), Arg(5)));
					break;
				case "gps":
					LocationManager().FeedGps(Num(1), Num(2), args.Length > 3 ? Num(3) : 0);
					break;
				case "gpsnmea":
					LocationManager().FeedNmea(line.Substring(line.IndexOf(args[1], StringComparison.Ordinal)));
					break;
				case "notification":
					Ui(() =>
					{
						var n = NotificationManager.Instance.Posted[int.Parse(Arg(1))];
						var intent = args.Length > 2 ? n.Actions.First(a => a.Title == rest.Trim('"')).ActionIntent : n.ContentIntent;
						intent.Send();
					});
					break;
				case "usb":
					var usb = (Android.Hardware.Usb.UsbManager)AndroidHost.GetSystemService(AndroidHost.BaseContext, Context.UsbService);
					if (Arg(1) == "unplug")
					{
						var ids = Arg(2).Split('.').Select(int.Parse).ToArray();
						var device = usb.DeviceList.Values.FirstOrDefault(d => d.VendorId == ids[0] && d.ProductId == ids[1]) ?? throw new ArgumentException("no USB device " + Arg(2));
						usb.Unplug(device);
					}
					else if (!usb.AnswerPermission(Arg(1) == "allow"))
					{
						output = "no permission request";
					}
					break;
				case "camera":
					output = CameraApp.TakePicture(args.Length > 1 ? Arg(1) : null) ? "" : "no camera request";
					break;
				case "result":
					AndroidHost.DeliverResult(AndroidHost.StartedIntents[int.Parse(Arg(1))], Arg(2) == "ok" ? Result.Ok : Result.Canceled, new Intent());
					break;
				case "wait":
					Thread.Sleep((int)Num(1));
					break;
				default:
					throw new ArgumentException("unknown command " + args[0] + "; 'help' lists the commands");
			}
			AndroidHost.WaitIdle();
			return output;
		}

		static string Ui(Action action) => Ui(() =>
		{
			action();
			return "";
		});

		static string Ui(Func<string> func) => AndroidHost.Run(func);

		static Android.Locations.LocationManager LocationManager() => (Android.Locations.LocationManager)AndroidHost.GetSystemService(AndroidHost.BaseContext, Context.LocationService);

		static int Id(string name)
		{
			int id = ResourceTable.Find("id", name.TrimStart('@'));
			return id != 0 ? id : throw new ArgumentException("no id " + name);
		}

		/// <summary>Shown views under a root, the root first; with all = true also hidden ones.</summary>
		static IEnumerable<View> Views(View root, bool all)
		{
			if (!all && root.Visibility != ViewStates.Visible) yield break;
			yield return root;
			if (root is ViewGroup g)
			{
				for (int i = 0; i < g.ChildCount; i++)
				{
					foreach (var v in Views(g.GetChildAt(i), all)) yield return v;
				}
			}
		}

		/// <summary>The window a finger reaches: the top dialog, else the activity.</summary>
		ViewGroup Screen => AndroidHost.TopDialog?.Window.DecorView ?? Activity.Window.DecorView;

		View Find(string target)
		{
			var m = Regex.Match(target, @"^(.*?)(?:#(\d+))?$");
			string key = m.Groups[1].Value;
			int n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1;
			// Unlike a real finger, which reaches only what is on screen, this picks among every
			// view whose own visibility and whose ancestors' visibility are Visible, so a view
			// that is scrolled out of sight or covered by another can still match.
			var shown = Views(Screen, false).ToList();
			List<View> found;
			if (key.StartsWith("@"))
			{
				int id = Id(key);
				found = shown.Where(v => v.Id == id).ToList();
			}
			else
			{
				key = key.Trim('"');
				found = shown.Where(v => v is TextView t && t.Text == key || (v.Tag as Java.Lang.String)?.ToString() == key).ToList();
				if (found.Count == 0) found = shown.Where(v => v is TextView t && t.Text.Contains(key)).ToList();
			}
			return found.Count >= n ? found[n - 1] : throw new ArgumentException("nothing shown matches " + target);
		}

		/// <summary>A touch goes to the nearest view that takes it, or to the list row it falls in.</summary>
		static string Tap(View view, bool longPress)
		{
			// Android delivers a touch by its coordinates, from the window down. This instead
			// walks up from the found view to the first ancestor that has handlers for the press
			// (or is a check box or another compound button for a tap). It stops earlier if it
			// reaches a list row, which goes to the ListView's item click.
			for (var v = view; v != null; v = v.Parent as View)
			{
				bool takes = longPress ? v.HasLongClickHandlers : v.HasClickHandlers || v is CompoundButton;
				if (takes)
				{
					if (!v.Enabled) return "disabled";
					if (longPress) v.PerformLongClick();
					else v.PerformClick();
					return "";
				}
				if (v.Parent is ListView list)
				{
					int position = list.IndexOfChild(v);
					bool done = longPress ? list.PerformItemLongClick(v, position, position) : list.PerformItemClick(position);
					return done ? "" : "nothing takes the tap";
				}
			}
			return "nothing takes the tap";
		}

		GoogleMap Map => Views(Activity.Window.DecorView, false).OfType<MapView>().FirstOrDefault()?.Map ?? throw new InvalidOperationException("no map shown");

		string MapCommand(string verb, string[] args, Func<int, double> num)
		{
			var map = Map;
			Marker MarkerArg() => map.Markers.FirstOrDefault(mk => mk.Id == args[2].Trim('"') || mk.Title == args[2].Trim('"')) ?? throw new ArgumentException("no marker " + args[2]);
			switch (verb)
			{
				case "longpress":
					map.LongPress(new LatLng(num(2), num(3)));
					return "";
				case "tap":
					map.TapMarker(MarkerArg());
					return "";
				case "drag":
					map.DragMarker(MarkerArg(), new LatLng(num(3), num(4)));
					return "";
				case "move":
					map.GestureMove(new LatLng(num(2), num(3)), args.Length > 4 ? (float)num(4) : float.NaN);
					return "";
				case "tiles":
					return string.Join("\n", map.RenderTiles().Select(t => $"tile {t.Zoom}/{t.X}/{t.Y}: {t.Bytes} bytes"));
			}
			throw new ArgumentException("unknown map command " + verb);
		}

		/// <summary>Input to the map page's public TileProviderEx.SelectedProvider.</summary>
		void SetTileProvider(string name, int minZoom, int maxZoom, string dir, string url)
		{
			var page = ((AndroidX.Fragment.App.FragmentActivity)Activity).SupportFragmentManager.Fragments.OfType<QzDroid.Pages.ContentMapListBasePage>().First(f => f.IsVisible);
			var provider = (QzDroid.TileProvider.TileProviderEx)typeof(QzDroid.Pages.ContentMapListBasePage).GetField("TileProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
			provider.SelectedProvider = new QzDroid.TileProvider.TileProviderEx.TileProviderInfo(name, minZoom, maxZoom, dir, url);
		}

		#region dump

		string Dump()
		{
			var sb = new StringBuilder();
			var activity = Activity;
			if (activity == null) return "(no activity: the app is closed)";
			sb.AppendLine("activity " + activity.GetType().Name + " \"" + activity.Title + "\"");
			if (activity.OptionsMenu != null && activity.OptionsMenu.Size() > 0)
			{
				sb.AppendLine("  options menu: " + string.Join(", ", Enumerable.Range(0, activity.OptionsMenu.Size()).Select(i => activity.OptionsMenu.GetItem(i)).Where(i => i.IsVisible).Select(i => i.Title + " " + IdName(i.ItemId))));
			}
			DumpView(sb, activity.Window.DecorView, 1);
			foreach (var dialog in AndroidHost.Dialogs.Where(d => d.Context == activity).ToList())
			{
				sb.AppendLine("dialog " + dialog.GetType().Name + (dialog.Cancelable ? "" : " (not cancelable)"));
				DumpView(sb, dialog.Window.DecorView, 1);
			}
			foreach (var n in NotificationManager.Instance.Posted) sb.AppendLine("notification " + n.Key + ": " + n.Value);
			var toasts = AndroidHost.Toasts.Skip(toastsShown).ToList();
			toastsShown += toasts.Count;
			foreach (var t in toasts) sb.AppendLine("toast: " + Line(t));
			for (int i = 0; i < AndroidHost.StartedIntents.Count; i++) sb.AppendLine("started intent " + i + ": " + AndroidHost.StartedIntents[i] + (AndroidHost.StartedIntents[i].Answered ? " (answered)" : ""));
			foreach (var e in AndroidHost.Crashes) sb.AppendLine("CRASH: " + e);
			return sb.ToString().TrimEnd();
		}

		static string IdName(int id)
		{
			var n = ResourceTable.Name(id);
			return n == null ? "" : "@" + n.Value.name;
		}

		static string Line(string text) => text.Replace("\n", "\\n");

		static void DumpView(StringBuilder sb, View view, int depth)
		{
			var parts = new List<string> { view.GetType().Name };
			if (view.Id > 0) parts.Add(IdName(view.Id));
			switch (view)
			{
				case AndroidX.AppCompat.Widget.Toolbar bar:
					parts.Add("title \"" + bar.Title + "\"");
					break;
				case CompoundButton c:
					parts.Add("\"" + Line(c.Text) + "\" " + (c.Checked ? "[x]" : "[ ]"));
					break;
				case TextView t:
					parts.Add("\"" + Line(t.Text) + "\"");
					if (t.CurrentTextColor != unchecked((int)0xDE000000)) parts.Add("color " + new Android.Graphics.Color(t.CurrentTextColor));
					break;
				case ImageView i when i.Image != null:
					parts.Add("image " + i.Image);
					break;
				case ProgressBar p:
					parts.Add("progress " + p.Progress + "/" + p.Max);
					break;
			}
			if (view.Background is Android.Graphics.Drawables.ColorDrawable || view.Background is Android.Graphics.Drawables.GradientDrawable { Color: not null } || view.Background?.Tint != null) parts.Add("background " + view.Background);
			if (view.Visibility != ViewStates.Visible) parts.Add("(" + view.Visibility.ToString().ToLowerInvariant() + ")");
			if (!view.Enabled) parts.Add("(disabled)");
			if (view.Alpha < 1) parts.Add("alpha " + view.Alpha.ToString("0.##", CultureInfo.InvariantCulture));
			bool decor = view.Parent == null;
			if (!decor) sb.AppendLine(new string(' ', depth * 2) + string.Join(" ", parts));
			if (view is MapView mapView) DumpMap(sb, mapView.Map, depth + 1);
			if (view is Google.Android.Material.Navigation.NavigationView nav)
			{
				for (int i = 0; i < nav.Menu.Size(); i++) sb.AppendLine(new string(' ', depth * 2 + 2) + "item \"" + nav.Menu.GetItem(i).Title + "\" " + IdName(nav.Menu.GetItem(i).ItemId) + (nav.Menu.GetItem(i).IsChecked ? " [x]" : ""));
			}
			if (view.Visibility != ViewStates.Visible)
			{
				// of a hidden part only the texts that have an id
				foreach (var t in Views(view, true).Skip(1).OfType<TextView>().Where(t => t.Id > 0 && t.Text.Length > 0))
				{
					sb.AppendLine(new string(' ', depth * 2 + 2) + t.GetType().Name + " " + IdName(t.Id) + " \"" + Line(t.Text) + "\"");
				}
			}
			else if (view is ViewGroup g)
			{
				for (int i = 0; i < g.ChildCount; i++) DumpView(sb, g.GetChildAt(i), decor ? depth : depth + 1);
			}
		}

		static void DumpMap(StringBuilder sb, GoogleMap map, int depth)
		{
			string pad = new string(' ', depth * 2);
			var camera = map.CameraPosition;
			sb.AppendLine(pad + "map type " + map.MapType + ", camera " + camera.Target.Latitude.ToString("F6", CultureInfo.InvariantCulture) + "," + camera.Target.Longitude.ToString("F6", CultureInfo.InvariantCulture) + " zoom " + camera.Zoom.ToString("0.#", CultureInfo.InvariantCulture));
			foreach (var overlay in map.TileOverlays) sb.AppendLine(pad + "tile overlay " + overlay);
			foreach (var marker in map.Markers) sb.AppendLine(pad + "marker " + Line(marker.ToString()));
			foreach (var line in map.Polylines) sb.AppendLine(pad + "polyline " + line);
			if (map.InfoWindowMarker?.InfoWindow is View info)
			{
				sb.AppendLine(pad + "info window of " + map.InfoWindowMarker.Id);
				DumpView(sb, info, depth + 1);
			}
		}

		#endregion
	}
}
