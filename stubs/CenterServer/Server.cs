// Stands in for the online Center that the app's SportidentCenter client calls: its OAuth sign-in,
// its REST routes (JSON and protobuf) and the plain web pages the app opens. An ASP.NET Core
// minimal API on 127.0.0.1; run it with
//   dotnet run --project stubs/CenterServer -- --urls http://127.0.0.1:5080
// or start it in a test with Server.Start().
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MiniReader.Entities.Center;

namespace CenterServer
{
    /// <summary>
    /// Serves an ASP.NET Core minimal API whose handlers all read or change one CenterState, loaded
    /// from the CenterSeed folder beside the binary when the server is created; every handler runs
    /// inside a lock on that state's Lock object, as do the static helpers that tests call to give
    /// or take subscriptions and add course files. Request bodies are read asynchronously before
    /// that lock is taken, because a C# lock block cannot contain an await. A bearer token is
    /// turned into a user id, and routes that change an event check the token, then that the event
    /// exists, then that the token's user owns it, answering 401, 404 or 403 in that order. Start
    /// binds the given URL, by default port 0 so the OS picks a free loopback port, and reads the
    /// bound address back into BaseUrl; Stop, also reached through Dispose, stops and then disposes
    /// the app. Main instead blocks in Run, adding port 5080 unless a --urls argument was passed.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private const string PROTOBUF_CONTENT_TYPE = "application/x-protobuf";

        private readonly WebApplication _app;
        private readonly CenterState _state;

        private Server(WebApplication app, CenterState state)
        {
            _app = app;
            _state = state;
        }

        /// <summary>
        /// The address the server listens on, e.g. http://127.0.0.1:41234; the app's setting
        /// SportidentCenterBaseUrl points here.
        /// </summary>
        public string BaseUrl { get; private set; }

        public static void Main(string[] args)
        {
            var server = Create(args, false);
            if (!args.Any(a => a.StartsWith("--urls")))
            {
                server._app.Urls.Add("http://127.0.0.1:5080");
            }
            server._app.Run();
        }

        /// <summary>
        /// Starts a fresh server with the seeded state, by default on a free loopback port.
        /// </summary>
        public static Server Start(string url = "http://127.0.0.1:0")
        {
            var server = Create(new string[0], true);
            server._app.Urls.Add(url);
            server._app.StartAsync().GetAwaiter().GetResult();
            server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return server;
        }

        public void Stop()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public void Dispose() => Stop();

        /// <summary>
        /// The only way to give a user a paid subscription: a test's own call in its process.
        /// </summary>
        public static void GiveSubscription(Server server, int userId, bool onlineResults = true)
        {
            lock (server._state.Lock)
            {
                server._state.GiveSubscription(userId, onlineResults);
            }
        }

        /// <summary>
        /// Takes back a subscription that GiveSubscription gave, in the test's finally, so that the
        /// next test runs unpaid.
        /// </summary>
        public static void TakeSubscription(Server server, int userId)
        {
            lock (server._state.Lock)
            {
                server._state.TakeSubscription(userId);
            }
        }

        /// <summary>
        /// Stands for OCAD's upload of an event's course files: the files of the folder become the
        /// event's files under ocad/, with a new index. A test's own call in its process.
        /// </summary>
        public static void UploadOcadFiles(Server server, int eventId, string folder)
        {
            lock (server._state.Lock)
            {
                server._state.Events.First(e => e.Id == eventId).AddFolder(folder, "ocad");
            }
        }

