// Stand-in of java.net URL and HttpURLConnection (real HTTP through HttpClient) and java.io.BufferedInputStream.
using System;
using System.IO;
using System.Net.Http;

namespace Java.Net
{
	public class MalformedURLException : Java.IO.IOException
	{
		public MalformedURLException(string message) : base(message) { }
	}

	public enum HttpStatus
	{
		Ok = 200,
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
			// Only http and https pass in this stub, whereas java.net.URL also accepts other
			// schemes it has handlers for, such as file and ftp.
			if (uri.Scheme != "http" && uri.Scheme != "https") throw new MalformedURLException("unknown protocol: " + uri.Scheme);
		}

		public URLConnection OpenConnection() => new HttpURLConnection(uri);

		public Stream OpenStream() => OpenConnection().InputStream;

		public override string ToString() => uri.OriginalString;
	}

	public abstract class URLConnection : Java.Lang.Object
	{
		public bool AllowUserInteraction { get; set; }

		public abstract void Connect();
		public abstract Stream InputStream { get; }
	}

	/// <summary>One request, sent on Connect (or on the first look at the response).</summary>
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
			client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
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
