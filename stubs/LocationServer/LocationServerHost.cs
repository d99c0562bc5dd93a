// Replacement of the location server API that LocationListManagerS2Cloud calls (auth, list, get, add, update, delete, thumbs, photos, sendqz), data in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace LocationServer
{
    public class LocationServerOptions
    {
        // 0 = a free port chosen by the system (see LocationServerHost.Port).
        public int Port = 8090;
        // user name -> password
        public Dictionary<string, string> Accounts = new Dictionary<string, string>();
    }

    public class LocationServerHost : IDisposable
    {
        const string AuthScheme = "qzloc-auth";
        const int ThumbHeight = 160;

        // The client strips every backslash from the answers, so no escapes that can be avoided.
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        class Spot
        {
            public JsonObject Detail;
            public DateTime DateTime;
        }

        class Photo
        {
            public string SpotId;
            public byte[] Data;
            public string ContentType;
        }

        readonly LocationServerOptions Options;
        readonly object Lock = new object();
        readonly HashSet<string> Tokens = new HashSet<string>();
        readonly Dictionary<string, Spot> Spots = new Dictionary<string, Spot>();
        readonly Dictionary<string, Photo> Photos = new Dictionary<string, Photo>();
        readonly Dictionary<string, Dictionary<string, string>> Positions = new Dictionary<string, Dictionary<string, string>>();
        WebApplication App;

        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port;

        public LocationServerHost(LocationServerOptions options)
        {
            Options = options;
        }

        // The latest position received by /sendqz for each id (a copy).
        public Dictionary<string, Dictionary<string, string>> GetPositions()
        {
            lock (Lock)
            {
                return Positions.ToDictionary(p => p.Key, p => new Dictionary<string, string>(p.Value));
            }
        }

        public void Start()
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + Options.Port);
            App = builder.Build();

            App.MapPost("/auth", Handle(Auth, false));
            App.MapGet("/list", Handle(List));
            App.MapGet("/get", Handle(Get));
            App.MapPost("/add", Handle(Add));
            App.MapPost("/update", Handle(Update));
            App.MapGet("/delete", Handle(Delete));
            App.MapGet("/thumbs/{imageId}", Handle(Thumb));
            App.MapGet("/photos/{imageId}", Handle(PhotoBytes));
            App.MapPost("/sendqz", Handle(SendQz));

            App.StartAsync().GetAwaiter().GetResult();
            Port = new Uri(App.Urls.First()).Port;
        }

        public void Stop()
        {
            if (App != null)
            {
                App.StopAsync().GetAwaiter().GetResult();
                App.DisposeAsync().AsTask().GetAwaiter().GetResult();
                App = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        static IResult Text(int status, string message)
        {
            return Results.Text(message, "text/plain", statusCode: status);
        }

        static IResult Json(object value)
        {
            return Results.Text(JsonSerializer.Serialize(value, JsonOptions), "application/json");
        }

        async Task<IResult> Auth(HttpContext ctx)
        {
            var form = await ctx.Request.ReadFormAsync();
            string user = form["user"];
            string pass = form["pass"];
            if (user == null || !Options.Accounts.TryGetValue(user, out string password) || password != pass)
            {
                return Text(401, "Invalid user name or password.");
            }
            string token = Guid.NewGuid().ToString("N");
            lock (Lock)
            {
                Tokens.Add(token);
            }
            return Text(200, token);
        }

        // Runs the handler when the request carries a token given by /auth (or needs none), else answers 401.
        RequestDelegate Handle(Func<HttpContext, Task<IResult>> handler, bool authorize = true)
        {
            return async ctx =>
            {
                IResult result;
                if (!authorize ||
                    AuthenticationHeaderValue.TryParse(ctx.Request.Headers.Authorization, out var auth) &&
                    string.Equals(auth.Scheme, AuthScheme, StringComparison.OrdinalIgnoreCase) &&
                    IsToken(auth.Parameter))
                {
                    result = await handler(ctx);
                }
                else
                {
                    result = Text(401, "Unauthorized.");
                }
                await result.ExecuteAsync(ctx);
            };
        }

        bool IsToken(string token)
        {
            lock (Lock)
            {
                return token != null && Tokens.Contains(token);
            }
        }

        Task<IResult> List(HttpContext ctx)
        {
            lock (Lock)
            {
                var items = Spots.Select(s => new { Id = s.Key, DateTime = s.Value.DateTime }).ToArray();
                return Task.FromResult(Json(items));
            }
        }

        Task<IResult> Get(HttpContext ctx)
        {
            string id = ctx.Request.Query["id"];
            lock (Lock)
            {
                if (id == null || !Spots.TryGetValue(id, out Spot spot))
                {
                    return Task.FromResult(Text(404, $"No location '{id}'."));
                }
                return Task.FromResult(Json(spot.Detail));
            }
        }

        Task<IResult> Add(HttpContext ctx)
        {
            return AddOrUpdate(ctx, false);
        }

        Task<IResult> Update(HttpContext ctx)
        {
            return AddOrUpdate(ctx, true);
        }

        async Task<IResult> AddOrUpdate(HttpContext ctx, bool update)
        {
            if (!ctx.Request.HasFormContentType)
            {
                return Text(400, "A multipart form is expected.");
            }
            var form = await ctx.Request.ReadFormAsync();
            JsonObject detail;
            try
            {
                detail = JsonNode.Parse(form["detail"].ToString()) as JsonObject;
            }
            catch (JsonException)
            {
                detail = null;
            }
            string id = detail?["Id"]?.GetValue<string>();
            if (id == null)
            {
                return Text(400, "The part 'detail' with an Id is missing.");
            }

            var uploaded = new Dictionary<string, Photo>();
            foreach (var file in form.Files)
            {
                using (var stream = new MemoryStream())
                {
                    await file.CopyToAsync(stream);
                    uploaded[file.FileName ?? file.Name] = new Photo { SpotId = id, Data = stream.ToArray(), ContentType = file.ContentType ?? "application/octet-stream" };
                }
            }

            lock (Lock)
            {
                bool exists = Spots.ContainsKey(id);
                if (update && !exists)
                {
                    return Text(404, $"No location '{id}'.");
                }
                if (!update && exists)
                {
                    return Text(409, $"Location '{id}' exists already.");
                }
                Spots[id] = new Spot { Detail = detail, DateTime = DateTime.UtcNow };
                foreach (var photo in uploaded)
                {
                    Photos[photo.Key] = photo.Value;
                }

                // Photos no longer named in Images are dropped.
                var images = (detail["Images"]?.GetValue<string>() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                foreach (var imageId in Photos.Where(p => p.Value.SpotId == id && !images.Contains(p.Key)).Select(p => p.Key).ToList())
                {
                    Photos.Remove(imageId);
                }
            }
            return Text(200, "OK");
        }

        Task<IResult> Delete(HttpContext ctx)
        {
            string id = ctx.Request.Query["id"];
            lock (Lock)
            {
                if (id == null || !Spots.Remove(id))
                {
                    return Task.FromResult(Text(404, $"No location '{id}'."));
                }
                foreach (var imageId in Photos.Where(p => p.Value.SpotId == id).Select(p => p.Key).ToList())
                {
                    Photos.Remove(imageId);
                }
            }
            return Task.FromResult(Text(200, "OK"));
        }

        Photo FindPhoto(HttpContext ctx)
        {
            lock (Lock)
            {
                Photos.TryGetValue((string)ctx.Request.RouteValues["imageId"], out Photo photo);
                return photo;
            }
        }

        Task<IResult> Thumb(HttpContext ctx)
        {
            Photo photo = FindPhoto(ctx);
            if (photo == null)
            {
                return Task.FromResult(Text(404, "No such image."));
            }
            using (var codec = SKCodec.Create(new SKMemoryStream(photo.Data)))
            {
                if (codec == null)
                {
                    return Task.FromResult(Text(415, "The image cannot be decoded."));
                }
                using var bitmap = SKBitmap.Decode(codec);
                int height = Math.Min(ThumbHeight, bitmap.Height);
                int width = Math.Max(1, (int)Math.Round((double)bitmap.Width * height / bitmap.Height));
                using (var scaled = bitmap.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear)))
                using (var image = SKImage.FromBitmap(scaled))
                using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return Task.FromResult(Results.Bytes(png.ToArray(), "image/png"));
                }
            }
        }

        Task<IResult> PhotoBytes(HttpContext ctx)
        {
            Photo photo = FindPhoto(ctx);
            if (photo == null)
            {
                return Task.FromResult(Text(404, "No such image."));
            }
            return Task.FromResult(Results.Bytes(photo.Data, photo.ContentType));
        }

        async Task<IResult> SendQz(HttpContext ctx)
        {
            Dictionary<string, string> position;
            try
            {
                position = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(ctx.Request.Body);
            }
            catch (JsonException)
            {
                position = null;
            }
            if (position == null || !position.TryGetValue("id", out string id) || id == null)
            {
                return Text(400, "A JSON object with an id is expected.");
            }
            lock (Lock)
            {
                Positions[id] = position;
            }
            position.TryGetValue("name", out string name);
            position.TryGetValue("lat", out string lat);
            position.TryGetValue("lng", out string lng);
            position.TryGetValue("alt", out string alt);
            position.TryGetValue("qty", out string qty);
            position.TryGetValue("update", out string time);
            Console.WriteLine($"sendqz {id} '{name}' lat={lat} lng={lng} alt={alt} qty={qty} update={time}");
            return Text(200, "OK");
        }
    }
}
