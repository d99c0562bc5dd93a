/*
 * Runs the app's launcher screen. It hosts a navigation drawer whose entries swap content
 * fragments inside one container. A floating button opens a connection dialog for the QzNeo
 * location receiver, and options-menu entries open settings, info pages, a device web page or an
 * error report. OnCreate sets up in a fixed order: theme, then the static Instance and Settings,
 * then permission requests, layout, button, status banner, drawer, first page, and finally the
 * receiver and GPS. Other code reaches this activity through the static Instance and Settings, the
 * BackKeyCallbacks list and the OnPermissionsGranted event. It reports connection state back
 * through ShowConnectStatus and ShowConnectMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.DrawerLayout.Widget;

using Android;
using Android.App;
using Android.Bluetooth;
using Android.Net.Wifi;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Animation;

using Google.Android.Material.Navigation;

using Permission = Android.Content.PM.Permission;
using Log = CoreDroid.Log;
using Tools = CoreDroid.Tools;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Google.Android.Material.FloatingActionButton;
using static Google.Android.Material.FloatingActionButton.FloatingActionButton;

namespace QzDroid
{
	/// <summary>
	/// Handling ScreenSize and Orientation changes here means rotation does not recreate the
	/// activity, so fragments, open dialogs and the location managers survive it.
	/// </summary>
	[Activity(MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
	public class MainActivity : AppCompatActivity, NavigationView.IOnNavigationItemSelectedListener
	{
		/// <summary>
		/// OnBackPressed asks these handlers in list order, and the first one that returns true
		/// consumes the key; subscribers add and remove themselves.
		/// </summary>
		public List<IBackKeyCallback> BackKeyCallbacks { get; private set; } = new List<IBackKeyCallback>();

		DrawerLayout drawer;
		NavigationView navigationView;
		TextView viewCommercial;
		public LinearLayout layoutCommercial;
		/// <summary>
		/// Created in InitFloatingActionButton; it is public so other code can start the button's
		/// bounce.
		/// </summary>
		public ObjectAnimator animeFab;

		/// <summary>
		/// Holds the last connect dialog shown, so OpenConnectDialog can refuse to stack a second
		/// one while it is still visible.
		/// </summary>
		AlertDialog dialogConnect;

		/// <summary>
		/// Both managers are built with the activity object, but they only start working later:
		/// Initialize, StartReceiver and AutoConnect are called from OnCreate and OnResume.
		/// </summary>
		public QzDroid.Sensors.GpsLocationManager GpsLocation { get; private set; } = new Sensors.GpsLocationManager();
		public QzDroid.Sensors.QzNeoLocationManager QzNeoLocation { get; private set; } = new Sensors.QzNeoLocationManager();



		AnimatorSet animeConnectMessage;
		TextView textConnectStatus;
		TextView beakConnectStatus;
		LinearLayout layoutConnectStatus;


		/// <summary>
		/// Stays null until OnCreate assigns it; statics such as BaseDirectory read it.
		/// </summary>
		public static MainActivity Instance { get; private set; } = null;

		/// <summary>
		/// Shared by every caller; it is bound to the activity in OnCreate and again in OnResume.
		/// </summary>
		public static Settings Settings = new Settings();


		static string _BaseDirectory = null;
		public static string BaseDirectory
		{
			get
			{
				if (_BaseDirectory != null)
				{
					return _BaseDirectory;
				}

				// The first read needs Instance to be set; the path is cached, so later reads
				// return the same string without asking the context again.
				_BaseDirectory = Instance.GetExternalFilesDir(null).AbsolutePath;
				return _BaseDirectory;
			}
		}



		protected override void OnCreate(Bundle savedInstanceState)
		{
			try
			{
				// Theme and title are set before base.OnCreate so that the window is created with
				// this theme.
				SetTheme(Resource.Style.AppTheme);
				SetTitle(Resource.String.AppName);

				// Assigned early because Settings and the code that runs after it may read
				// MainActivity.Instance.
				Instance = this;

				// Removed again in OnDestroy; the handler only logs the exception object.
				System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

				Settings.Initialize(this);

				base.OnCreate(savedInstanceState);


				// The request is asynchronous, so GpsLocation.Initialize below may run before
				// location is granted; OnRequestPermissionsResult calls it again once the grant
				// arrives.
				InitializeAccessRight();

				// Xamarin.Essentials needs Init before its APIs are used; its permission results
				// are forwarded in OnRequestPermissionsResult.
				Xamarin.Essentials.Platform.Init(this, savedInstanceState);
				SetContentView(Resource.Layout.activity_main);

				// These setup steps look up views, so they must follow SetContentView or
				// FindViewById would return null.
				InitFloatingActionButton();

				InitConnectStatus();


				// メニューの初期化
				InitNavigationDrawerMenu();

				QzNeoLocation.L1sInfo.Initialize();

				// 地図表示
				ShowPage(typeof(Pages.ContentMapFragment), Resource.Id.nav_map);

				// 商用利用
				SetCommercialText(Resource.String.Commercial);


				// Started once per activity creation and stopped in OnDestroy.
				QzNeoLocation.StartReceiver();
				GpsLocation.Initialize();
				
			}
			catch (Exception e)
			{
				// A throw at any step skips all later setup steps, and the failure is only logged.
				Log.Message(e);
			}
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Log.Message(e.ExceptionObject as Exception);
		}

		protected override void OnDestroy()
		{
			try
			{
				base.OnDestroy();
				QzNeoLocation.StopReceiver();
				System.AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
			}
			catch (Exception e)
			{
				Log.Message(e);
			}
		}


		protected override void OnResume()
		{

			try
			{
				base.OnResume();

				// Runs on every return to the foreground, after permission or settings screens
				// too, and then asks the receiver to reconnect automatically.
				Settings.Initialize(this);
				GpsLocation.Initialize();
				QzNeoLocation.AutoConnect();

			}
			catch (Exception e)
			{
				Log.Message(e);
			}
		}


		public override void OnBackPressed()
		{
			try { 

				DrawerLayout drawer = FindViewById<DrawerLayout>(Resource.Id.drawerLayout);
				// When the current layout has no drawer, back reloads the main layout instead of
				// leaving the activity.
				if (drawer == null)
				{
					SetContentView(Resource.Layout.activity_main);
					return;
				}

				// An open drawer takes priority: back only closes it.
				if (drawer.IsDrawerOpen((int)GravityFlags.Start))
				{
					drawer.CloseDrawer((int)GravityFlags.Start);
					return;
				}

				// Only when no callback claims the key does the activity finish.
				foreach (var callback in BackKeyCallbacks)
				{
					if (callback.OnBackKeyPressed()) return;
				}

				Finish();

			}
			catch (Exception e)
			{
				Log.Message(e);
			}
		}

		// メニュー
		public override bool OnCreateOptionsMenu(IMenu menu)
		{

			MenuInflater.Inflate(Resource.Menu.menu_main, menu);

			return true;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			try
			{
				// Each known item runs its action and returns true; unknown items, or an action
				// that throws, fall through to the base handler.
				if (item.ItemId == Resource.Id.nav_infomation)
				{
					OnAppSettings();
					return true;
				}
				else if (item.ItemId == Resource.Id.nav_what_qzneo)
				{
					OnWhatIsQzNeo();
					return true;
				}
				else if (item.ItemId == Resource.Id.action_settings)
				{
					OnSetting();

					return true;
				}
				else if (item.ItemId == Resource.Id.nav_reconnect)
				{
					OpenConnectDialog();

					return true;
				}
				else if (item.ItemId == Resource.Id.nav_version)
				{
					OnVersion();
					return true;
				}
				else if (item.ItemId == Resource.Id.nav_reporterror)
				{
					OnReportError();
					return true;
				}

			}
			catch (Exception e)
			{
				Log.Message(e);
			}
			return base.OnOptionsItemSelected(item);
		}


		private void OnAppSettings()
		{
			try
			{
				Intent intent = new Intent(this, typeof(SettingActivity));
				StartActivity(intent);
			}
			catch (Exception e)
			{
				Log.Message(e);
			}
		}

		private void OnSetting()
		{
			try
			{
				// Unlike OpenConnectDialog, choosing a device here does not connect to it: OK or a
				// list tap opens that device's web page in a browser.
				View view = LayoutInflater.Inflate(Resource.Layout.dialog_search_devices, null);
				TextView editIp = view.FindViewById<TextView>(Resource.Id.edit_qzneo_ip_address);

				var swipe = view.FindViewById<AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout>(Resource.Id.layout_swipe_refresh_search_devices);
				var list = view.FindViewById<ListView>(Resource.Id.listView_search_devices);
				DeviceSearch.QzNeoDeviceListHelper listDevice = new DeviceSearch.QzNeoDeviceListHelper(list, swipe, false, false);

				// The saved address fills the field only when it parses as a TCP connection
				// string; if parsing throws, the field is left as inflated.
				string lastAddress = MainActivity.Settings.GetString("LastQzNeoAddress", "192.168.100.1");
				try
				{
					QzNeoClientService.ParseConnectionString(lastAddress, out var ip, out var port, out var type);

					if (type == QzNeoClientService.ConnectTypes.Tcp)
					{
						editIp.Text = ip;
					}
				}
				catch (Exception)
				{

				}

				AlertDialog dialog = new AlertDialog.Builder(this)
					.SetTitle(Resource.String.Title_QzNeoSetting)
					.SetView(view)
					// OK
					.SetPositiveButton(Android.Resource.String.Ok, (s, e) =>
					{
						OpenBrowser(editIp.Text);
					})
					// Cancel
					.SetNegativeButton(Android.Resource.String.Cancel, (s, e) =>
					{
					})
					.Create();

				// A tap on a found device dismisses the dialog and browses to that entry's IP
				// instead of the typed one.
				listDevice.ItemClick += (s, e) =>
				{
					dialog.Dismiss();

					OpenBrowser(listDevice.GetItem(e.Position).IP);
				};

				dialog.Show();
			}
			catch (Exception e)
			{
				Log.Message(e);
			}
		}

		void OpenBrowser(string ip)
		{
			Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://" + ip + "/"));
			// SetFlags replaces all flags with ClearTop, then NoHistory is added to it.
			intent.SetFlags(ActivityFlags.ClearTop);
			intent.AddFlags(ActivityFlags.NoHistory);
			StartActivity(intent);
		}

		private void OnVersion()
		{
			Intent intent = new Intent(this, typeof(Pages.VersionPageActivity));
			StartActivity(intent);
		}

		private void OnReportError()
		{
			try
			{
				// The log files are packed into a zip, whose path is exposed through the
				// FileProvider authority PackageName + ".fileprovider", so the authority declared
				// for the app must match.
				var zip = Log.GetPackedLogFiles();

				var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(
					this,
					PackageName + ".fileprovider",
					new Java.IO.File(zip));

				Intent intentEml = new Intent();
				intentEml.SetAction(Intent.ActionSend);
				intentEml.PutExtra(Intent.ExtraStream, uri);
				// A plain send intent with a zip stream; the system lets the user pick the
				// receiving app.
				intentEml.SetType("application/zip");

				StartActivity(intentEml);

			}
			catch (Exception e)
			{
				Log.Message(e);
			}
		}

		private void OnWhatIsQzNeo()
		{
			Intent intent = new Intent(this, typeof(Pages.ContentWhatIsQzNeoActivity));
			StartActivity(intent);
		}

		// NavigationDrawer メニューの初期化
		private void InitNavigationDrawerMenu()
		{
			Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolBar);
			SetSupportActionBar(toolbar);
			toolbar.SetTitleMargin(0, 0, 0, 0);

			drawer = FindViewById<DrawerLayout>(Resource.Id.drawerLayout);
			// Links the toolbar's drawer icon to the drawer, and SyncState makes the icon match
			// the drawer's current open or closed state.
			ActionBarDrawerToggle toggle = new ActionBarDrawerToggle(this, drawer, toolbar, Resource.String.navigation_drawer_open, Resource.String.navigation_drawer_close);
			
			drawer.AddDrawerListener(toggle);
			toggle.SyncState();

			navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
			navigationView.SetNavigationItemSelectedListener(this);

			layoutCommercial = FindViewById<LinearLayout>(Resource.Id.layoutCommercial);
			// Starts hidden; the field is public so other code can show it.
			layoutCommercial.Visibility = ViewStates.Gone;
		}

		private void SetCommercialText(int id)
		{
			// The view is looked up once and reused on later calls.
			if (viewCommercial == null)
			{
				viewCommercial = FindViewById<TextView>(Resource.Id.textCommercial);
			}
			// The caption is the given string resource followed by a fixed second line.
			viewCommercial.Text = GetString(id) + "\nhttps://www.gnss-maker.example/service/gnss/qzneo";
		}

		// NavigationDrawer メニュー選択
		public bool OnNavigationItemSelected(IMenuItem item)
		{
			try
			{
				// Each entry shows its fragment and sets its caption; an unmatched id changes
				// nothing, but the drawer still closes and true is returned.
				int id = item.ItemId;

				if (id == Resource.Id.nav_map)
				{
					ShowPage(typeof(Pages.ContentMapFragment), id);
					SetCommercialText(Resource.String.Commercial);
				}
				else if (id == Resource.Id.nav_nmea)
				{
					ShowPage(typeof(Pages.ContentNmeaFragment), id);
					SetCommercialText(Resource.String.Commercial2);
				}
				else if (id == Resource.Id.nav_gps_nmea)
				{
					ShowPage(typeof(Pages.ContentGpsNmeaFragment), id);
					SetCommercialText(Resource.String.Commercial1);
				}
				else if (id == Resource.Id.nav_device_search)
				{
					ShowPage(typeof(Pages.ContentDeviceSearchPage), id);
					SetCommercialText(Resource.String.NavMenu_DeviceSearch);
				}
				else if (id == Resource.Id.nav_distance)
				{
					ShowPage(typeof(Pages.ContentDistancePage), id);
					SetCommercialText(Resource.String.NavMenu_Distance);
				}
				else if (id == Resource.Id.nav_l1s)
				{
					ShowPage(typeof(Pages.ContentL1sPage), id);
					SetCommercialText(Resource.String.NavMenu_L1S);
				}
				else if (id == Resource.Id.nav_dcreport)
				{
					ShowPage(typeof(Pages.ContentDcReportPage), id);
					SetCommercialText(Resource.String.NavMenu_DcReport);
				}


				DrawerLayout drawer = FindViewById<DrawerLayout>(Resource.Id.drawerLayout);
				drawer.CloseDrawer((int)GravityFlags.Start);
			}
			catch (Exception e)
			{
				Log.Message(e);
			}

			return true;
		}


		/// <summary>
		/// Fragments are kept alive and hidden rather than removed, so each page keeps its state.
		/// Example: going from the map page to NMEA hides the visible map fragment and calls its
		/// OnHide, creates and adds the NMEA fragment if none exists, then shows it, calls OnShow,
		/// commits, and checks the NMEA menu entry.
		/// </summary>
		public void ShowPage(Type contentFragment, int idMenu)
		{
			var transaction = SupportFragmentManager.BeginTransaction();

			Pages.ContentFragmentBase contentToShow = null;

			foreach (var f in SupportFragmentManager.Fragments)
			{
				// The match is on the exact runtime type, so there is at most one instance per
				// page type, and a subclass does not count as a match.
				if (f.GetType() == contentFragment)
				{
					contentToShow = (Pages.ContentFragmentBase)f;
				}
				else if (f.IsVisible)
				{
					transaction.Hide(f);
					((Pages.ContentFragmentBase)f).OnHide();
				}
			}


			if (contentToShow == null)
			{
				// Fragmentがまだ存在しない時は


				//FragmentName からインスタンス取得
				var clazz = Java.Lang.Class.FromType(contentFragment);
				// The fragment is created through the FragmentFactory from its Java class name, so
				// page types need the constructor that the factory uses.
				var className = clazz.Name;
				contentToShow = (Pages.ContentFragmentBase)SupportFragmentManager.FragmentFactory.Instantiate(ClassLoader, className);
				transaction.Add(Resource.Id.layoutContent, contentToShow);
			}


			transaction.Show(contentToShow);
			contentToShow.OnShow();    // OnShowは常に呼ぶ
			transaction.Commit();

			// Keeps the drawer's highlighted item in line with the page shown, even when ShowPage
			// is called from code rather than from the drawer.
			navigationView.SetCheckedItem(idMenu);
		}

		/// <summary>
		/// Raised once for each permission reported as granted, with that permission's name.
		/// </summary>
		public event EventHandler<string> OnPermissionsGranted;


		#region アクセス権

		private void InitializeAccessRight()
		{

			// Only the permissions that are not yet granted in this set are actually requested.
			RequestPermissions(
				new string[]
				{
					Manifest.Permission.Camera,
					Manifest.Permission.WriteExternalStorage,
					Manifest.Permission.AccessFineLocation
				});
		}

		/// <summary>
		/// Returns true at once when every permission is already granted, including when the array
		/// is empty. Otherwise it requests only the missing ones with request code 1000 and returns
		/// false; the outcome arrives later through OnRequestPermissionsResult.
		/// </summary>
		public bool RequestPermissions(string[] permissions)
		{

			List<string> list = new List<string>();
			foreach (var p in permissions)
			{
				if (ContextCompat.CheckSelfPermission(this, p) != Permission.Granted)
				{
					list.Add(p);
				}
			}
			if (list.Count == 0)
			{
				return true;
			}

			ActivityCompat.RequestPermissions(this, list.ToArray(), 1000);

			return false;
		}


		/// <summary>
		/// Wraps a single permission in an array, so the same true-now or false-then-ask rule
		/// applies.
		/// </summary>
		public bool RequestPermission(string persmission)
		{
			return RequestPermissions(new string[] { persmission });
		}


		public bool IsPermissionGranted(string permission)
		{
			return ContextCompat.CheckSelfPermission(this, permission) == Permission.Granted;
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{

			try
			{
				Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
				base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

				// permissions and grantResults are parallel arrays; denied entries are skipped
				// without notice.
				for (int i = 0; i < permissions.Length; i++)
				{
					// A location grant starts GPS here, since the call in OnCreate may have run
					// before permission existed.
					if (permissions[i] == Manifest.Permission.AccessFineLocation && grantResults[i] == Permission.Granted)
					{
						GpsLocation.Initialize();
					}

					if (grantResults[i] == Permission.Granted)
					{
						OnPermissionsGranted?.Invoke(this, permissions[i]);
					}
				}
			}
			catch (Exception e)
			{
				Log.Message(e);
			}
		}

		public bool RequestExternalStorageAccess()
		{
			return RequestPermission(Manifest.Permission.WriteExternalStorage);
		}

		public bool RequestLocationAccess()
		{
			return RequestPermission(Manifest.Permission.AccessFineLocation);
		}

		/// <summary>
		/// Returns true only when the mock-location app-op is allowed for this app. Otherwise it
		/// opens developer settings so the user can choose this app, logs a hint, and returns
		/// false, so callers must check again later.
		/// </summary>
		public bool RequestMockLocationAccess()
		{
			try
			{

				AppOpsManager manager = (AppOpsManager)GetSystemService(AppOpsService);
				AppOpsManagerMode mode = manager.CheckOp("android:mock_location", Android.OS.Process.MyUid(), PackageName);
				if (mode == AppOpsManagerMode.Allowed)
				{
					return true;
				}

			}
			catch (Java.Lang.SecurityException)
			{
				// 環境：Android8.1 SDK27 Emulator
				// ダミー現在地情報が入力されない場合あり
				// その場合は AppOpsManager のチェックであたからない
			}


			try
			{
				// NewTask is added when starting the settings screen; if it cannot be opened, a
				// different message is logged.
				Intent intent = new Intent("android.settings.APPLICATION_DEVELOPMENT_SETTINGS");
				intent.AddFlags(ActivityFlags.NewTask);
				StartActivity(intent);

				Log.Message(GetString(Resource.String.Common_SetMockLocation));
			}
			catch (Exception)
			{
				Log.Message(GetString(Resource.String.Common_CantOpenDevelopmentSetting));
			}

			return false;
		}


		public bool RequestCameraAccess()
		{
			return RequestPermission(Manifest.Permission.Camera);
		}




		/// <summary>
		/// Fetched from the system on each access rather than cached.
		/// </summary>
		public BluetoothManager BluetoothManager => GetSystemService(Context.BluetoothService) as BluetoothManager;

		public bool IsBluetoothSupported => BluetoothManager.Adapter != null;


		/// <summary>
		/// Returns true only when an adapter exists and is already enabled. When Bluetooth is off,
		/// it launches the system enable prompt with request code 0 and returns false.
		/// </summary>
		public bool RequestBluetoothAccess()
		{
			if (!IsBluetoothSupported)
			{
				return false;
			}

			if (BluetoothManager.Adapter.IsEnabled)
			{
				return true;
			}

			Intent enableIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
			StartActivityForResult(enableIntent, 0);

			return false;
		}



		#endregion

		private void InitFloatingActionButton()
		{
			FloatingActionButton fab = FindViewById<FloatingActionButton>(Resource.Id.fab1);
			fab.Click += FabOnClick;
			fab.LongClick += Fab_LongClick;

			// Moves the button up 10 pixels and back within 200 ms; RepeatCount 1 plays this
			// twice, giving two hops over about 400 ms.
			animeFab = ObjectAnimator.OfFloat(fab, "translationY", 0, -10, 0);
			animeFab.SetDuration(200);
			animeFab.RepeatCount = 1;
		}

		private void FabOnClick(object sender, EventArgs eventArgs)
		{
			try
			{
				OpenConnectDialog();
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		/// <summary>
		/// A long press vibrates for 500 ms and toggles the connection directly, without the
		/// dialog.
		/// </summary>
		private void Fab_LongClick(object sender, View.LongClickEventArgs e)
		{
			try
			{
				Tools.Vibrate(this, 500);

				QzNeoLocation.ToggleConnect();
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}


		public void OpenConnectDialog()
		{
			try
			{
				// A second tap while the dialog is showing does nothing.
				if (dialogConnect != null && dialogConnect.IsShowing)
				{
					return;
				}

				AlertDialog.Builder builder = Tools.CreateDialog(this, true);

				// View
				View view = LayoutInflater.Inflate(Resource.Layout.dialog_qzneo_connect, null);
				builder.SetView(view);

				TextView editIp = (TextView)view.FindViewById(Resource.Id.edit_qzneo_ip_address);
				var swipe = view.FindViewById<AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout>(Resource.Id.layout_swipe_refresh_search_devices);
				var list = view.FindViewById<ListView>(Resource.Id.listView_search_devices);
				// This list is built with both flags true, while the settings dialog passes false
				// for both.
				DeviceSearch.QzNeoDeviceListHelper listDevice = new DeviceSearch.QzNeoDeviceListHelper(list, swipe, true, true);
				
				CheckBox checkMock = view.FindViewById<CheckBox>(Resource.Id.checkMock);

				// Prefilled with the last saved address, or the default when none is stored.
				editIp.Text = MainActivity.Settings.GetString("LastQzNeoAddress", "192.168.100.1");

				builder.SetPositiveButton(Resource.String.Connect, (s, e) =>
				{
					try
					{
						// The field is read again at click time, so edits made after opening are
						// used.
						string ip = ((TextView)view.FindViewById(Resource.Id.edit_qzneo_ip_address)).Text;

						QzNeoLocation.StartService(ip, checkMock.Checked);
					}
					catch (Exception ex)
					{
						Log.Message(ex);
					}
				});
				builder.SetNeutralButton(Resource.String.OffLine, (s, e) =>
				{
					try
					{
						// Offline mode starts the service with no address and mock location off.
						QzNeoLocation.StartService(null, false);
					}
					catch (Exception ex)
					{
						Log.Message(ex);
					}
				});
				builder.SetNegativeButton(Android.Resource.String.Cancel, (s, e) =>
				{
				});

				builder.Create();

				// Stored so that the guard above and the list handler below can reach the visible
				// dialog.
				dialogConnect = builder.Show();

				// A tap on a device connects with that entry's ConnectionString instead of the
				// typed address, honouring the mock checkbox.
				listDevice.ItemClick += (s, e) =>
				{
					try
					{
						dialogConnect.Dismiss();

						var info = listDevice.GetItem(e.Position);
						QzNeoLocation.StartService(info.ConnectionString, checkMock.Checked);
					}
					catch (Exception ex)
					{
						Log.Message(ex);
					}
				};
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}


		private void InitConnectStatus()
		{
			textConnectStatus = FindViewById<TextView>(Resource.Id.textViewConnectState);
			beakConnectStatus = FindViewById<TextView>(Resource.Id.beakConnectStatus);
			layoutConnectStatus = FindViewById<LinearLayout>(Resource.Id.layoutConnectStatus);


			// Both views fade from fully opaque to fully transparent.
			ObjectAnimator animeText = ObjectAnimator.OfFloat(textConnectStatus, "alpha", 1f, 0f);
			ObjectAnimator animeBeak = ObjectAnimator.OfFloat(beakConnectStatus, "alpha", 1f, 0f);

			// The fade lasts 1 s and starts after a 3 s delay, so a message stays readable for
			// about 3 s and then fades out.
			animeConnectMessage = new AnimatorSet();
			animeConnectMessage.SetDuration(1000);
			animeConnectMessage.PlayTogether(animeText, animeBeak);
			animeConnectMessage.StartDelay = 3000;
		}



		/// <summary>
		/// Each call restores full opacity and restarts the cycle. End stops a fade still in
		/// progress before Start begins a fresh delay-then-fade, so quick messages in a row each
		/// get their full display time.
		/// </summary>
		public void ShowConnectMessage(string message)
		{
			textConnectStatus.Text = message;
			textConnectStatus.Alpha = 1.0f;
			beakConnectStatus.Alpha = 1.0f;
			textConnectStatus.RequestLayout();
			layoutConnectStatus.RequestLayout();

			animeConnectMessage.End();
			animeConnectMessage.Start();
		}

		/// <summary>
		/// Maps a status string id to a foreground and background colour pair. Two ids share each
		/// of the connected and connecting pairs, and Disconnected or any unknown id gets the
		/// disconnected colours. Example: notify_status_try_to_connect shows that string in the
		/// connecting colours.
		/// </summary>
		public void ShowConnectStatus(int resid)
		{
			Toolbar toolBar = FindViewById<Toolbar>(Resource.Id.toolBar);
			toolBar.SetTitleMargin(0, 0, 0, 0);


			int idColor, idBackgroundColor;
			switch (resid)
			{
				case Resource.String.Connected:
				case Resource.String.notify_status_connected:
					idColor = Resource.Color.connected;
					idBackgroundColor = Resource.Color.connected_background;
					break;
				case Resource.String.Connecting:
				case Resource.String.notify_status_try_to_connect:
					idColor = Resource.Color.connecting;
					idBackgroundColor = Resource.Color.connecting_background;
					break;
				case Resource.String.Connection_UnReceivedData:
					idColor = Resource.Color.connection_UnReceivedData;
					idBackgroundColor = Resource.Color.connection_UnReceivedData_background;
					break;

				case Resource.String.Disconnected:
				default:
					idColor = Resource.Color.disconnected;
					idBackgroundColor = Resource.Color.disconnected_background;
					break;
			}

			TextView viewButtonConnect = FindViewById<TextView>(Resource.Id.textViewStatus);
			// Recolours the status view's existing background drawable instead of replacing it.
			Tools.ChangeDrawableColor(viewButtonConnect.Background, new Color(ContextCompat.GetColor(this, idBackgroundColor)));

			viewButtonConnect.SetTextColor(new Color(ContextCompat.GetColor(this, idColor)));
			viewButtonConnect.Text = GetString(resid);

		}


	}
}
