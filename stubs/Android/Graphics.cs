// Stand-in of Android.Graphics bitmaps, canvas and matrix, drawn and coded with SkiaSharp, and of Android.Media's ExifInterface.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
	public sealed class Bitmap : Java.Lang.Object
	{
		public enum Config
		{
			Alpha8 = 1,
			Rgb565 = 3,
			Argb4444 = 4,
			Argb8888 = 5,
		}

		public enum CompressFormat
		{
			Jpeg = 0,
			Png = 1,
			Webp = 2,
		}

		SKBitmap native;

		internal Bitmap(SKBitmap native, bool mutable)
		{
			this.native = native;
			IsMutable = mutable;
		}

		/// <summary>The pixels; a recycled bitmap has none.</summary>
		internal SKBitmap Native => native ?? throw new Java.Lang.IllegalStateException("Can't use a recycled bitmap");

		public int Width => Native.Width;
		public int Height => Native.Height;
		public bool IsMutable { get; }
		public bool IsRecycled => native == null;

		public static Bitmap CreateBitmap(int width, int height, Config config)
		{
			if (width <= 0 || height <= 0) throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
			var colorType = config switch
			{
				Config.Alpha8 => SKColorType.Alpha8,
				Config.Rgb565 => SKColorType.Rgb565,
				Config.Argb4444 => SKColorType.Argb4444,
				_ => SKColorType.Rgba8888,
			};
			var bitmap = new SKBitmap(width, height, colorType, config == Config.Rgb565 ? SKAlphaType.Opaque : SKAlphaType.Premul);
			bitmap.Erase(config == Config.Rgb565 ? SKColors.Black : SKColors.Transparent);
			return new Bitmap(bitmap, true);
		}

		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height) => CreateBitmap(source, x, y, width, height, null, false);

		/// <summary>The part (x, y, width, height) of the source, transformed by the matrix into a bitmap that just holds the result.</summary>
		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
		{
			if (x < 0) throw new Java.Lang.IllegalArgumentException("x must be >= 0");
			if (y < 0) throw new Java.Lang.IllegalArgumentException("y must be >= 0");
			if (width <= 0) throw new Java.Lang.IllegalArgumentException("width must be > 0");
			if (height <= 0) throw new Java.Lang.IllegalArgumentException("height must be > 0");
			if (x + width > source.Width) throw new Java.Lang.IllegalArgumentException("x + width must be <= bitmap.width()");
			if (y + height > source.Height) throw new Java.Lang.IllegalArgumentException("y + height must be <= bitmap.height()");
			// Always draws a new bitmap; Android returns the source itself when it is immutable,
			// the part is the whole bitmap and the matrix is null or identity.
			var matrix = m?.Value ?? SKMatrix.Identity;
			var dst = new SKRect(0, 0, width, height);
			var device = matrix.MapRect(dst);
			var bitmap = new SKBitmap((int)Math.Round(device.Width), (int)Math.Round(device.Height), source.Native.ColorType, source.Native.AlphaType);
			bitmap.Erase(SKColors.Transparent);
			using (var canvas = new SKCanvas(bitmap))
			{
				canvas.Translate(-device.Left, -device.Top);
				canvas.Concat(ref matrix);
				canvas.DrawBitmap(source.Native, new SKRect(x, y, x + width, y + height), dst, Sampling(filter), null);
			}
			return new Bitmap(bitmap, source.IsMutable);
		}

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			if (dstWidth <= 0 || dstHeight <= 0) throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
			var bitmap = new SKBitmap(dstWidth, dstHeight, src.Native.ColorType, src.Native.AlphaType);
			bitmap.Erase(SKColors.Transparent);
			using (var canvas = new SKCanvas(bitmap))
			{
				canvas.DrawBitmap(src.Native, new SKRect(0, 0, src.Width, src.Height), new SKRect(0, 0, dstWidth, dstHeight), Sampling(filter), null);
			}
			return new Bitmap(bitmap, src.IsMutable);
		}

		static SKSamplingOptions Sampling(bool filter) => filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None);

		/// <summary>Encodes the pixels into the stream (quality 0..100; PNG ignores it).</summary>
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			if (quality < 0 || quality > 100) throw new Java.Lang.IllegalArgumentException("quality must be 0..100");
			var encoded = format switch
			{
				CompressFormat.Jpeg => SKEncodedImageFormat.Jpeg,
				CompressFormat.Webp => SKEncodedImageFormat.Webp,
				_ => SKEncodedImageFormat.Png,
			};
			return Native.Encode(stream, encoded, quality);
		}

		public void Recycle()
		{
			native?.Dispose();
			native = null;
		}

		public override string ToString() => IsRecycled ? "Bitmap (recycled)" : $"Bitmap {Width}x{Height}";
	}

	/// <summary>Decodes PNG, JPEG, WebP, GIF and BMP; null when the data is no image, as Android.</summary>
	public static class BitmapFactory
	{
		public static Bitmap DecodeFile(string pathName)
		{
			try
			{
				// Only IOException and its subclasses give null here, so an
				// UnauthorizedAccessException escapes; Android catches any exception, logs it and
				// returns null.
				using (var stream = File.OpenRead(pathName)) return DecodeStream(stream);
			}
			catch (IOException e)
			{
				Android.Host.AndroidHost.Log("BitmapFactory", "Unable to decode stream: " + e.Message);
				return null;
			}
		}

		public static Bitmap DecodeStream(Stream stream)
		{
			// A null stream throws here, while Android's DecodeStream returns null for it.
			var memory = new MemoryStream();
			stream.CopyTo(memory);
			return DecodeByteArray(memory.GetBuffer(), 0, (int)memory.Length);
		}

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
		{
			using (var skData = SKData.CreateCopy(new ReadOnlySpan<byte>(data, offset, length)))
			using (var codec = SKCodec.Create(skData))
			{
				var bitmap = codec == null ? null : SKBitmap.Decode(codec);
				return bitmap == null ? null : new Bitmap(bitmap, false);
			}
		}

		/// <summary>The image file of a drawable resource; null for what is no image (a vector or shape xml).</summary>
		public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
		{
			string file = Android.Content.Res.ResourceTable.File(id);
			// The res argument is ignored and the image is not scaled to the screen density, which
			// Android does for resources.
			return file == null || file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? null : DecodeFile(file);
		}
	}

	[Flags]
	public enum PaintFlags
	{
		AntiAlias = 1,
		FilterBitmap = 2,
		Dither = 4,
	}

	public class Paint : Java.Lang.Object
	{
		public enum Style
		{
			Fill = 0,
			Stroke = 1,
			FillAndStroke = 2,
		}

		Style style = Style.Fill;

		public Paint() { }
		public Paint(PaintFlags flags) { Flags = flags; }

		public PaintFlags Flags { get; set; }
		public Color Color { get; set; } = Color.Black;

		public void SetStyle(Style style) => this.style = style;

		/// <summary>
		/// Only the AntiAlias flag reaches SkiaSharp; FilterBitmap and Dither have no effect here,
		/// unlike on Android.
		/// </summary>
		internal SKPaint ToSkia() => new SKPaint
		{
			Color = new SKColor((uint)Color.ToArgb()),
			IsAntialias = Flags.HasFlag(PaintFlags.AntiAlias),
			Style = style switch
			{
				Style.Stroke => SKPaintStyle.Stroke,
				Style.FillAndStroke => SKPaintStyle.StrokeAndFill,
				_ => SKPaintStyle.Fill,
			},
		};
	}

	/// <summary>Draws into a mutable bitmap.</summary>
	public class Canvas : Java.Lang.Object
	{
		readonly SKCanvas canvas;

		public Canvas(Bitmap bitmap)
		{
			if (!bitmap.IsMutable) throw new Java.Lang.IllegalStateException("Immutable bitmap passed to Canvas constructor");
			canvas = new SKCanvas(bitmap.Native);
		}

		public void DrawRect(float left, float top, float right, float bottom, Paint paint)
		{
			using (var p = paint.ToSkia()) canvas.DrawRect(new SKRect(left, top, right, bottom), p);
		}

		public void DrawColor(Color color) => canvas.DrawColor(new SKColor((uint)color.ToArgb()), SKBlendMode.SrcOver);
	}

	public class Matrix : Java.Lang.Object
	{
		internal SKMatrix Value { get; private set; } = SKMatrix.Identity;

		public bool IsIdentity => Value.IsIdentity;

		public bool PostRotate(float degrees)
		{
			Value = Value.PostConcat(SKMatrix.CreateRotationDegrees(degrees));
			return true;
		}

		public bool PostScale(float sx, float sy)
		{
			Value = Value.PostConcat(SKMatrix.CreateScale(sx, sy));
			return true;
		}
	}

	public class Point : Java.Lang.Object
	{
		public Point() { }
		public Point(int x, int y)
		{
			X = x;
			Y = y;
		}

		public int X { get; set; }
		public int Y { get; set; }

		public override bool Equals(object obj) => obj is Point p && p.X == X && p.Y == Y;
		public override int GetHashCode() => X * 31 + Y;
		public override string ToString() => $"Point({X}, {Y})";
	}
}

