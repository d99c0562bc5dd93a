// Stand-in of java.net URL and HttpURLConnection (real HTTP through HttpClient) and java.io.BufferedInputStream.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Java.Net
{
	public class MalformedURLException : Java.IO.IOException
	{
		public MalformedURLException(string message) : base(message) { }
	}

	public enum HttpStatus
	{
		Ok = 200,
		Created = 201,
		Accepted = 202,
		NotAuthoritative = 203,
		NoContent = 204,
		Reset = 205,
		Partial = 206,
		MultChoice = 300,
		MovedPerm = 301,
		MovedTemp = 302,
		SeeOther = 303,
		NotModified = 304,
		UseProxy = 305,
		BadRequest = 400,
		Unauthorized = 401,
		PaymentRequired = 402,
		Forbidden = 403,
		NotFound = 404,
		BadMethod = 405,
		NotAcceptable = 406,
		ProxyAuth = 407,
		ClientTimeout = 408,
		Conflict = 409,
		Gone = 410,
		LengthRequired = 411,
		Precon = 412,
		EntityTooLarge = 413,
		ReqTooLong = 414,
		UnsupportedType = 415,
		InternalError = 500,
		NotImplemented = 501,
		BadGateway = 502,
		Unavailable = 503,
		GatewayTimeout = 504,
		Version = 505,
	}

	public sealed class URL : Java.Lang.Object
	{
		readonly Uri uri;

		public URL(string spec)
		{
			if (!Uri.TryCreate(spec, UriKind.Absolute, out uri))
			{
				throw new MalformedURLException(spec?.Contains(':') == true ? "unknown protocol: " + spec.Substring(0, spec.IndexOf(':')) : "no protocol: " + spec);
			}
			if (uri.Scheme != "http" && uri.Scheme != "https") throw new MalformedURLException("unknown protocol: " + uri.Scheme);
		}

		public URLConnection OpenConnection() => new HttpURLConnection(uri);

		public Stream OpenStream() => OpenConnection().InputStream;

		public override string ToString() => uri.OriginalString;
	}

	public abstract class URLConnection : Java.Lang.Object
	{
		public bool AllowUserInteraction { get; set; }
		public int ConnectTimeout { get; set; }
		public int ReadTimeout { get; set; }

		public abstract void Connect();
		public abstract Stream InputStream { get; }
	}

	/// <summary>One request, sent on Connect (or on the first look at the response); timeouts in milliseconds, 0 for none.</summary>
	public class HttpURLConnection : URLConnection
	{
		readonly Uri uri;
		HttpClient client;
		HttpResponseMessage response;

		internal HttpURLConnection(Uri uri) { this.uri = uri; }

		public bool InstanceFollowRedirects { get; set; } = true;
		public string RequestMethod { get; set; } = "GET";

		public override void Connect()
		{
			if (response != null) return;
			var handler = new SocketsHttpHandler { AllowAutoRedirect = InstanceFollowRedirects };
			if (ConnectTimeout > 0) handler.ConnectTimeout = TimeSpan.FromMilliseconds(ConnectTimeout);
			client = new HttpClient(handler);
			client.Timeout = ReadTimeout > 0 ? TimeSpan.FromMilliseconds(ConnectTimeout + ReadTimeout) : System.Threading.Timeout.InfiniteTimeSpan;
			var request = new HttpRequestMessage(new HttpMethod(RequestMethod), uri);
			request.Headers.ConnectionClose = true; // each connection object has its own client: pool nothing
			request.Headers.UserAgent.ParseAdd("Dalvik/2.1.0 (Linux; U; Android " + Android.OS.Build.VERSION.Release + "; " + Android.OS.Build.Model + ")");
			try
			{
				response = client.Send(request, HttpCompletionOption.ResponseHeadersRead);
			}
			catch (HttpRequestException e)
			{
				Disconnect();
				throw new Java.IO.IOException("failed to connect to " + uri.Host + " (port " + uri.Port + "): " + e.Message);
			}
			catch (TaskCanceledException)
			{
				Disconnect();
				throw new Java.IO.IOException("timeout");
			}
		}

		public HttpStatus ResponseCode
		{
			get
			{
				Connect();
				return (HttpStatus)(int)response.StatusCode;
			}
		}

		public string ResponseMessage
		{
			get
			{
				Connect();
				return response.ReasonPhrase;
			}
		}

		public override Stream InputStream
		{
			get
			{
				Connect();
				int code = (int)response.StatusCode;
				if (code == 404 || code == 410) throw new Java.IO.FileNotFoundException(uri.ToString());
				if (code >= 400) throw new Java.IO.IOException("Server returned HTTP response code: " + code + " for URL: " + uri);
				return response.Content.ReadAsStream();
			}
		}

		public void Disconnect()
		{
			response?.Dispose();
			client?.Dispose();
			response = null;
			client = null;
		}
	}
}

namespace Java.IO
{
	public class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message) : base(message) { }
	}

	/// <summary>Reads through a buffer; Read gives -1 at the end, as Java does. Closing it closes the stream under it.</summary>
	public class BufferedInputStream : Java.Lang.Object
	{
		readonly Stream stream;

		public BufferedInputStream(Stream stream, int size) { this.stream = new BufferedStream(stream, size); }
		public BufferedInputStream(Stream stream) : this(stream, 8192) { }

		public int Read(byte[] b) => Read(b, 0, b.Length);

		public int Read(byte[] b, int off, int len)
		{
			if (len == 0) return 0;
			int n = stream.Read(b, off, len);
			return n == 0 ? -1 : n;
		}

		public void Close() => stream.Dispose();

		protected override void Dispose(bool disposing)
		{
			if (disposing) Close();
		}
	}
}
