// Stand-in of AndroidX AppCompat and Core: AppCompatActivity, the action bar, dialogs, ContextCompat, FileProvider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;

namespace Android.App
{
	/// <summary>A window over the activity: a frame with the content view; the back key cancels it when cancelable.</summary>
	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		public Dialog(Context context)
		{
			Context = context;
			Window = new Window(context);
		}

		public Context Context { get; }
		public Window Window { get; }
		public bool IsShowing { get; private set; }
		public bool Cancelable { get; private set; } = true;

		public event EventHandler DismissEvent;
		public event EventHandler CancelEvent;

		public void SetCancelable(bool flag) => Cancelable = flag;

		public void SetContentView(View view)
		{
			Window.DecorView.RemoveAllViews();
			Window.DecorView.AddView(view);
		}

		public void SetContentView(int layoutResId) => SetContentView(LayoutInflater.From(Context).Inflate(layoutResId, null));

		public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);
		public View FindViewById(int id) => Window.DecorView.FindViewById(id);

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		bool created;

		public virtual void Show()
		{
			if (!created)
			{
				created = true;
				OnCreate(null);
			}
			if (IsShowing) return;
			IsShowing = true;
			Window.IsShown = true;
			lock (AndroidHost.Dialogs) AndroidHost.Dialogs.Add(this);
			Window.ScheduleLayout();
		}

		public virtual void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			Window.IsShown = false;
			lock (AndroidHost.Dialogs) AndroidHost.Dialogs.Remove(this);
			DismissEvent?.Invoke(this, EventArgs.Empty);
		}

		public void Cancel()
		{
			CancelEvent?.Invoke(this, EventArgs.Empty);
			Dismiss();
		}
	}
}

namespace AndroidX.AppCompat.App
{
	public class AppCompatActivity : FragmentActivity
	{
		public ActionBar SupportActionBar { get; private set; }

		public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar)
		{
			SupportActionBar = toolbar == null ? null : new ActionBar(this, toolbar);
			if (toolbar != null) toolbar.Title = Title;
		}