namespace Android.Media
{
	public enum Orientation
	{
		Normal = 1,
		Rotate180 = 3,
		Rotate90 = 6,
		Rotate270 = 8,
	}

	/// <summary>Reads the EXIF tags of a JPEG file (the first IFD of its APP1 segment).</summary>
	public class ExifInterface : Java.Lang.Object
	{
		public const string TagOrientation = "Orientation";

		/// <summary>
		/// Orientation is the only tag known, so GetAttributeInt gives the default for every other
		/// tag, which Android reads from the file.
		/// </summary>
		static readonly System.Collections.Generic.Dictionary<string, int> tagIds = new System.Collections.Generic.Dictionary<string, int>
		{
			[TagOrientation] = 0x0112,
		};

		readonly System.Collections.Generic.Dictionary<int, int> values = new System.Collections.Generic.Dictionary<int, int>();

		public ExifInterface(string filename)
		{
			byte[] data;
			try
			{
				data = File.ReadAllBytes(filename);
			}
			catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				throw new Java.IO.FileNotFoundException(filename + ": open failed: ENOENT (No such file or directory)");
			}
			ReadJpeg(data);
		}

		public int GetAttributeInt(string tag, int defaultValue) => tagIds.TryGetValue(tag, out int id) && values.TryGetValue(id, out int v) ? v : defaultValue;

