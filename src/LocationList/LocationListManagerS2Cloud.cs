/*
 * Talks to a remote location-list server over HTTP through one lazily created HttpClient.
 * Authenticate posts the user name and password to the auth endpoint and keeps the returned body
 * as a token in the client's Authorization header; when the server answers 401 it asks the user
 * for credentials in a dialog. The list, detail, thumbnail, update and delete calls each loop:
 * authenticate, send, then ParseResponce. ParseResponce clears the token on 401 so the next pass
 * logs in again, and it throws on other non-OK statuses. SendLocations posts the current receiver
 * and phone positions as JSON records.
 */
using Android.Graphics;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Widget;
using CoreDroid;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Text.Json;
using Android.Provider;
using System.Text;
using System.Xml;
using QzDroid.Sensors;
using Android.OS;
using Path = System.IO.Path;

namespace QzDroid.LocationList
{
    public class LocationListManagerS2Cloud : LocationListManager
    {
        /// <summary>
        /// Shared by every request, so default headers set by one call, such as Authorization,
        /// Accept and ConnectionClose, stay in place for later calls.
        /// </summary>
        private HttpClient Client;

        /// <summary>
        /// Null means the next Authenticate must log in; ParseResponce sets it back to null when a
        /// request gets 401.
        /// </summary>
        public string AccessToken { get; private set; }

        /// <summary>
        /// Raised after a successful login only if the credential dialog was shown and confirmed
        /// during that Authenticate call.
        /// </summary>
        public event EventHandler OnAccountInfoChanged;

        public string BaseUrl = "https://locationserver.example/a1";
        public string UserName = "";
        public string Password = "";
        /// <summary>
        /// Scheme name paired with the token in the Authorization header.
        /// </summary>
        public string AuthScheme { get; private set; } = "qzloc-auth";

        public LocationListManagerS2Cloud(Context context) : base(context)
        {
        }

        private HttpClient GetConnection()
        {
            if (Client == null)
            {
                Client = new HttpClient();
            }
            return Client;
        }

        /// <summary>
        /// With a token already held, it only reapplies the header and sends no request. Otherwise
        /// it posts credentials until the server accepts them, the user cancels the dialog, or a
        /// status other than 200 or 401 arrives.
        /// </summary>
        public async Task Authenticate()
        {
            HttpClient client = GetConnection();
            if (AccessToken != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AuthScheme, AccessToken);
                return;
            }

            // Set once a 401 leads to the dialog, so OnAccountInfoChanged fires only for logins
            // that used credentials confirmed there.
            bool firstLogin = false;
            while (true)
            {
                Dictionary<string, string> postValues =
                    new Dictionary<string, string>
                    {
                        {"user", UserName },
                        {"pass", Password }
                    };
                var postContent = new FormUrlEncodedContent(postValues);
                Uri uri = new Uri(BaseUrl + "/auth");
                HttpResponseMessage response = await client.PostAsync(uri, postContent);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The whole response body, read synchronously, becomes the token as is.
                    AccessToken = response.Content.ReadAsStringAsync().Result;
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AuthScheme, AccessToken);

                    if (firstLogin)
                    {
                        OnAccountInfoChanged?.Invoke(this, new EventArgs());
                    }

                    return;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Try to get ID/Password
                    firstLogin = true;
                    // A cancelled dialog ends the attempt with the server's message. OK loops back
                    // and posts the edited credentials.
                    if (await InputAccountInfo() == false)
                    {
                        string errmsg = response.Content.ReadAsStringAsync().Result;
                        // Removes backslashes and surrounding double quotes, so a quoted JSON
                        // string body reads as plain text.
                        errmsg = errmsg.Replace("\\", "").Trim('"');
                        throw new System.Security.Authentication.AuthenticationException(errmsg);
                    }
                }
                else
                {
                    // Statuses other than 200 and 401 fail at once, without a retry.
                    string errmsg = response.Content.ReadAsStringAsync().Result;
                    errmsg = errmsg.Replace("\\", "").Trim('"');
                    throw new System.Security.Authentication.AuthenticationException(errmsg);
                }

