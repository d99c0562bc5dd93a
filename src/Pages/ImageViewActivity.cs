/*
 * Shows one photo, taking it from the first usable source: a CacheFile extra naming an existing
 * file, then an ImageUrl extra naming an existing local file, and otherwise ImageUrl downloaded
 * and saved to the CacheFile path. OnCreate is async void, so once the download starts, OnCreate
 * returns and the image view stays empty until the file is written and decoded. Every failure,
 * including a network error or an HTTP error status, is only logged.
 */
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using CoreDroid;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace QzDroid.Pages
{
    /// <summary>
    /// Shows a photo of a spot: the cached file, the local file, or the photo downloaded from the location server into the cache file
    /// </summary>
    [Activity(Label = "@string/PageImageView_Title", Theme = "@style/AppTheme")]
    public class ImageViewActivity : Activity
    {
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            try
            {
                SetContentView(Resource.Layout.activity_image_view);
                var imageView = FindViewById<ImageView>(Resource.Id.imageViewPhoto);

                var imageUrl = Intent.GetStringExtra("ImageUrl");
                var cacheFile = Intent.GetStringExtra("CacheFile");

                string fileName;
                if (cacheFile != null && File.Exists(cacheFile))
                {
                    fileName = cacheFile;
                }
                else if (File.Exists(imageUrl))
                {
                    fileName = imageUrl;
                }
                else
                {
                    // The token extra is read under the exact key AccesToken, so a caller must put
                    // it under that spelling; the header is added only when both scheme and token
                    // are present.
                    await DownloadAsync(imageUrl, cacheFile, Intent.GetStringExtra("AuthScheme"), Intent.GetStringExtra("AccesToken"));
                    fileName = cacheFile;
                }

                imageView.SetImageBitmap(BitmapFactory.DecodeFile(fileName));
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private static async Task DownloadAsync(string url, string fileName, string authScheme, string accessToken)
        {
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (authScheme != null && accessToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(authScheme, accessToken);
            }

            using var response = await client.SendAsync(request);
            // A non-success status throws here, before the folder or file is touched, so an error
            // reply is never saved as the cached photo.
            response.EnsureSuccessStatusCode();
            var data = await response.Content.ReadAsByteArrayAsync();

            // Creates any missing folders on the cache path so that WriteAllBytes does not fail on
            // a new path.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllBytes(fileName, data);
        }
    }
}