		protected override void OnTitleChanged(string title)
		{
			if (SupportActionBar != null) SupportActionBar.Title = title;
		}
	}

	public class ActionBar : Java.Lang.Object
	{
		readonly AndroidX.AppCompat.Widget.Toolbar toolbar;

		internal ActionBar(Activity activity, AndroidX.AppCompat.Widget.Toolbar toolbar)
		{
			this.toolbar = toolbar;
			toolbar.Activity = activity;
		}

		public string Title
		{
			get => toolbar.Title;
			set => toolbar.Title = value;
		}

		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => toolbar.ShowsUp = showHomeAsUp;
		/// <summary>
		/// The body is empty here; in AppCompat this shows or hides the home icon.
		/// </summary>
		public void SetDisplayShowHomeEnabled(bool showHome) { }
	}

	public class AppCompatDialog : Dialog
	{
		public AppCompatDialog(Context context) : base(context) { }
	}

	/// <summary>Title, message, custom view and up to three buttons; a button runs its handler, then dismisses.</summary>
	public class AlertDialog : AppCompatDialog
	{
		readonly Dictionary<DialogButtonType, Button> buttons = new Dictionary<DialogButtonType, Button>();

		readonly Builder b;

		internal AlertDialog(Builder b) : base(b.Context)
		{
			// This dialog keeps the builder and reads it at first Show, so changes to the builder
			// after Create still appear; AppCompat copies the builder's settings into the dialog
			// in Create.
			this.b = b;
			SetCancelable(b.Cancelable);
		}

		/// <summary>The content is built when first shown, as Android's AlertController does.</summary>
		protected override void OnCreate(Bundle savedInstanceState)
		{
			var root = new LinearLayout(Context) { Orientation = Orientation.Vertical };
			if (b.Title != null) root.AddView(new TextView(Context) { Id = Android.Resource.Id.Title, Text = b.Title });
			if (b.Message != null) root.AddView(new TextView(Context) { Id = Android.Resource.Id.Message, Text = b.Message });
			var view = b.View ?? (b.ViewLayout != 0 ? LayoutInflater.From(Context).Inflate(b.ViewLayout, null) : null);
			if (view != null) root.AddView(view);
			var bar = new LinearLayout(Context);
			foreach (var (which, id) in new[] { (DialogButtonType.Neutral, Android.Resource.Id.Button3), (DialogButtonType.Negative, Android.Resource.Id.Button2), (DialogButtonType.Positive, Android.Resource.Id.Button1) })
			{
				if (!b.Buttons.TryGetValue(which, out var spec)) continue;
				var button = new Button(Context) { Id = id, Text = spec.text };
				button.SystemClick = () =>
				{
					spec.handler?.Invoke(this, new DialogClickEventArgs(which));
					Dismiss();
				};
				buttons[which] = button;
				bar.AddView(button);
			}
			root.AddView(bar);
			SetContentView(root);
		}

		public Button GetButton(int whichButton) => buttons.TryGetValue((DialogButtonType)whichButton, out var b) ? b : null;

		public class Builder : Java.Lang.Object
		{
			internal string Title;
			internal string Message;
			internal View View;
			internal int ViewLayout;
			internal bool Cancelable = true;
			internal readonly Dictionary<DialogButtonType, (string text, EventHandler<DialogClickEventArgs> handler)> Buttons = new Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)>();

			public Builder(Context context) { Context = context; }
			/// <summary>
			/// The theme id is ignored here; AppCompat styles the dialog with that theme.
			/// </summary>
			public Builder(Context context, int themeResId) { Context = context; }

			public Context Context { get; }

			public Builder SetTitle(string title) { Title = title; return this; }
			public Builder SetTitle(int titleId) => SetTitle(Context.GetString(titleId));
			public Builder SetMessage(string message) { Message = message; return this; }
			public Builder SetMessage(int messageId) => SetMessage(Context.GetString(messageId));
			public Builder SetView(View view) { View = view; return this; }
			public Builder SetView(int layoutResId) { ViewLayout = layoutResId; return this; }
			public Builder SetCancelable(bool cancelable) { Cancelable = cancelable; return this; }
			/// <summary>
			/// The icon is dropped here, while AppCompat shows it beside the title.
			/// </summary>
			public Builder SetIcon(int iconId) => this;

			Builder Button(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
			{
				Buttons[which] = (text, handler);
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, text, handler);
			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, Context.GetString(textId), handler);
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Negative, text, handler);
			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Negative, Context.GetString(textId), handler);
			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Neutral, text, handler);
			public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Neutral, Context.GetString(textId), handler);

			public AlertDialog Create() => new AlertDialog(this);

			public AlertDialog Show()
			{
				var dialog = Create();
				dialog.Show();
				return dialog;
			}
		}
	}
}

namespace AndroidX.Core.App
{
	public static class ActivityCompat
	{
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => AndroidHost.RequestPermissions(activity, permissions, requestCode);
	}
}

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		public static Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);
		public static int GetColor(Context context, int id) => context.Resources.GetColor(id);
		public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id) => context.GetDrawable(id);
	}

	/// <summary>content:// URIs for files of the app, as the manifest's provider shares them.</summary>
	public class FileProvider : Java.Lang.Object
	{
		static readonly Dictionary<string, string> files = new Dictionary<string, string>();

		public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
		{
			// Only the package name plus .fileprovider is accepted here; AndroidX accepts any
			// authority that the manifest declares for a FileProvider.
			if (authority != context.PackageName + ".fileprovider" || !HasProvider(authority))
			{
				throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
			}
			string path = Path.GetFullPath(file.AbsolutePath);
			string root = Path.GetFullPath(AndroidHost.DataDirectory);
			// Any file under the data directory passes here, while AndroidX allows only the roots
			// named in the provider's paths XML and puts those root names in the URI.
			if (!path.StartsWith(root + Path.DirectorySeparatorChar))
			{
				throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + path);
			}
			string uri = "content://" + authority + "/" + Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
			lock (files) files[uri] = path;
			return Android.Net.Uri.Parse(uri);
		}

		/// <summary>The file behind a URI this provider gave out (what another app opening it reads).</summary>
		public static string GetFile(Android.Net.Uri uri)
		{
			lock (files) return files.TryGetValue(uri.ToString(), out var path) ? path : null;
		}

		static bool HasProvider(string authority)
		{
			System.Xml.Linq.XNamespace android = "http://schemas.android.com/apk/res/android";
			return AndroidHost.Manifest.Descendants("provider").Any(p => (string)p.Attribute(android + "authorities") == authority || ((string)p.Attribute(android + "authorities"))?.Replace("${applicationId}", AndroidHost.PackageName) == authority);
		}
	}
}
