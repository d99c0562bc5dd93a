// Stand-in of the device's camera app: it answers an ACTION_IMAGE_CAPTURE intent with a photo written to its EXTRA_OUTPUT.
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using SkiaSharp;

namespace Android.Host
{
	public static class CameraApp
	{
		const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
		const string ExtraOutput = "output";

		/// <summary>
		/// The user takes a photo for the oldest unanswered capture intent: the JPEG file given, else a 640x480 gradient
		/// (red on the left, blue on the right).
		/// The photo goes to the file behind the intent's EXTRA_OUTPUT and the result is Ok; without a writable output the
		/// camera gives up (Canceled). False when no capture intent is waiting.
		/// </summary>
		public static bool TakePicture(string jpegFile = null)
		{
			var started = AndroidHost.StartedIntents.ToList().FirstOrDefault(s => !s.Answered && s.Intent.Action == ActionImageCapture);
			if (started == null) return false;
			string path = started.Intent.GetParcelableExtra(ExtraOutput) is Android.Net.Uri uri ? AndroidX.Core.Content.FileProvider.GetFile(uri) : null;
			if (path == null)
			{
				AndroidHost.DeliverResult(started, Result.Canceled, null);
				return true;
			}
			File.WriteAllBytes(path, jpegFile != null ? File.ReadAllBytes(jpegFile) : Photo());
			AndroidHost.Log("Camera", "picture saved to " + path);
			AndroidHost.DeliverResult(started, Result.Ok, new Intent());
			return true;
		}

		static byte[] Photo()
		{
			using (var bitmap = new SKBitmap(640, 480))
			{
				using (var canvas = new SKCanvas(bitmap))
				using (var paint = new SKPaint())
				{
					paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(640, 0), new[] { SKColors.Red, SKColors.Blue }, SKShaderTileMode.Clamp);
					canvas.DrawRect(0, 0, 640, 480, paint);
				}
				using (var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90)) return data.ToArray();
			}
		}
	}
}