                response = null;
            }
        }

        /// <summary>
        /// Resolves true on OK and false on Cancel or when the dialog is dismissed. result stays 0
        /// until a button or the cancel handler sets it to 1 or -1. A pool thread polls it every 10
        /// ms while the awaiting caller's thread is released, so the dialog callbacks can run.
        /// </summary>
        async Task<bool> InputAccountInfo()
        {
            int result = 0;

            var view = MainActivity.Instance.LayoutInflater.Inflate(Resource.Layout.LocationListAuth, null);
            EditText editUser = view.FindViewById<EditText>(Resource.Id.editUser);
            EditText editPass = view.FindViewById<EditText>(Resource.Id.editPassword);
            editUser.Text = UserName;
            editPass.Text = Password;
            var dialog = Tools.CreateDialog(MainActivity.Instance, true).
                SetView(view).
                SetNegativeButton(Android.Resource.String.Cancel, (s, e) =>
                {
                    result = -1;
                }).
                SetPositiveButton(Android.Resource.String.Ok, (s, e) =>
                {
                    // Only OK copies the edited text back into UserName and Password.
                    UserName = editUser.Text;
                    Password = editPass.Text;
                    result = 1;
                }).Create();
            dialog.CancelEvent += (s, e) => result = -1;
            dialog.Show();

            return await Task.Run(() =>
            {
                while (result == 0)
                {
                    Task.Delay(10).Wait();
                }
                return result == 1;
            });
        }

        /// <summary>
        /// Returns true on 200. On 401 it clears AccessToken and returns false, which makes each
        /// caller's do-while authenticate again and resend. Any other status throws
        /// ApplicationException carrying the text or JSON body, or else the raw body decoded as
        /// ASCII. message is filled for text/plain or application/json content whatever the status.
        /// </summary>
        bool ParseResponce(HttpResponseMessage response, out string message)
        {
            string contentType;
            contentType = response.Content?.Headers.ContentType?.MediaType;
            if (response.Content != null && (contentType == "text/plain" || contentType == "application/json"))
            {
                message = response.Content.ReadAsStringAsync().Result.Replace("\\", "").Trim('"');
            }
            else
            {
                message = null;
            }

            if (response.StatusCode == HttpStatusCode.OK) return true;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                AccessToken = null;
                return false;
            }

            if (message == null)
            {
                byte[] buf = response.Content.ReadAsByteArrayAsync().Result;
                message = System.Text.Encoding.ASCII.GetString(buf);
            }
            throw new ApplicationException(message);
        }

        /// <summary>
        /// Fetches the item list as a JSON array of ItemInfo, repeating until ParseResponce accepts
        /// the response.
        /// </summary>
        public override async Task<ItemInfo[]> GetListAsync()
        {
            HttpClient client = GetConnection();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            HttpResponseMessage response;
            string responseText;
            do
            {
                await Authenticate();

                var uri = new Uri(BaseUrl + "/list");
                response = await client.GetAsync(uri);
            }
            while (!ParseResponce(response, out responseText));

            return JsonSerializer.Deserialize<ItemInfo[]>(responseText);
        }

        /// <summary>
        /// Fetches one item by id. A body that deserializes to null, such as the JSON literal null,
        /// raises FileNotFoundException.
        /// </summary>
        public override async Task<ItemInfoDetail> GetDetailAsync(string id)
        {
            HttpClient client = GetConnection();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            HttpResponseMessage response;
            string responseText;

            do
            {
                await Authenticate();
                var uri = new Uri(BaseUrl + "/get?id=" + id);
                response = await client.GetAsync(uri);
            }
            while (!ParseResponce(response, out responseText));

            var ret = JsonSerializer.Deserialize<ItemInfoDetail>(responseText);
            if (ret == null)
                throw new FileNotFoundException();

            return ret;
        }

        /// <summary>
        /// Downloads a thumbnail by image id and decodes the response body stream as a bitmap.
        /// </summary>
        public override async Task<Bitmap> GetThumbImageAsync(string imageId, int height)
        {
            HttpClient client = GetConnection();

            HttpResponseMessage response;
            string responseText;

            do
            {
                await Authenticate();
                var uri = new Uri(BaseUrl + "/thumbs/" + imageId);
                response = await client.GetAsync(uri);
            }
            while (!ParseResponce(response, out responseText));

            using (Stream stream = response.Content.ReadAsStreamAsync().Result)
            {
                return BitmapFactory.DecodeStream(stream);
            }
        }

        /// <summary>
        /// Yields a URL rather than a local path: the first part already ends in '/', so
        /// Path.Combine appends the id without adding a separator.
        /// </summary>
        public override string GetImageFileName(string imageId)
        {
            return Path.Combine(BaseUrl + "/photos/", imageId);
        }

        /// <summary>
        /// Sends the item as a JSON part named detail, plus one PNG part for each updated image
        /// read from ImageTempDirectory and named by its id. It goes to the update endpoint when
        /// update is true and to the add endpoint otherwise.
        /// </summary>
        public override async Task UpdateAsync(ItemInfoDetail item, bool update, string[] updatedImageFileIds)
        {
            using (var contents = new MultipartFormDataContent())
            {
                string json = JsonSerializer.Serialize(item);
                contents.Add(new StringContent(json, Encoding.UTF8, "application/json"), "detail");

                foreach (string imageFileId in updatedImageFileIds)
                {
                    var stream = new StreamContent(File.OpenRead(Path.Combine(ImageTempDirectory, imageFileId)));
                    stream.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                    {
                        Name = imageFileId,
                        FileName = imageFileId,
                    };
                    stream.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    contents.Add(stream);
                }

                HttpClient client = GetConnection();
                // Set on the shared client, so later requests also ask the server to close the
                // connection.
                client.DefaultRequestHeaders.ConnectionClose = true;

                HttpResponseMessage response;
                string responseText;
                do
                {
                    await Authenticate();

                    string action = update ? "update" : "add";
                    var request = new HttpRequestMessage(HttpMethod.Post,
                        new Uri(BaseUrl + "/" + action));
                    request.Content = contents;
                    response = await client.SendAsync(request);
                }
                while (!ParseResponce(response, out responseText));
            }
        }

        /// <summary>
        /// Deletes ids one at a time with a GET each; an exception stops the loop and leaves
        /// earlier deletions done.
        /// </summary>
        public override async Task DeleteAsync(string[] ids)
        {
            HttpClient client = GetConnection();

            foreach (string id in ids)
            {
                HttpResponseMessage response;
                string responseText;
                do
                {
                    await Authenticate();
                    var uri = new Uri(BaseUrl + "/delete?id=" + id);
                    response = await client.GetAsync(uri);
                }
                while (!ParseResponce(response, out responseText));
            }
        }

        /// <summary>
        /// Builds up to two JSON records, one for the receiver location and one for the phone, and
        /// posts each to the sendqz endpoint. As an async void method it reports failures by
        /// logging: an authentication failure is logged and nothing is sent, and a failed post is
        /// written out while the remaining records are still tried.
        /// </summary>
        public async void SendLocations(bool isSentQzNeo, bool isSentPhone, int interval)
        {
            if (!isSentQzNeo && !isSentPhone) return;

            List<string> items = new List<string>();

            // QZ-Locator
            if (isSentQzNeo)
            {
                var location = MainActivity.Instance.QzNeoLocation.LocationInfo;
                // A record is built only when the location, its ID and its Name are all present.
                if (location != null &&
                    location.ID != null &&
                    location.Name != null)
                {

                    // A missing record time is sent as DateTime.MinValue, written in UTC XML
                    // format.
                    string updateTime = XmlConvert.ToString(location.RecordDateTime ?? DateTime.MinValue,
                          XmlDateTimeSerializationMode.Utc);
                    // Every value is sent as a string: latitude and longitude with eight decimals,
                    // altitude with three.
                    items.Add(JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        { "id", location.ID},
                        { "name", location.Name},
                        { "lat", string.Format("{0:F8}",location.Latitude) },
                        { "lng", string.Format("{0:F8}",location.Longitude) },
                        { "alt", string.Format("{0:F3}",location.Altitude) },
                        { "qty", string.Format("{0}",location.Quality) },
                        { "update", updateTime},
                        { "interval", string.Format("{0}",interval)},
                        { "ver", location.Version},
                    }
                            ));
                }
            }

            // Phone
            if (isSentPhone)
            {
                GpsLocationManager location = MainActivity.Instance.GpsLocation;
                if (location != null)
                {
                    Context context = MainActivity.Instance;
                    string appVer = string.Format("v{0}-{1}", Tools.GetVersionName(context), Tools.GetBuildVersion(context));
                    string appName = context.GetString(Resource.String.textAppName);
                    // The device name from this secure setting serves as the record name and as
                    // the fallback id.
                    string androidDeviceName = Android.Provider.Settings.Secure.GetString(context.ContentResolver, "bluetooth_name");

                    var phAddrs = Tools.GetPhysicalAddresses();
                    // The id is the first physical address written with '-' separators, or the
                    // device name when no address is found.
                    string phAddr = phAddrs.Count == 0 ? androidDeviceName : Tools.GetPhysicalAddressToString(phAddrs[0], "-");

                    string updateTime =
                        XmlConvert.ToString(location.RecordTime, XmlDateTimeSerializationMode.Utc);
                    // Quality is "1" when the phone reports an available location and "0"
                    // otherwise.
                    items.Add(JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        { "id", phAddr},
                        { "name", androidDeviceName},
                        { "lat", string.Format("{0:F8}",location.Latitude) },
                        { "lng", string.Format("{0:F8}",location.Longitude) },
                        { "alt", string.Format("{0:F3}",location.Altitude) },
                        { "qty", location.IsLocationAvailable?"1":"0" },
                        { "update", updateTime},
                        { "interval", string.Format("{0}",interval)},
                        { "ver", appName + "-" + appVer + "(Android" + Build.VERSION.Release + ")"},
                    }
                            ));
                }
            }

            // With no records to send, no login is attempted.
            if (items.Count == 0) return;

            Tools.WriteLine("Try to send current position to location server.");

            HttpClient client = GetConnection();
            try
            {
                // May show the credential dialog if the server answers 401.
                await Authenticate();
            }
            catch (Exception exp)
            {
                Log.Message(exp);
                return;
            }

            string responseText;
            foreach (string item in items)
            {
                using (HttpContent content = new StringContent(item,
                    System.Text.Encoding.ASCII, "application/json"))
                {
                    try
                    {
                        Uri uri = new Uri(BaseUrl + "/sendqz");
                        HttpResponseMessage response = await client.PostAsync(uri, content);
                        // The result is ignored here: a 401 only clears the token for the next
                        // call and is not retried, while other statuses throw into the catch
                        // below.
                        ParseResponce(response, out responseText);
                    }
                    catch (Exception exp)
                    {
                        Tools.WriteLine("SendLocation: " + exp.Message);
                    }
                }
            }

        }
    }
}