		/// <summary>
		/// Only JPEG is read; Android's ExifInterface also reads EXIF data from other formats, such
		/// as camera raw files.
		/// </summary>
		void ReadJpeg(byte[] d)
		{
			if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return;
			int p = 2;
			while (p + 4 <= d.Length && d[p] == 0xFF)
			{
				int marker = d[p + 1];
				if (marker == 0xD9 || marker == 0xDA) return; // end of image, start of scan
				int length = (d[p + 2] << 8) | d[p + 3];
				int body = p + 4;
				if (marker == 0xE1 && length >= 8 && body + length - 2 <= d.Length && d[body] == 'E' && d[body + 1] == 'x' && d[body + 2] == 'i' && d[body + 3] == 'f' && d[body + 4] == 0 && d[body + 5] == 0)
				{
					ReadTiff(new ReadOnlySpan<byte>(d, body + 6, length - 8));
					return;
				}
				p += 2 + length;
			}
		}

		/// <summary>
		/// Only the first IFD and its SHORT and LONG entries are read; Android also follows the
		/// EXIF and GPS sub-IFDs and reads rational and string values.
		/// </summary>
		void ReadTiff(ReadOnlySpan<byte> t)
		{
			if (t.Length < 8) return;
			bool little = t[0] == 'I' && t[1] == 'I';
			if (!little && !(t[0] == 'M' && t[1] == 'M')) return;
			int U16(ReadOnlySpan<byte> s, int o) => little ? s[o] | (s[o + 1] << 8) : (s[o] << 8) | s[o + 1];
			int U32(ReadOnlySpan<byte> s, int o) => little ? U16(s, o) | (U16(s, o + 2) << 16) : (U16(s, o) << 16) | U16(s, o + 2);
			if (U16(t, 2) != 42) return;
			int ifd = U32(t, 4);
			if (ifd < 8 || ifd + 2 > t.Length) return;
			int count = U16(t, ifd);
			for (int i = 0; i < count; i++)
			{
				int e = ifd + 2 + i * 12;
				if (e + 12 > t.Length) return;
				int type = U16(t, e + 2);
				// SHORT and LONG values of one item sit in the entry itself
				if (type == 3) values[U16(t, e)] = U16(t, e + 8);
				else if (type == 4) values[U16(t, e)] = U32(t, e + 8);
			}
		}
	}
}
