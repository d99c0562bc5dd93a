/*
 * Shows a map with a sliding list of saved locations, loaded through a LocationListManager that is
 * either a local store or a LocationListManagerS2Cloud server client, chosen from app settings.
 * OnMapReady and OnResume run InitializeLocationList, which wires the list panel and map handlers
 * once, replaces the manager on every call, and then has GetLocations refill the adapter and fetch
 * each entry's detail. Taps in the list, checkbox changes and marker clicks drive marker icons,
 * z-order, camera moves and which floating buttons are shown. EditLocation's dialog collects
 * coordinates from the current fix, an NMEA measurement dialog or typed text, adds camera photos,
 * and saves through the manager. Selected entries can also be deleted or exported as CSV to a send
 * intent. QzNeoLocation events fill a detail table on the UI thread while that table is visible,
 * and each location update may push positions to the server, throttled by a configured interval.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Gms.Maps;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using Android.App;
using AndroidX.Core.Content;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Media;
using Android.Provider;
using CoreDroid;
using System.IO;
using System.Linq;
using System.Text;
using Google.Android.Material.FloatingActionButton;
using SOThree.SlidingUpPanelLib;
using Java.Util;
using QzDroid.LocationList;
using Environment = Android.OS.Environment;

namespace QzDroid.Pages
{
    /// <summary>
    /// A Sample Fragment which contains GoogleMapView,  and implements <see cref="IBackKeyCallback"/> 
    /// </summary>
    public class ContentMapFragment 
        : ContentMapListBasePage, IBackKeyCallback
    {
        #region Member Values

        /// <summary>
        /// Request code for the camera capture launched from the edit dialog; it is also the key
        /// under which that capture's callback is stored in ActivityCallbacks.
        /// </summary>
        private const int RequestImageCapture = 1;
        /// <summary>
        /// Maps a request code to the callback registered by the three-argument
        /// StartActivityForResult, so OnActivityResult can route the result; registering again
        /// under the same code replaces the earlier callback.
        /// </summary>
        private readonly Dictionary<int, EventHandler<Intent>> ActivityCallbacks =
            new Dictionary<int, EventHandler<Intent>>();
        /// <summary>
        /// Backing list passed to LocationDataAdapter when the adapter is built; after that the
        /// adapter, not this class, adds and removes its items.
        /// </summary>
        private readonly List<TwoLinesCheakableData> dataLocations = new();
        /// <summary>
        /// Detail table rows keyed by their label text, so SetDetailRow inflates each row once and
        /// later calls only rewrite the value cell.
        /// </summary>
        private readonly Dictionary<string, TableRow> rowsInfo = new();

        private FloatingActionButton fabDownload;
        private SlidingUpPanelLayout slidingUpPanel;
        private ListView listLocations;
        private AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout swipeRefreshLayout;
        private LocationDataAdapter adapterLocations;
        private LocationListManager LocationListManager;
        private FloatingActionButton fabAdd;
        private FloatingActionButton fabEdit, fabDelete, fabSelectAll, fabExport;
        /// <summary>
        /// TickCount64 value, in milliseconds, of the last send to the server; starting at zero
        /// means the first send goes out as soon as the uptime exceeds the interval.
        /// </summary>
        private long LastLocationSendTime = 0;
        private TableLayout tableDetailInfo;
        private FloatingActionButton fabShowDetail;

        #endregion
        #region Overridden

        // Inflate the fragment layout we defined above
        public override View OnCreateView(LayoutInflater inflater,
                                          ViewGroup container,
                                          Bundle savedInstanceState)
        {
            // Any failure while inflating is logged and null is returned, so the fragment ends up
            // with no view instead of throwing out of the lifecycle call.
            try
            {
                // The base page helper inflates the map layout by its resource id.
                return CreateView(inflater, container, savedInstanceState, Resource.Layout.ContentMapView);
            }
            catch (Exception e)
            {
                Log.Message(e);
                return null;
            }
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            try
            {
                // Base setup runs first, before this fragment looks up its own buttons and detail
                // table.
                base.OnViewCreated(view, savedInstanceState);

                // Registering here makes back-key presses reach OnBackKeyPressed while this
                // fragment is in use.
                MainActivity.Instance.BackKeyCallbacks.Add(this);

                fabDownload = view.FindViewById<FloatingActionButton>(Resource.Id.fabDownload);
                fabDownload.Click += FabDownload_Click;

                // Builds the detail rows and subscribes to QzNeoLocation events; it has to run
                // after the view exists because it looks up viewThis.
                InitializeDetailInfo();
            }
            catch (Exception e)
            {
                Log.Message(e);
            }
        }

        public override void OnResume()
        {
            base.OnResume();
            try
            {
                // The list is rebuilt only when the stored server settings no longer match the
                // current manager, for example after returning from a settings screen with the
                // server switch toggled.
                if (isLocationListSettingChanged())
                    InitializeLocationList();
            }
            catch (Exception e)
            {
                Log.Message(e);
            }
        }

        /// <summary>
        /// Returns true when the manager type or server credentials differ from settings. Example:
        /// switch on and a plain manager gives true at once; both plain gives false without reading
        /// the address; both server gives true if any of address, user name or password changed.
        /// </summary>
        private bool isLocationListSettingChanged()
        {
            var useLocationServer = MainActivity.Settings.GetBoolean("useLocationServer", false);
            // The is-check is false while LocationListManager is still null, so with the server
            // switch off nothing is rebuilt before the map is ready.
            var isCurrentServerPlugin = LocationListManager is LocationListManagerS2Cloud;

            if (isCurrentServerPlugin != useLocationServer)
                return true;

            if (isCurrentServerPlugin == false)
                return false;

            var mgr = (LocationListManagerS2Cloud)LocationListManager;

            if (MainActivity.Settings.GetString("locationServerAddress", "") != mgr.BaseUrl)
                return true;
            if (MainActivity.Settings.GetString("locationServerUserName", "") != mgr.UserName)
                return true;
            if (MainActivity.Settings.GetString("locationServerPassword", "") != mgr.Password)
                return true;

            return false;
        }

        /// <summary>
        /// The callback is stored before the activity is launched so that OnActivityResult can find
        /// it when the result comes back.
        /// </summary>
        public void StartActivityForResult(Intent intent, int RequestCode, EventHandler<Intent> Callback)
        {
            this.ActivityCallbacks[RequestCode] = Callback;
            this.StartActivityForResult(intent, RequestCode);
        }
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (resultCode == (int)Result.Ok)
            {
                // Only Ok results invoke the stored callback; cancelled results skip it and the
                // entry stays in the dictionary until the same code is registered again.
                this.ActivityCallbacks[requestCode]?.Invoke(this, data);
            }
        }

        /// <summary>
        /// The first back press only leaves multi-select mode and returns true to mark it consumed;
        /// outside that mode it returns false so the press is not consumed here.
        /// </summary>
        public bool OnBackKeyPressed()
        {
            // The comparison with true also covers a null adapter, which is the case before the
            // map has become ready.
            if (this.adapterLocations?.IsSelectableMode == true)
            {
                this.adapterLocations.IsSelectableMode = false;
                return true;
            }

            return false;
        }

        public override void OnMapReady(GoogleMap googleMap)
        {
            base.OnMapReady(googleMap);
            try
            {
                // InitializeLocationList exits while Map is null, so this is where the first real
                // list load happens.
                InitializeLocationList();
            }
            catch (Exception e)
            {
                Log.Message(e);
            }
        }

        protected override void OnLocationUpdate(object startTick)
        {
            try
            {
                // The server push runs before the base update; SendQzNeoInfoToCloud catches its
                // own errors, and anything thrown by the base update is logged here.
                this.SendQzNeoInfoToCloud();

                base.OnLocationUpdate(startTick);
            }
            catch (Exception e)
            {
                Log.Message(e);
            }
        }
        #endregion

        private void FabDownload_Click(object sender, EventArgs e)
        {
            try
            {
                // Offline tile download is handled entirely by the base page's tile provider.
                this.TileProvider.DownloadOfflineMap(Context);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        /// <summary>
        /// The first call finds the panel views and attaches every handler, guarded by
        /// adapterLocations being null; every call then builds a fresh manager from settings and
        /// reloads the list.
        /// </summary>
        private void InitializeLocationList()
        {
            // Before the map exists nothing can be set up; OnMapReady calls this again once Map is
            // available.
            if (Map == null)
                return;

            // Config Panel
            if (this.adapterLocations == null)
            {
                this.slidingUpPanel = viewThis.FindViewById<SlidingUpPanelLayout>(Resource.Id.panelLocationList);
                this.listLocations = viewThis.FindViewById<ListView>(Resource.Id.listLocations);
                this.swipeRefreshLayout = viewThis.FindViewById<AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout>(Resource.Id.swipeRefreshLayout);
                this.fabAdd = viewThis.FindViewById<FloatingActionButton>(Resource.Id.fabAdd);
                this.fabEdit = viewThis.FindViewById<FloatingActionButton>(Resource.Id.fabEdit);
                this.fabDelete = viewThis.FindViewById<FloatingActionButton>(Resource.Id.fabDelete);
                this.fabSelectAll = viewThis.FindViewById<FloatingActionButton>(Resource.Id.fabSelectAll);
                this.fabExport = viewThis.FindViewById<FloatingActionButton>(Resource.Id.fabExport);

                adapterLocations = new LocationDataAdapter(listLocations, Activity, dataLocations, Map);

                Map.MapLongClick += Map_MapLongClick;
                Map.MarkerClick += Map_MarkerClick;
                Map.MarkerDragEnd += Map_MarkerDragEnd;
                swipeRefreshLayout.Refresh += SwipeRefreshLayout_Refresh;
                // A tap passes its position, so that item alone becomes the selection unless
                // selectable mode is on.
                listLocations.ItemClick += (s, e) => ListItemStateChanged(e.Position);
                // Checkbox changes pass -1, so the checked flags decide the selection.
                adapterLocations.ItemChecked += (s, e) => ListItemStateChanged();
                fabAdd.Click += FabAdd_Click;
                fabEdit.Click += FabEdit_Click;
                fabDelete.Click += FabDelete_Click;
                fabSelectAll.Click += FabSelectAll_Click;
                fabExport.Click += FabExport_Click;

                // Config Panel
                this.slidingUpPanel.SetDragView(Resource.Id.titleLocations);
                // When anchored, the list height is limited to the space from the detail table's
                // top plus the title height down to the view bottom. Example: table top 300, title
                // 60, bottom 1500 gives 1140; any other state restores MatchParent.
                this.slidingUpPanel.PanelStateChanged += (s, e) =>
                {
                    if (e.NewState == SlidingUpPanelLayout.PanelState.Anchored)
                    {
                        var dragView = viewThis.FindViewById(Resource.Id.titleLocations);
                        // Above the dragView.
                        int top = viewThis.FindViewById(Resource.Id.tableDetailInfo).Top + dragView.Height;
                        // To the bottom.
                        int bottom = this.viewThis.Bottom;

                        this.swipeRefreshLayout.LayoutParameters.Height = bottom - top;
                        this.swipeRefreshLayout.RequestLayout();
                    }
                    else
                    {
                        this.swipeRefreshLayout.LayoutParameters.Height = ViewGroup.LayoutParams.MatchParent;
                        this.swipeRefreshLayout.RequestLayout();
                    }
                };
            }

            // LocationListManager
            if (MainActivity.Settings.GetBoolean("useLocationServer", false))
            {
                // The server manager gets its address and credentials from the same three settings
                // keys that isLocationListSettingChanged compares against.
                var mgr = new LocationListManagerS2Cloud(this.Context);

                mgr.BaseUrl = MainActivity.Settings.GetString("locationServerAddress", "");
                mgr.UserName = MainActivity.Settings.GetString("locationServerUserName", "");
                mgr.Password = MainActivity.Settings.GetString("locationServerPassword", "");
                // Account changes reported by the server manager are written back to settings, so
                // the next resume check still sees matching values.
                mgr.OnAccountInfoChanged += Manager_OnAccountInfoChanged;
                LocationListManager = mgr;
            }
            else
            {
                // With the server switch off, a local manager replaces whichever manager was in
                // use before.
                LocationListManager = new LocationListManager(this.Context);
            }

            // The list is reloaded from the newly created manager.
            this.GetLocations();

        }

        private void Manager_OnAccountInfoChanged(object sender, EventArgs e)
        {
            try
            {
                // This handler is only attached to LocationListManagerS2Cloud instances, so the
                // cast matches the sender.
                var mgr = (LocationListManagerS2Cloud)sender;

                MainActivity.Settings.SetString("locationServerUserName", mgr.UserName);
                MainActivity.Settings.SetString("locationServerPassword", mgr.Password);

            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        /// <summary>
        /// Index -1 means use each item's checked flag; an index of zero or more selects only that
        /// item. Example: tapping item 2 of 5 gives item 2 the active icon and z 2, moves the
        /// camera to it, shows its info window, and makes edit, delete and export visible.
        /// </summary>
        private void ListItemStateChanged(int index = -1)
        {
            try
            {
                // When selected the location in the list, and proessed others in Map_Click.
                if (index != -1 && this.adapterLocations.IsSelectableMode)
                    return;

                var count = this.adapterLocations.Count;
                var CheckedCount = 0;
                var checkedPositions = new List<LatLng>();
                Marker lastCheckedMarker = null;

                for (int i = 0; i < count; i++)
                {
                    var data = this.adapterLocations.GetItem(i);
                    // Entries without a Tag have no LocationData or marker to update, so they are
                    // skipped.
                    if (data.Tag == null)
                        continue;

                    var loc = (LocationData)data.Tag;

                    var selected = index == -1 ? data.Checked : index == i;
                    loc.SetActiveIcon(selected);

                    if (selected)
                    {
                        CheckedCount++;
                        checkedPositions.Add(new LatLng(loc.Latitude, loc.Longitude));
                        lastCheckedMarker = loc.Marker;
                        // Selected markers get z 2 so they are drawn above the unselected ones at
                        // z 1.
                        loc.Marker.ZIndex = 2;
                    }
                    else
                    {
                        loc.Marker.ZIndex = 1;
                    }
                }

                if (checkedPositions.Count > 0)
                {
                    // Tracing is turned off before the camera moves to the selected positions.
                    this.IsTracing = false;
                    // The camera is fitted to every selected point, limited by
                    // MaxZoomLevelToMoveCamera.
                    this.JumpToLocation(checkedPositions.ToArray(), MaxZoomLevelToMoveCamera);
                    // The info window is shown only when exactly one item is selected.
                    if (lastCheckedMarker != null && checkedPositions.Count == 1)
                        lastCheckedMarker.ShowInfoWindow();
                }

                // Edit needs exactly one selection, while delete and export need at least one.
                // Example: three checked items hide edit and show delete and export.
                this.fabEdit.Visibility = CheckedCount == 1 ? ViewStates.Visible : ViewStates.Gone;
                this.fabDelete.Visibility = CheckedCount > 0 ? ViewStates.Visible : ViewStates.Gone;
                this.fabExport.Visibility = CheckedCount > 0 ? ViewStates.Visible : ViewStates.Gone;
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        /// <summary>
        /// Returns the checked items in selectable mode, otherwise the single item at
        /// SelectedIndex, otherwise an empty array.
        /// </summary>
        public TwoLinesCheakableData[] GetSelectedDataInList()
        {
            var result = new List<TwoLinesCheakableData>();

            // ListView state
            if (this.adapterLocations.IsSelectableMode)
            {
                var count = this.adapterLocations.Count;
                for (int i = 0; i < count; i++)
                {
                    var data = this.adapterLocations.GetItem(i);
                    if (data.Checked)
                        result.Add(data);
                }
            }
            else if (this.adapterLocations.SelectedIndex != -1)
            {
                // Map state
                var data = this.adapterLocations.GetItem(this.adapterLocations.SelectedIndex);
                result.Add(data);
            }

            return result.ToArray();
        }

        private void FabSelectAll_Click(object sender, EventArgs e)
        {
            try
            {
                // Selectable mode is switched on first so that GetSelectedDataInList and
                // ListItemStateChanged read the checked flags set below.
                this.adapterLocations.IsSelectableMode = true;

                for (int i = this.adapterLocations.Count - 1; i >= 0; i--)
                {
                    this.adapterLocations.GetItem(i).Checked = true;
                }

                // The list is redrawn so the checkboxes show as checked, then ListItemStateChanged
                // with -1 updates icons, the camera and the buttons.
                this.adapterLocations.NotifyDataSetChanged();
                this.ListItemStateChanged();
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void SwipeRefreshLayout_Refresh(object sender, EventArgs e)
        {
            try
            {
                GetLocations();
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        /// <summary>
        /// Clears the adapter, awaits the manager's list, adds each entry and starts a detail fetch
        /// for it without awaiting, so details can arrive in any order and after the refresh
        /// spinner has already stopped.
        /// </summary>
        private async void GetLocations()
        {
            try
            {
                this.swipeRefreshLayout.Refreshing = true;
                // The adapter is cleared before the await, so the list stays empty while loading
                // and remains empty if the fetch fails.
                this.adapterLocations.Clear();

                foreach (var info in await LocationListManager.GetListAsync())
                {
                    this.adapterLocations.Add(info);

                    // The returned task is not awaited; GetLocationDetail logs its own errors, so
                    // one failing detail does not stop the loop.
                    GetLocationDetail(info.Id);
                }
            }

            catch (Exception ex)
            {
                Log.Message(ex);

            }
            finally
            {
                this.swipeRefreshLayout.Refreshing = false;
            }
        }
        /// <summary>
        /// Fetches one entry's detail and merges it into the adapter by id, logging any error; it
        /// returns a Task so the export can await it.
        /// </summary>
        private async Task GetLocationDetail(string id)
        {
            try
            {
                var Detail = await LocationListManager.GetDetailAsync(id);

                this.adapterLocations.UpdateDetail(id, Detail);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        /// <summary>
        /// A long press saves a new entry at the pressed point. CreateNewData supplies the id, name
        /// and current fix, then the coordinates are overwritten with the pressed point, altitude 0
        /// and quality NoFix.
        /// </summary>
        private async void Map_MapLongClick(object sender, GoogleMap.MapLongClickEventArgs e)
        {
            var wait = new WaitDialog(this.Context);
            try
            {
                wait.Show();

                Tools.Vibrate(Context, 100);

                var createData = this.CreateNewData();
                createData.Latitude = e.Point.Latitude;
                createData.Longitude = e.Point.Longitude;
                createData.Altitude = 0;
                createData.Quality = (int)QzDroid.Quality.NoFix;

                // False asks the manager to create rather than update; the entry is added to the
                // adapter only after the manager call succeeds.
                await LocationListManager.UpdateAsync(createData, false);
                this.adapterLocations.Add(createData);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
            finally
            {
                // The wait dialog is closed whether or not the save succeeded.
                wait.Close();
            }
        }


        private void FabAdd_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty id makes EditLocation open the dialog for a new entry.
                this.EditLocation("");
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void Map_MarkerClick(object sender, GoogleMap.MarkerClickEventArgs e)
        {
            try
            {
                // A marker that is not in the list makes this lookup throw KeyNotFoundException;
                // Handled is then false, which leaves the click to the map's default marker
                // handling.
                var data = this.adapterLocations.FindDataByMarkerID(e.Marker.Id);
                this.EditLocation(data.Id);

                e.Handled = true;
            }
            catch (KeyNotFoundException)
            {
                // nop
                e.Handled = false;
            }
            catch (Exception ex)
            {
                Log.Message(ex);
                e.Handled = false;
            }

        }

        private void FabEdit_Click(object sender, EventArgs e)
        {
            try
            {
                var items = this.GetSelectedDataInList();
                // Editing needs exactly one selected entry; any other count does nothing.
                if (items.Length != 1)
                    return;

                this.EditLocation(((LocationData)items[0].Tag).Id);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }


        /// <summary>
        /// Opens the add or edit dialog. Quality, NmeaFileName and UpdatedImageFiles are captured
        /// by the button lambdas and read by the OK handler, so they carry state between the
        /// dialog's buttons until it closes.
        /// </summary>
        private void EditLocation(string ID)
        {
            string NmeaFileName = null;
            LocationListManager.ItemInfoDetail detail;
            var UpdatedImageFiles = new List<string>();
            // A null or empty ID means a new entry.
            var isUpdate = ID != null && ID.Length > 0;
            int Quality;

            if (isUpdate)
            {
                // For an existing entry, the detail shown in the dialog comes from the adapter.
                detail = this.adapterLocations.FindInfoDetailByID(ID);
            }
            else
            {
                detail = this.CreateNewData();
            }

            Quality = detail.Quality;

            // The dialog cannot be cancelled by touching outside it, so it only closes through its
            // buttons, each of which clears temporary files.
            var dialog = Tools.CreateDialog(Context, true);

            dialog.SetCancelable(false);

            var view = LayoutInflater.Inflate(Resource.Layout.LocationEditAdd, null);
            dialog.SetView(view);

            var editId = view.FindViewById<EditText>(Resource.Id.txtIdEdit);
            var editLatitude = view.FindViewById<EditText>(Resource.Id.txtLatitudeEdit);
            var editLongitude = view.FindViewById<EditText>(Resource.Id.txtLongitudeEdit);
            var editAltitude = view.FindViewById<EditText>(Resource.Id.txtAltitudeEdit);
            var editDesc = view.FindViewById<EditText>(Resource.Id.txtDescriptionEdit);
            var btnAddImage = view.FindViewById<ImageButton>(Resource.Id.btnAddImage);
            var LinearImages = view.FindViewById<LinearLayout>(Resource.Id.LinearImages);
            var btnUpdateLocation = view.FindViewById<Button>(Resource.Id.btnUpdateLocation);
            var btnGetFromNmea = view.FindViewById<Button>(Resource.Id.btnGetFromNmeaEdit);

            editId.Text = detail.Name;
            // Degrees are shown with 8 decimals and altitude with 3; the location, NMEA and export
            // code use the same formats.
            editLatitude.Text = detail.Latitude.ToString("F8");
            editLongitude.Text = detail.Longitude.ToString("F8");
            editAltitude.Text = detail.Altitude.ToString("F3");
            editDesc.Text = detail.Description;
            Quality = detail.Quality;

            // The add-image button's layout size sets the placeholder bitmap size and the
            // thumbnail height.
            var ImageSize = new Size(btnAddImage.LayoutParameters.Width, btnAddImage.LayoutParameters.Height);

            // A blank bitmap serves as a placeholder while the real thumbnails load.
            var bmpEmpty = Android.Graphics.Bitmap.CreateBitmap(ImageSize.Width, ImageSize.Height, Android.Graphics.Bitmap.Config.Argb8888);

            // LoadImages
            LoadImages(detail.Images, bmpEmpty, LinearImages);


            // The OK handler validates the fields, builds the new detail, saves it through the
            // manager, updates the adapter and copies any NMEA file.
            dialog.SetPositiveButton(Resource.String.DialogOk, async (s, e) =>
            {
                var wait = new WaitDialog(this.Context);
                try
                {
                    wait.Show();

                    // Id, latitude and longitude must be non-blank; altitude is not checked here
                    // and goes straight to double.Parse, where an error is caught below and
                    // logged.
                    foreach (var et in new[] { editId, editLatitude, editLongitude })
                    {
                        // A blank field throws with a localized message; the catch below logs it
                        // and nothing is saved.
                        if (et.Text.Trim().Length == 0)
                            throw new ApplicationException(GetString(Resource.String.EditError_EmptyParameter));
                    }

                    // Id comes from the original detail, so a new entry keeps the UUID from
                    // CreateNewData; Quality is the captured value last set by the location or
                    // NMEA button.
                    var detailNew = new LocationListManager.ItemInfoDetail()
                    {
                        Id = detail.Id,
                        Name = editId.Text,
                        Latitude = double.Parse(editLatitude.Text),
                        Longitude = double.Parse(editLongitude.Text),
                        Altitude = double.Parse(editAltitude.Text),
                        Quality = Quality,
                        Description = editDesc.Text,
                        Images = "",
                    };

                    // Images is rebuilt from the thumbnails currently in the strip, joining their
                    // tags with commas. Example: tags a and b give "a,b"; untagged children are
                    // skipped and removed thumbnails drop out.
                    for (int i = 0; i < LinearImages.ChildCount; i++)
                    {
                        var child = LinearImages.GetChildAt(i);
                        if (child.Tag != null)
                        {
                            // IMAGEPATH# to be added to databsae
                            string idImage = (string)child.Tag;
                            if (idImage != null)
                            {
                                detailNew.Images += (detailNew.Images.Length > 0 ? "," : "") + idImage;
                            }
                        }
                    }

                    // The files captured during this dialog are passed along with the detail, then
                    // the manager's temporary images are deleted.
                    await LocationListManager.UpdateAsync(detailNew, isUpdate, UpdatedImageFiles.ToArray());

                    LocationListManager.DeleteTempImages();

                    // A new entry is added to the adapter, while an existing one is updated under
                    // its original ID.
                    if (!isUpdate)
                        this.adapterLocations.Add(detailNew);
                    else
                        this.adapterLocations.UpdateDetail(ID, detailNew);

                    // A file from the NMEA measurement dialog is copied into NmeaDir under the
                    // entry's id, replacing any earlier file.
                    if (NmeaFileName != null)
                    {
                        var DestFileName = Path.Combine(MeasureInDetailDialog.NmeaDir, detail.Id + ".nmea");

                        System.IO.File.Copy(NmeaFileName, DestFileName, true);
                    }

                    // Temporary files from the measurement dialog are removed once the save has
                    // finished.
                    MeasureInDetailDialog.DeleteTempFiles();
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
                finally
                {
                    wait.Close();

                }
            });

            // Cancel discards temporary images and measurement files without saving anything.
            dialog.SetNegativeButton(Android.Resource.String.Cancel, (s, e) =>
            {
                try
                {
                    LocationListManager.DeleteTempImages();

                    MeasureInDetailDialog.DeleteTempFiles();
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            });

            // Fills the fields from the current fix and clears NmeaFileName, so an earlier NMEA
            // file is not copied along with these coordinates.
            btnUpdateLocation.Click += (s, e) =>
            {
                try
                {
                    Quality = this.GetCurrentLocation(out var lat, out var lng, out var alt);

                    editLatitude.Text = lat.ToString("F8");
                    editLongitude.Text = lng.ToString("F8");
                    editAltitude.Text = alt.ToString("F3");

                    NmeaFileName = null;
                    MeasureInDetailDialog.DeleteTempFiles();
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            };

            btnGetFromNmea.Click += (s, e) =>
            {
                try
                {
                    // Each click opens a new measurement dialog; its OkClosed handler fills the
                    // fields, sets Quality and remembers the result file for the copy on OK.
                    var dialog = new MeasureInDetailDialog();
                    dialog.Show(this.Context);

                    dialog.OkClosed += (a, c) =>
                    {
                        editLatitude.Text = dialog.ResultLocation.Latitude.ToString("F8");
                        editLongitude.Text = dialog.ResultLocation.Longitude.ToString("F8");
                        editAltitude.Text = dialog.ResultLocation.Altitude.ToString("F3");
                        Quality = dialog.ResultLocation.Quality;
                        NmeaFileName = dialog.ResultFileName;
                    };
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            };

            btnAddImage.Click += (s, e) =>
            {
                try
                {
                    // Without camera access the click does nothing.
                    if (!MainActivity.Instance.RequestCameraAccess())
                        return;

                    var imageDir =
                    Context.GetExternalFilesDir(Environment.DirectoryPictures);

                    // The camera writes the full-size photo into a temporary file in the app's
                    // pictures directory, named from the current time.
                    var imagePath =
                       Java.IO.File.CreateTempFile($"{DateTime.Now:yMdHms}", ".jpg", imageDir);

                    // The photo file is exposed to the camera app as a content URI, using the
                    // package name plus ".fileprovider" as the authority.
                    var uri =
                        FileProvider.GetUriForFile(Context, Context.PackageName + ".fileprovider", imagePath);

                    var captureIntent =
                    new Intent(MediaStore.ActionImageCapture).PutExtra(MediaStore.ExtraOutput, uri);

                    // When no app can handle the capture intent, the ApplicationException is
                    // caught below and logged.
                    if (captureIntent.ResolveActivity(Activity.PackageManager) == null)
                        throw new ApplicationException(GetString(Resource.String.DeviceSupportNot));

                    // The callback runs only on an Ok result. It loads the photo rotated by its
                    // EXIF data, deletes the camera file, saves a JPEG at quality 75 under a
                    // random name in the manager's temp directory, adds a thumbnail and records
                    // the file name.
                    this.StartActivityForResult(captureIntent, RequestImageCapture, (a, c) =>
                    {
                        var wait = new WaitDialog(this.Context);
                        try
                        {
                            wait.Show();

                            var file = $"{ UUID.RandomUUID()}.png";
                            var FullPath = Path.Combine(LocationListManager.ImageTempDirectory, file);
                            var originalBitmap = this.LoadBitmap(imagePath.AbsolutePath);

                            System.IO.File.Delete(imagePath.AbsolutePath);

                            using (var fs = new FileStream(FullPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                            {
                                originalBitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 75, fs);
                            }
                            // The thumbnail is scaled to the add-button height; AddImageView tags
                            // it with the file name so the OK handler includes it in Images.
                            originalBitmap = Tools.CreateThumbnail(originalBitmap, ImageSize.Height);

                            AddImageView(originalBitmap, file, LinearImages);

                            UpdatedImageFiles.Add(file);
                        }
                        catch (Exception ex)
                        {
                            Log.Message(ex);
                        }
                        finally
                        {
                            wait.Close();

                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            };

            // Only existing entries get a delete button, which asks for confirmation, deletes the
            // entry by ID, clears temporary images and removes it from the adapter.
            if (isUpdate)
                dialog.SetNeutralButton(Resource.String.LocationListDeleteButton, async (s, e) =>
                {
                    try
                    {
                        if (await Tools.Confirm(Context,
                                                Resource.String.LocationListDeleteButton,
                                                Resource.String.LocationListDeleteButtonConfirm) == false)
                            return;

                        await LocationListManager.DeleteAsync(new[] { ID });

                        LocationListManager.DeleteTempImages();

                        this.adapterLocations.Remove(this.adapterLocations.FindDataByID(ID));
                    }
                    catch (Exception ex)
                    {
                        Log.Message(ex);
                    }
                });

            dialog.Create().Show();
        }

        /// <summary>
        /// A new entry gets a random UUID id, a yyyyMMdd_HHmmss timestamp as name, empty
        /// description and images, and the current fix from GetCurrentLocation.
        /// </summary>
        private LocationListManager.ItemInfoDetail CreateNewData()
        {
            return new LocationListManager.ItemInfoDetail()
            {
                Id = UUID.RandomUUID().ToString(),
                Name = $"{DateTime.Now:yyyyMMdd_HHmmss}",
                Description = "",
                Images = "",
                Quality = GetCurrentLocation(out var lat, out var lng, out var alt),
                Latitude = lat,
                Longitude = lng,
                Altitude = alt
            };

        }

        /// <summary>
        /// Prefers a QzNeo fix with quality above 0, then the phone GPS reported as Autonomous,
        /// else zeros with NoFix; the quality code is returned and the coordinates come out through
        /// the out parameters.
        /// </summary>
        private int GetCurrentLocation(out double lat, out double lng, out double alt)
        {
            // A null Quality compares as not greater than 0, so it falls through to the GPS check.
            if (QzNeoLocation.Quality > 0)
            {
                // Components with no value become 0.
                lat = QzNeoLocation.Latitude.GetValueOrDefault();
                lng = QzNeoLocation.Longitude.GetValueOrDefault();
                alt = QzNeoLocation.Altitude.GetValueOrDefault();
                return QzNeoLocation.Quality.GetValueOrDefault();
            }

            if (GpsLocation.IsLocationAvailable)
            {
                lat = GpsLocation.Latitude;
                lng = GpsLocation.Longitude;
                alt = GpsLocation.Altitude;
                return (int)QzDroid.Quality.Autonomous;
            }

            lat = 0;
            lng = 0;
            alt = 0;

            return (int)QzDroid.Quality.NoFix;
        }


        /// <summary>
        /// The first pass adds a placeholder view for every id so the strip keeps the stored order;
        /// the second pass starts each thumbnail load, and these can finish in any order. Example:
        /// "a,b" adds two placeholders, then two loads.
        /// </summary>
        private void LoadImages(string ImageIds, Android.Graphics.Bitmap bmpEmpty, LinearLayout bmpList)
        {
            // Null or empty image lists add nothing.
            if (ImageIds == null || ImageIds.Length == 0)
                return;

            var ids = ImageIds.Split(',');
            var viewsImage = new ImageView[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                viewsImage[i] = AddImageView(bmpEmpty, ids[i], bmpList);
            }

            // loading image
            var count = 0;
            foreach (var fn in ids)
            {
                this.LoadEachImage(fn, bmpEmpty.Height, viewsImage[count]);
                count++;
            }
        }

        /// <summary>
        /// Sets the view width from the height while keeping the aspect ratio. Example: a 400x300
        /// bitmap at height 150 becomes 200 wide. On failure the view is hidden but keeps its tag,
        /// so the OK handler still lists it.
        /// </summary>
        private async void LoadEachImage(string id, int height, ImageView view)
        {
            try
            {
                var bitmap = await LocationListManager.GetThumbImageAsync(id, height);

                view.LayoutParameters.Width = bitmap.Width * height / bitmap.Height;
                view.LayoutParameters.Height = height;
                view.SetImageBitmap(bitmap);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
                view.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Adds a thumbnail tagged with the image id. Tapping it opens ImageViewActivity with the
        /// manager's image name and the local cache path; a long press, after confirmation, removes
        /// the view and deletes the cached file.
        /// </summary>
        private ImageView AddImageView(Android.Graphics.Bitmap bitmap, string idImage, LinearLayout bmpList)
        {
            var imageView = new ImageView(Context);
            var layParams =
                new FrameLayout.LayoutParams(bitmap.Width, bitmap.Height);

            layParams.SetMargins(2, 2, 2, 2);
            imageView.LayoutParameters = layParams;
            imageView.SetBackgroundColor(Android.Graphics.Color.Black);
            imageView.SetImageBitmap(bitmap);
            imageView.Tag = idImage;

            // The cache path is in the manager's temp directory, the same place where camera
            // captures are written.
            var fileName = Path.Combine(LocationListManager.ImageTempDirectory, idImage);

            imageView.Click += (sender, e) =>
            {
                var intent =
                    new Intent(Context, typeof(ImageViewActivity));

                intent.PutExtra("ImageUrl", LocationListManager.GetImageFileName(idImage));
                intent.PutExtra("CacheFile", fileName);


                // The server manager's auth scheme and access token are passed along so the viewer
                // can load the image from the server.
                if (LocationListManager is LocationListManagerS2Cloud)
                {
                    var access_token = ((LocationListManagerS2Cloud)LocationListManager).AccessToken;
                    var auth_scheme = ((LocationListManagerS2Cloud)LocationListManager).AuthScheme;
                    intent.PutExtra("AuthScheme", auth_scheme);
                    intent.PutExtra("AccesToken", access_token);
                }

                StartActivity(intent);

            };

            imageView.LongClick += async (sender, e) =>
            {
                var title = GetString(Resource.String.LocationDetailImageDeleteTitle);
                var message = GetString(Resource.String.LocationDetailImageDelete);

                if (await Tools.Confirm(Context, title, message) == false)
                    return;

                // Removing the view also removes the image from Images when the dialog's OK
                // rebuilds that list.
                bmpList.RemoveView(imageView);

                if (System.IO.File.Exists(fileName))
                    System.IO.File.Delete(fileName);
            };

            // The view is inserted before the last child, so that child stays at the end. Example:
            // with one child the view goes in at index 0.
            bmpList.AddView(imageView, bmpList.ChildCount - 1);

            return imageView;
        }

        /// <summary>
        /// Dragging a marker moves its entry to the new position with altitude 0 and NoFix, saves
        /// it as an update and refreshes the adapter; markers not in the list raise
        /// KeyNotFoundException, which is ignored.
        /// </summary>
        private async void Map_MarkerDragEnd(object sender, GoogleMap.MarkerDragEndEventArgs e)
        {
            try
            {
                var data = this.adapterLocations.FindDataByMarkerID(e.Marker.Id);
                data.Latitude = e.Marker.Position.Latitude;
                data.Longitude = e.Marker.Position.Longitude;
                data.Altitude = 0;
                data.Quality = (int)QzDroid.Quality.NoFix;

                await LocationListManager.UpdateAsync(data, true);
                this.adapterLocations.UpdateDetail(data.Id, data);
            }
            catch (KeyNotFoundException)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }

        }

        /// <summary>
        /// Decodes the file and rotates it by the EXIF orientation tag; only the 90, 180 and 270
        /// values rotate it, and any other value returns the decoded bitmap unchanged.
        /// </summary>
        private Android.Graphics.Bitmap LoadBitmap(string fileName)
        {
            var exif = new ExifInterface(fileName);
            var orientation =
                exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);

            var rotate = 0;

            switch ((Android.Media.Orientation)orientation)
            {
                case Android.Media.Orientation.Rotate90:
                    rotate = 90;
                    break;
                case Android.Media.Orientation.Rotate180:
                    rotate = 180;
                    break;
                case Android.Media.Orientation.Rotate270:
                    rotate = 270;
                    break;
            }

            var matrix = new Android.Graphics.Matrix();
            matrix.PostRotate(rotate);

            var bmp = Android.Graphics.BitmapFactory.DecodeFile(fileName);
            if (rotate == 0)
                return bmp;
            else
                return Android.Graphics.Bitmap.CreateBitmap(bmp, 0, 0, bmp.Width, bmp.Height, matrix, true);
        }

        /// <summary>
        /// Deletes the selected entries after confirmation; the wait dialog appears only after the
        /// user confirms. The manager deletes first, so if that call fails the list is left
        /// unchanged.
        /// </summary>
        private async void FabDelete_Click(object sender, EventArgs e)
        {
            var wait = new WaitDialog(Context);
            try
            {
                var items = GetSelectedDataInList();

                // With nothing selected the click does nothing.
                if (items.Length == 0)
                    return;

                if (await Tools.Confirm(Context, Resource.String.LocationListDeleteButton, Resource.String.LocationListConfirmMsg) == false)
                    return;

                wait.Show();
                var ids = new List<string>();

                foreach (var item in items)
                {
                    ids.Add(((LocationData)item.Tag).Id);
                }

                await LocationListManager.DeleteAsync(ids.ToArray());

                foreach (var item in items)
                {
                    this.adapterLocations.Remove(item);
                }
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
            finally
            {
                wait.Close();

            }
        }

        /// <summary>
        /// Writes the selected entries to a timestamped UTF-8 CSV, fetching any detail that is
        /// missing first, then shares the file through a send intent whose recipient, subject and
        /// body come from settings with fixed defaults.
        /// </summary>
        private async void FabExport_Click(object sender, EventArgs e)
        {
            try
            {
                var TempDir = Path.Combine(MainActivity.BaseDirectory, "ExportTemp");
                var FileName = Path.Combine(TempDir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");

                // The whole export directory is deleted and recreated, so only the newest export
                // file remains.
                if (Directory.Exists(TempDir))
                    Directory.Delete(TempDir, true);
                Directory.CreateDirectory(TempDir);

                using (var sw = new System.IO.StreamWriter(FileName, false, Encoding.UTF8))
                {
                    foreach (var data in this.GetSelectedDataInList())
                    {
                        var loc = (LocationData)data.Tag;

                        // A detail that has not been downloaded yet is awaited before writing, and
                        // the Tag is read again afterwards so the row uses whatever the adapter
                        // holds after UpdateDetail.
                        if (loc.IsDetailDownloaded == false)
                        {
                            await this.GetLocationDetail(loc.Id);
                            loc = (LocationData)data.Tag;
                        }

                        // Column order: id, name, local date/time, latitude and longitude with 8
                        // decimals, altitude with 3, quality text, description.
                        var columns = new[]
                        {
                            loc.Id,
                            loc.Name,
                            loc.DateTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss"),
                            loc.Latitude.ToString("F8"),
                            loc.Longitude.ToString("F8"),
                            loc.Altitude.ToString("F3"),
                            loc.GetQualityStringDetail(loc.Quality),
                            loc.Description
                        };

                        // The columns are joined with commas into one CSV line.
                        sw.WriteLine(Tools.CreateDelimiteredString(columns, ','));
                    }
                }

                var SendTo = MainActivity.Settings.GetString("mailExportTo", "");
                var subject = MainActivity.Settings.GetString("mailExportSubject", "Export location infos from QzDroid");
                var body = MainActivity.Settings.GetString("mailExportBody", "This mail is delivered from QzDroid.");

                var file = new Java.IO.File(FileName);
                // The CSV is shared through the same FileProvider authority pattern used for
                // camera captures.
                var uri = FileProvider.GetUriForFile(MainActivity.Instance, MainActivity.Instance.PackageName + ".fileprovider", file);

                var intent = new Intent();
                intent.SetAction(Intent.ActionSend);
                intent.PutExtra(Intent.ExtraEmail, new[] { SendTo });
                intent.PutExtra(Intent.ExtraSubject, subject);
                intent.PutExtra(Intent.ExtraText, body);
                intent.SetType("text/plain");
                intent.PutExtra(Android.Content.Intent.ExtraStream, uri);

                StartActivity(intent);

            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        /// <summary>
        /// Only the server manager sends positions. Example: with the interval at 5 and the last
        /// send at 10000 ms, nothing is sent until TickCount64 reaches 15000; a non-numeric
        /// interval makes int.Parse throw, and the message is written out.
        /// </summary>
        private void SendQzNeoInfoToCloud()
        {
            try
            {
                if (!(LocationListManager is LocationListManagerS2Cloud))
                    return;

                var sendQzNeo = MainActivity.Settings.GetBoolean("sendQzNeoLocation", false);
                var sendMyLocation = MainActivity.Settings.GetBoolean("sendPhoneLocation", false);
                var IntervalSeconds = int.Parse(MainActivity.Settings.GetString("sendLocationInterval", "5"));

                var CurrentTicks = System.Environment.TickCount64;
                if (CurrentTicks < LastLocationSendTime + IntervalSeconds * 1000)
                    return;

                // The timestamp is updated before sending, so the full interval still applies
                // after a failed send.
                LastLocationSendTime = CurrentTicks;

                ((LocationListManagerS2Cloud)LocationListManager).SendLocations(sendQzNeo, sendMyLocation, IntervalSeconds);
            }
            catch (Exception ex)
            {
                Tools.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Creates the rows in a fixed order with empty values; because rows are appended the first
        /// time a label is used, these calls set the table's row order. It then subscribes to
        /// QzNeoLocation events.
        /// </summary>
        private void InitializeDetailInfo()
        {
            this.tableDetailInfo = viewThis.FindViewById<TableLayout>(Resource.Id.tableDetailInfo);
            this.fabShowDetail = viewThis.FindViewById<FloatingActionButton>(Resource.Id.fabShowDetails);

            SetDetailRow("Date/Time", "");
            SetDetailRow("Latitude", "");
            SetDetailRow("Longitude", "");
            SetDetailRow("Altitude", "");
            SetDetailRow("Geoid Height", "");
            SetDetailRow("Quality", "");
            SetDetailRow("Num of Sat.", "");
            SetDetailRow("PDOP", "");
            SetDetailRow("HDOP", "");
            SetDetailRow("VDOP", "");

            MainActivity.Instance.QzNeoLocation.LocationUpdated += QzNeoServiceReceiver_LocationUpdated;
            MainActivity.Instance.QzNeoLocation.QualityDetailUpdated += QzNeoServiceReceiver_QualityDetailUpdated;
            MainActivity.Instance.QzNeoLocation.DateTimeUpdated += QzNeoServiceReceiver_DateTimeUpdated;

            this.fabShowDetail.Click += FabShowDetail_Click;
        }

        private void FabShowDetail_Click(object sender, EventArgs e)
        {
            try
            {
                // Toggles the table. While it is hidden the event handlers skip updates, so values
                // shown after it reopens may be old until the next event arrives.
                tableDetailInfo.Visibility = (tableDetailInfo.Visibility == ViewStates.Visible) ? ViewStates.Gone : ViewStates.Visible;
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        /// <summary>
        /// Visibility is checked on the thread that raised the event, and the row update itself is
        /// posted to the UI thread.
        /// </summary>
        private void QzNeoServiceReceiver_DateTimeUpdated(object sender, EventArgs e)
        {
            if (this.tableDetailInfo.Visibility != ViewStates.Visible)
                return;

            MainActivity.Instance.RunOnUiThread(() =>
            {
                try
                {
                    SetDetailRow("Date/Time", QzNeoLocation.CurrentDateTime);
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            });
        }

        private void QzNeoServiceReceiver_QualityDetailUpdated(object sender, EventArgs e)
        {
            if (this.tableDetailInfo.Visibility != ViewStates.Visible)
                return;

            MainActivity.Instance.RunOnUiThread(() =>
            {
                try
                {
                    // DOP values are shown with 2 decimals.
                    SetDetailRow("PDOP", QzNeoLocation.Pdop, 2);
                    SetDetailRow("HDOP", QzNeoLocation.Hdop, 2);
                    SetDetailRow("VDOP", QzNeoLocation.Vdop, 2);
                    // The satellite count prefers NumberOfSatellite, then NumberOfSatelliteMax12,
                    // and otherwise leaves the cell empty.
                    if (QzNeoLocation.NumberOfSatellite != null)
                        SetDetailRow("Num of Sat.", QzNeoLocation.NumberOfSatellite);
                    else if (QzNeoLocation.NumberOfSatelliteMax12 != null)
                        SetDetailRow("Num of Sat.", QzNeoLocation.NumberOfSatelliteMax12);
                    else
                        SetDetailRow("Num of Sat.", null);
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            });
        }

        private void QzNeoServiceReceiver_LocationUpdated(object sender, EventArgs e)
        {
            if (this.tableDetailInfo.Visibility != ViewStates.Visible)
                return;

            MainActivity.Instance.RunOnUiThread(() =>
            {
                try
                {
                    // Latitude and longitude use the default 8 decimals, while altitude and geoid
                    // height use 3.
                    SetDetailRow("Latitude", QzNeoLocation.Latitude);
                    SetDetailRow("Longitude", QzNeoLocation.Longitude);
                    SetDetailRow("Altitude", QzNeoLocation.Altitude, 3);
                    SetDetailRow("Geoid Height", QzNeoLocation.GeoidHeight, 3);
                    SetDetailRow("Quality", QzNeoLocation.QualityMessage);
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            });

        }

        /// <summary>
        /// Formats by runtime type: double with the given decimals, int, string, or DateTime
        /// converted to local time; null or any other type gives an empty cell. Example:
        /// 35.123456789 with 8 decimals shows 35.12345679.
        /// </summary>
        private void SetDetailRow(string item, object value, int decimals = 8)
        {
            string sValue = null;
            TableRow Row = null;

            if (value is double?)
                sValue = ((double?)value)?.ToString("F" + decimals);
            else if (value is int?)
                sValue = ((int?)value)?.ToString();
            else if (value is string)
                sValue = (string)value;
            else if (value is DateTime?)
            {
                var dt = (DateTime?)value;
                dt = dt.Value.ToLocalTime();

                sValue = dt.Value.ToString("yyyy/MM/dd HH:mm:ss");
            }

            // A known label reuses its row; the first use inflates a row, appends it to the table,
            // records it and writes the label into its first cell.
            if (rowsInfo.ContainsKey(item))
            {
                Row = rowsInfo[item];
            }
            else
            {
                Row = (TableRow)LayoutInflater.Inflate(Resource.Layout.QuartoValueDetail, null);
                this.tableDetailInfo.AddView(Row);
                rowsInfo[item] = Row;

                ((TextView)Row.GetChildAt(0)).Text = item;
            }

            ((TextView)Row.GetChildAt(1)).Text = sValue ?? "";
        }
    }
}