        private static Server Create(string[] args, bool quiet)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (quiet)
            {
                builder.Logging.ClearProviders();
            }
            var app = builder.Build();
            var state = CenterState.Load(Path.Combine(AppContext.BaseDirectory, "CenterSeed"));
            MapRoutes(app, state);
            return new Server(app, state);
        }

        private static void MapRoutes(WebApplication app, CenterState state)
        {
            // Every handler works on the shared state under its lock.
            IResult Locked(Func<IResult> handler)
            {
                lock (state.Lock)
                {
                    return handler();
                }
            }

            // The user of a valid bearer token, or null (the handler then answers 401).
            int? UserOf(HttpRequest request)
            {
                string header = request.Headers.Authorization.ToString();
                return header.StartsWith("Bearer ") ? state.UserOfAccessToken(header.Substring(7)) : null;
            }

            IResult Unauthorized() => Results.Json(new { error = "invalid_token" }, statusCode: 401);

            // The event if the user may change it: 404 when unknown, 403 when it is another user's.
            IResult WithOwnEvent(HttpRequest request, int eventId, Func<CenterState.CenterEvent, IResult> handler) => Locked(() =>
            {
                int? userId = UserOf(request);
                var centerEvent = state.Events.FirstOrDefault(e => e.Id == eventId);
                return userId == null ? Unauthorized()
                    : centerEvent == null ? Results.NotFound()
                    : centerEvent.OwnerId != userId ? Results.StatusCode(403)
                    : handler(centerEvent);
            });

            IResult WithOwnUser(HttpRequest request, int userId, Func<IResult> handler) => Locked(() =>
            {
                int? tokenUserId = UserOf(request);
                return tokenUserId == null ? Unauthorized() : tokenUserId != userId ? Results.StatusCode(403) : handler();
            });

            string Origin(HttpRequest request) => request.Scheme + "://" + request.Host;

            // OAuth 2 token endpoint (RFC 6749): password and refresh-token grants.
            app.MapPost("/oauth/token", async (HttpRequest request) =>
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
                return Locked(() =>
                {
                    OAuthResponse tokens;
                    switch (form["grant_type"].ToString())
                    {
                        case "password":
                            tokens = state.GrantPassword(form["username"], form["password"]);
                            break;
                        case "refresh_token":
                            tokens = state.GrantRefreshToken(form["refresh_token"]);
                            break;
                        default:
                            return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
                    }
                    return tokens != null ? Results.Json(tokens) : Results.Json(new { error = "invalid_grant", error_description = "Bad credentials or refresh token." }, statusCode: 400);
                });
            });

            app.MapGet("/api/versions", () => Locked(() => Results.Json(state.Versions)));

            app.MapGet("/api/account", (HttpRequest request) => Locked(() =>
            {
                int? userId = UserOf(request);
                return userId == null ? Unauthorized() : Results.Json(state.FindUser(userId.Value).Account);
            }));

            // The user's events, newest first; linkedWithApp=false keeps those no app has linked,
            // createdSince those created since then.
            app.MapGet("/api/events", (HttpRequest request, int? offset, int? limit, bool? linkedWithApp, DateTime? createdSince) => Locked(() =>
            {
                int? userId = UserOf(request);
                if (userId == null)
                {
                    return Unauthorized();
                }
                var since = createdSince?.ToUniversalTime();
                var events = state.Events.Where(e => e.OwnerId == userId
                        && (linkedWithApp == null || (e.LinkedWithApp != null) == linkedWithApp)
                        && (since == null || e.Created >= since))
                    .OrderByDescending(e => e.StartDate).ThenByDescending(e => e.Id)
                    .Skip(offset ?? 0).Take(limit ?? 20);
                return Results.Json(events.Select(state.Describe).ToArray());
            }));

            app.MapPost("/api/events", (HttpRequest request, EventPostRequest body) => Locked(() =>
            {
                int? userId = UserOf(request);
                if (userId == null)
                {
                    return Unauthorized();
                }
                if (string.IsNullOrWhiteSpace(body?.name))
                {
                    return Results.BadRequest(new { error = "name is required" });
                }
                var centerEvent = state.AddEvent(userId.Value, body);
                return Results.Json(state.Describe(centerEvent), statusCode: 201);
            }));

            // Any signed-in user may read an event; only its owner changes it.
            app.MapGet("/api/events/{id:int}", (HttpRequest request, int id) => Locked(() =>
            {
                var centerEvent = state.Events.FirstOrDefault(e => e.Id == id);
                return UserOf(request) == null ? Unauthorized() : centerEvent == null ? Results.NotFound() : Results.Json(state.Describe(centerEvent));
            }));

            app.MapPut("/api/events/{id:int}", (HttpRequest request, int id, EventPutRequest body) => WithOwnEvent(request, id, centerEvent =>
            {
                if (body == null || body.id != id || string.IsNullOrWhiteSpace(body.name))
                {
                    return Results.BadRequest(new { error = "id must match and name is required" });
                }
                centerEvent.Update(body.name, body.timezone, body.startDate, body.endDate);
                centerEvent.IsPublic = body.isPublic;
                centerEvent.EventType = body.eventType ?? centerEvent.EventType;
                centerEvent.LinkedWithApp = body.linkedWithApp;
                return Results.Json(state.Describe(centerEvent));
            }));

            app.MapPost("/api/events/{id:int}/publication", (HttpRequest request, int id, PublicationSettingsPostRequest body) => WithOwnEvent(request, id, centerEvent =>
            {
                centerEvent.IsPublic = body.isPublic;
                centerEvent.PublishResults = body.publishResults;
                centerEvent.PublishCourses = body.publishCourses;
                centerEvent.PublishLatestResultsIfWanted(Origin(request));
                return Results.Json(state.Describe(centerEvent));
            }));

            app.MapPost("/api/events/{id:int}/results", async (HttpRequest request, int id) =>
            {
                var data = await ReadBody(request);
                return WithOwnEvent(request, id, centerEvent =>
                {
                    centerEvent.AddResults(data, Origin(request));
                    return Results.Json(state.PublicationStatus(centerEvent));
                });
            });

            app.MapGet("/api/events/{id:int}/files", (HttpRequest request, int id, string prefix) => WithOwnEvent(request, id, centerEvent =>
                Results.Json(centerEvent.Files.Where(f => f.Key.StartsWith(prefix ?? "")).OrderBy(f => f.Key).Select(f => f.Value.Describe(f.Key, false)).ToArray())));

            // The file's bytes, of the given revision only; with metadata=true its description
            // with the content.
            app.MapGet("/api/events/{id:int}/files/{**path}", (HttpRequest request, int id, string path, string revisionId, bool? metadata) => WithOwnEvent(request, id, centerEvent =>
            {
                if (!centerEvent.Files.TryGetValue(path, out var file) || (revisionId != null && revisionId != file.RevisionId))
                {
                    return Results.NotFound();
                }
                return metadata == true ? Results.Json(file.Describe(path, true)) : Results.Bytes(file.Content, CenterState.StoredFile.ContentTypeOf(path));
            }));

            app.MapPut("/api/users/{userId:int}/files/{**path}", async (HttpRequest request, int userId, string path) =>
            {
                var data = await ReadBody(request);
                return WithOwnUser(request, userId, () =>
                {
                    var file = state.UserFiles[(userId, path)] = new CenterState.StoredFile(data);
                    return Results.Json(file.DescribeUpload(path));
                });
            });

            app.MapGet("/api/users/{userId:int}/files/{**path}", (HttpRequest request, int userId, string path) => WithOwnUser(request, userId, () =>
                state.UserFiles.TryGetValue((userId, path), out var file) ? Results.Bytes(file.Content, CenterState.StoredFile.ContentTypeOf(path)) : Results.NotFound()));

            app.MapGet("/api/users/{userId:int}/competitor-databases", (HttpRequest request, int userId) => WithOwnUser(request, userId, () =>
                Results.Json(state.CompetitorDatabases.Where(d => d.OwnerId == userId).Select(d => new
                {
                    uuid = d.Uuid,
                    type = d.Type,
                    name = d.Name,
                    lastModification = DateTimeOffset.FromUnixTimeSeconds(d.LastModification).UtcDateTime,
                    competitorsTotalCount = d.Stored.Count,
                }).ToArray())));

            // modifiedSince is in Unix seconds, as every time of a competitor database.
            app.MapGet("/api/users/{userId:int}/competitor-databases/{uuid:guid}", (HttpRequest request, int userId, Guid uuid, long? modifiedSince) => WithOwnUser(request, userId, () =>
            {
                var database = state.CompetitorDatabases.FirstOrDefault(d => d.OwnerId == userId && d.Uuid == uuid);
                return database == null ? Results.NotFound() : Protobuf(database.ToMessage(modifiedSince));
            }));

            app.MapPost("/api/users/{userId:int}/competitor-databases/{uuid:guid}", async (HttpRequest request, int userId, Guid uuid) =>
            {
                var data = await ReadBody(request);
                return WithOwnUser(request, userId, () =>
                {
                    var database = state.CompetitorDatabases.FirstOrDefault(d => d.OwnerId == userId && d.Uuid == uuid);
                    center.CompetitorDatabase update;
                    try
                    {
                        update = ProtoBuf.Serializer.Deserialize<center.CompetitorDatabase>(new MemoryStream(data));
                    }
                    catch (ProtoBuf.ProtoException)
                    {
                        return Results.BadRequest();
                    }
                    if (database == null || update.uuid == null || new Guid(update.uuid, bigEndian: true) != uuid)
                    {
                        return Results.NotFound();
                    }
                    database.Apply(update);
                    return Results.NoContent();
                });
            });

            // The public results page behind an event's short link, while its results are published.
            app.MapGet("/r/{code}", (string code) => Locked(() =>
            {
                var centerEvent = state.Events.FirstOrDefault(e => e.ShortCode == code);
                return centerEvent?.PublishResults == true && centerEvent.PublishedResults != null
                    ? Pages.Html(Pages.ResultsPage(centerEvent.PublishedResults, centerEvent.PublishedRevision.Value))
                    : Pages.Html(Pages.Page("Not found", "<p>No published results here.</p>"), 404);
            }));

            // The web frontend's pages. The app hands them the token in the URL fragment, which never
            // reaches a server; a request that does carry a bearer token must carry a valid one.
            IResult Frontend(HttpRequest request, string area, string route) => Locked(() =>
            {
                int? userId = UserOf(request);
                if (request.Headers.Authorization.Count > 0 && userId == null)
                {
                    return Unauthorized();
                }
                int eventId = int.TryParse(request.Query["eventId"], out var queryEventId) ? queryEventId
                    : route.StartsWith("events/") && int.TryParse(route.Split('/')[1], out var routeEventId) ? routeEventId : 0;
                var user = userId == null ? null : state.FindUser(userId.Value);
                var centerEvent = state.Events.FirstOrDefault(e => e.Id == eventId);
                // An event's results page gives its published results as a file to download.
                if (route == $"events/{eventId}/results" && centerEvent?.PublishResults == true && centerEvent.PublishedResults != null)
                {
                    request.HttpContext.Response.Headers.ContentDisposition = $"attachment; filename=results-{centerEvent.Slug}.html";
                    return Results.Bytes(Encoding.UTF8.GetBytes(Pages.ResultsPage(centerEvent.PublishedResults, centerEvent.PublishedRevision.Value)), "text/html");
                }
                return Pages.Html(Pages.Frontend(area + "/" + route, user?.Account, centerEvent));
            });
            app.MapGet("/admin/{**route}", (HttpRequest request, string route) => Frontend(request, "admin", route ?? ""));
            app.MapGet("/admin-classic/{**route}", (HttpRequest request, string route) => Frontend(request, "admin-classic", route ?? ""));
        }

        private static async Task<byte[]> ReadBody(HttpRequest request)
        {
            using (var memory = new MemoryStream())
            {
                await request.Body.CopyToAsync(memory);
                return memory.ToArray();
            }
        }

        private static IResult Protobuf<T>(T message)
        {
            using (var memory = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(memory, message);
                return Results.Bytes(memory.ToArray(), PROTOBUF_CONTENT_TYPE);
            }
        }
    }
}
