/*
 * Wraps the Center's REST API in blocking static calls. Each public method builds a URL from the
 * base address in the settings, hands it to Send, and decodes the body with FromJson, or with
 * protobuf-net for binary data. Send attaches the bearer token held in AccessToken and, on a first
 * 401, renews it through RequestAccessToken, the same path that sign-in uses. Sign-in first checks
 * the app's version against the Center, then gets a token, then fetches the account, replacing
 * CurrentUser along the way. The nested Event and CompetitorDatabases classes reuse this transport
 * and the shared token state.
 */
using MiniReader.Application.Center;
using MiniReader.Entities.Center;
using MiniReader.Entities.Event;
using MiniReader.Entities.User;
using MiniReader.Helpers;
using Newtonsoft.Json;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace MiniReader.Application
{
    /// <summary>
    /// Client of the online Center: every call to it goes through here. The calls block the
    /// calling thread, carry the OAuth bearer token, and give null (or false) when they fail for
    /// any reason. The address is the setting SportidentCenterBaseUrl; the staging environment is
    /// the same address with "staging." in front of the host, as for the SOAP service.
    /// </summary>
    public static class SportidentCenter
    {
        private const string TAG = nameof(SportidentCenter);
        private const string JSON_CONTENT_TYPE = "application/json";
        private const string PROTOBUF_CONTENT_TYPE = "application/x-protobuf";
        /// <summary>
        /// Used both as the Accept header for file downloads and as the Content-Type of file
        /// uploads.
        /// </summary>
        private const string BINARY_CONTENT_TYPE = "application/octet-stream";

        /// <summary>
        /// One client shared by all calls, so connections are reused. When the 20-second timeout
        /// passes, SendAsync throws, and Send turns that into null.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Replaced as a whole on sign-in, sign-out and every account fetch, so a reader on another
        /// thread always sees one consistent user. Never null.
        /// </summary>
        public static CenterUser CurrentUser { get; private set; } = new CenterUser(false, null);

        /// <summary>
        /// Null while signed out, and Send adds no Authorization header then. RequestAccessToken
        /// replaces it on sign-in and on renewal.
        /// </summary>
        public static string AccessToken { get; private set; }

        #region addresses

        /// <summary>
        /// The base address is built again on each call, so a change to either setting applies to
        /// the next request. Uri.ToString leaves a trailing slash after a bare host; TrimEnd
        /// removes it so that callers can append paths that start with '/'.
        /// </summary>
        public static string GetFrontendBaseUrl()
        {
            var builder = new UriBuilder(AppManager.Settings.SportidentCenterBaseUrl);
            if (AppManager.Settings.UseStagingEnvironment)
            {
                // Only the host changes; the scheme, port and path of the setting are kept.
                builder.Host = "staging." + builder.Host;
            }
            return builder.Uri.ToString().TrimEnd('/');
        }

        public static string GetRestBaseUrl()
        {
            // The REST API sits under /api on the same host, so GetApiHostName and
            // GetFrontendHostName give the same name.
            return GetFrontendBaseUrl() + "/api";
        }

        public static string GetFrontendHostName()
        {
            return new Uri(GetFrontendBaseUrl()).Host;
        }

        public static string GetApiHostName()
        {
            return new Uri(GetRestBaseUrl()).Host;
        }

        /// <summary>
        /// The Center gives its short results links on its own host.
        /// </summary>
        public static string GetShortUrlHostName()
        {
            return GetFrontendHostName();
        }

        public static string GetMonitorPunchesUrl()
        {
            return GetFrontendBaseUrl() + "/admin-classic/monitor";
        }

        #endregion

        #region sign-in and account

        /// <summary>
        /// Success shows in CurrentUser.SignedIn. Throws AppIsOutOfDateException when the Center
        /// asks for a newer app.
        /// </summary>
        public static void LoginWithCredentials(string username, string password)
        {
            // The OAuth password grant; RequestAccessToken sends it form-encoded.
            Login(new Dictionary<string, string> { { "grant_type", "password" }, { "username", username }, { "password", password } });
        }

        public static void LoginWithRefreshToken(string refreshToken)
        {
            // Resumes a session from a refresh token, such as the one that RequestAccessToken
            // stores in the settings.
            Login(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", refreshToken } });
        }

        /// <summary>
        /// Forgets the session here only; the stored refresh token is left to the caller.
        /// </summary>
        public static void Logout()
        {
            AccessToken = null;
            CurrentUser = new CenterUser(false, null);
        }

        /// <summary>
        /// Keeps the previous user when the account cannot be fetched.
        /// </summary>
        public static void RetrieveUserInformation()
        {
            // Send gives null on any HTTP or network failure, and FromJson gives null on malformed
            // JSON, so both cases end in the early return.
            var account = FromJson<AccountGetResponse>(Send(HttpMethod.Get, GetRestBaseUrl() + "/account"));
            if (account == null)
            {
                return;
            }
            // The SOAP punch upload signs its requests with the account's key.
            AppManager.Settings.SportidentCenterSoapApiKey = account.apiKey;
            // Replaces the placeholder user that Login set, which has no account, with one that
            // carries the account.
            CurrentUser = new CenterUser(true, account);
        }

        private static void Login(Dictionary<string, string> grant)
        {
            // Runs before any token request, so an outdated app is stopped even when the
            // credentials are valid. The exception leaves Login uncaught.
            ThrowIfAppIsOutOfDate();
            if (!RequestAccessToken(grant))
            {
                // A failed grant clears any earlier session, so a stale token and user are not
                // kept.
                Logout();
                return;
            }
            // Marks the user as signed in before the account is fetched. If that fetch fails,
            // RetrieveUserInformation keeps this user, which has no account.
            CurrentUser = new CenterUser(true, null);
            RetrieveUserInformation();
        }

        private static void ThrowIfAppIsOutOfDate()
        {
            // Sent without a token, since none exists yet at sign-in. When the list cannot be
            // fetched, versions is null and the check lets sign-in go on.
            var versions = FromJson<VersionsGetResponse>(Send(HttpMethod.Get, GetRestBaseUrl() + "/versions", authorize: false));
            var app = versions?.apps?.FirstOrDefault(a => a.appName == AppManager.PackageName);
            // All four conditions must hold for the exception: an app missing from the list, or a
            // version that cannot be parsed on either side, lets sign-in pass. Example: app 2.2.9
            // against a minimum of 2.3.0 throws. App 2.3 against a minimum of 2.3.0 also throws,
            // because Version gives the missing build the value -1, which is less than 0.
            if (app != null
                && Version.TryParse(app.minimumRequiredVersion, out var minimumVersion)
                && Version.TryParse(AppManager.VersionName, out var appVersion)
                && appVersion < minimumVersion)
            {
                throw new AppIsOutOfDateException();
            }
        }

        private static bool RequestAccessToken(Dictionary<string, string> grant)
        {
            // The token endpoint is on the frontend host, not under /api, and is called without a
            // bearer header.
            var response = FromJson<OAuthResponse>(Send(HttpMethod.Post, GetFrontendBaseUrl() + "/oauth/token",
                () => new FormUrlEncodedContent(grant), authorize: false));
            // A missing response, or one without access_token, counts as failure. The old
            // AccessToken is left in place for the caller to clear.
            if (string.IsNullOrEmpty(response?.access_token))
            {
                return false;
            }
            AccessToken = response.access_token;
            // When the response has no new refresh token, the stored one is kept for later
            // renewals.
            if (!string.IsNullOrEmpty(response.refresh_token))
            {
                AppManager.Settings.SportidentCenterOAuthRefreshToken = response.refresh_token;
            }
            return true;
        }

        #endregion

        #region user files

        public static FilePutResponse PutUserFile(int userId, string path, byte[] data)
        {
            // The body comes from a factory so that Send can build it again for a retry; each pass
            // disposes its request together with the content.
            return FromJson<FilePutResponse>(Send(HttpMethod.Put, UserUrl(userId, "files/" + EscapePath(path)), () => Binary(data, BINARY_CONTENT_TYPE)));
        }

        public static byte[] GetUserFile(int userId, string path)
        {
            // Gives the raw bytes, not JSON, or null when the file cannot be fetched.
            return Send(HttpMethod.Get, UserUrl(userId, "files/" + EscapePath(path)), accept: BINARY_CONTENT_TYPE);
        }

        #endregion

        public static class Event
        {
            public static EventGetResponseInfo CreateEvent(string name, DateTime startDate, DateTime endDate, string timezone)
            {
                return PostEvent(new EventPostRequest()
                {
                    name = name,
                    timezone = timezone,
                    startDate = ToCenterDate(startDate),
                    endDate = ToCenterDate(endDate),
                });
            }

            public static EventGetResponseInfo CreateEventAndLinkWithApp(EventRecord eventRecord)
            {
                // When the record has no time zone, the text of the device's local time zone is
                // sent instead.
                return PostEvent(new EventPostRequest()
                {
                    name = eventRecord.Name,
                    linkedWithApp = AppManager.Settings.AppFingerprint,
                    isPublic = eventRecord.EventSettings.IsPublic,
                    publishResults = eventRecord.EventSettings.PublishResults,
                    timezone = eventRecord.EventSettings.Timezone ?? TimeZoneInfo.Local.ToString(),
                    startDate = ToCenterDate(eventRecord.StartDate),
                    endDate = ToCenterDate(eventRecord.EndDate),
                    eventType = GetEventType(eventRecord),
                });
            }

            public static EventGetResponseInfo GetEvent(int centerEventId)
            {
                return FromJson<EventGetResponseInfo>(Send(HttpMethod.Get, EventUrl(centerEventId)));
            }

            public static EventGetResponseCompact[] GetEvents(int offset, int count)
            {
                return FromJson<EventGetResponseCompact[]>(Send(HttpMethod.Get, GetRestBaseUrl() + $"/events?offset={offset}&limit={count}"));
            }

            /// <summary>
            /// The Center's events that no app has linked yet, optionally only those created since
            /// the given time; the flag keeps only orienteering events and those of no set type.
            /// </summary>
            public static EventGetResponseInfo[] GetEventsNotLinkedWithApp(int offset, int count, bool onlyOrienteeringEvents, DateTime? createdSince = null)
            {
                // linkedWithApp=false is a server-side filter; the type filter below runs in the
                // app.
                string url = GetRestBaseUrl() + $"/events?offset={offset}&limit={count}&linkedWithApp=false";
                if (createdSince.HasValue)
                {
                    // Sent as a UTC round-trip timestamp and escaped for the query string.
                    url += "&createdSince=" + Uri.EscapeDataString(createdSince.Value.ToUniversalTime().ToString("o"));
                }
                var events = FromJson<EventGetResponseInfo[]>(Send(HttpMethod.Get, url));
                // The type filter runs after paging, so a page can hold fewer than count events. A
                // failed request stays null.
                return onlyOrienteeringEvents ? events?.Where(e => e.IsOfTypeOrienteeringOrUndefined).ToArray() : events;
            }

            /// <summary>
            /// Also links the event with this app, which is how an imported event is claimed.
            /// </summary>
            public static EventGetResponseInfo UpdateEvent(EventRecord eventRecord, bool updateCourses)
            {
                // Unlike creation, this sends the time zone as stored, null included. Of the
                // publication flags it sends only isPublic; UpdatePublicationSettings sends all
                // three.
                var request = new EventPutRequest()
                {
                    id = eventRecord.EventSettings.CenterEventId,
                    name = eventRecord.Name,
                    isPublic = eventRecord.EventSettings.IsPublic,
                    timezone = eventRecord.EventSettings.Timezone,
                    startDate = ToCenterDate(eventRecord.StartDate),
                    endDate = ToCenterDate(eventRecord.EndDate),
                    eventType = GetEventType(eventRecord),
                    linkedWithApp = AppManager.Settings.AppFingerprint,
                };
                // The id goes both in the body and in the path, and updateCourses is sent as the
                // lowercase text true or false.
                return FromJson<EventGetResponseInfo>(Send(HttpMethod.Put, EventUrl(request.id) + "?updateCourses=" + (updateCourses ? "true" : "false"), () => Json(request)));
            }

            public static EventGetResponseInfo UpdatePublicationSettings(EventRecord eventRecord)
            {
                var request = new PublicationSettingsPostRequest()
                {
                    isPublic = eventRecord.EventSettings.IsPublic,
                    publishResults = eventRecord.EventSettings.PublishResults,
                    publishCourses = eventRecord.EventSettings.PublishCourses,
                };
                return FromJson<EventGetResponseInfo>(Send(HttpMethod.Post, EventUrl(eventRecord.EventSettings.CenterEventId) + "/publication", () => Json(request)));
            }

            public static PublicationStatusGetResponse PostResults(EventRecord eventRecord, center.Results results)
            {
                // Serialized once, outside the factory, so a retry in Send reuses the same bytes.
                byte[] data = ToProtobuf(results);
                return FromJson<PublicationStatusGetResponse>(Send(HttpMethod.Post, EventUrl(eventRecord.EventSettings.CenterEventId) + "/results", () => Binary(data, PROTOBUF_CONTENT_TYPE)));
            }

            /// <summary>
            /// Metadata of the event's files whose path starts with the prefix, without content;
            /// null when the files are not accessible.
            /// </summary>
            public static EventFilesGetResponse[] GetPrivateFilesList(int eventId, string pathPrefix)
            {
                // The prefix is escaped as a whole, slashes included, because it is a query value.
                // Paths inside the route use EscapePath instead, which keeps the slashes.
                return FromJson<EventFilesGetResponse[]>(Send(HttpMethod.Get, EventUrl(eventId) + "/files?prefix=" + Uri.EscapeDataString(pathPrefix)));
            }

            public static EventFilesGetResponse GetPrivateFileWithMetadata(int eventId, string path)
            {
                return FromJson<EventFilesGetResponse>(Send(HttpMethod.Get, EventUrl(eventId) + "/files/" + EscapePath(path) + "?metadata=true"));
            }

            /// <summary>
            /// Null when the file no longer has this revision.
            /// </summary>
            public static byte[] GetPrivateFile(int eventId, string path, string revisionId)
            {
                // A null revision is sent as an empty value; the parameter is not dropped.
                return Send(HttpMethod.Get, EventUrl(eventId) + "/files/" + EscapePath(path) + "?revisionId=" + Uri.EscapeDataString(revisionId ?? string.Empty), accept: BINARY_CONTENT_TYPE);
            }

            private static EventGetResponseInfo PostEvent(EventPostRequest request)
            {
                return FromJson<EventGetResponseInfo>(Send(HttpMethod.Post, GetRestBaseUrl() + "/events", () => Json(request)));
            }

            private static string EventUrl(int centerEventId)
            {
                return GetRestBaseUrl() + "/events/" + centerEventId;
            }

            private static string GetEventType(EventRecord eventRecord)
            {
                // Every type other than Orienteering is sent as the other type.
                return eventRecord.Type == EventRecord.EventRecordType.Orienteering ? EventGetResponseInfo.EVENT_TYPE_ORIENTEERING : EventGetResponseInfo.EVENT_TYPE_OTHER;
            }

            /// <summary>
            /// The Center keeps dates as days, sent without a time zone offset.
            /// </summary>
            private static DateTime ToCenterDate(DateTime date)
            {
                // Example: a local time of 14:30 on some day becomes midnight of that same day,
                // with no conversion to UTC.
                return DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
            }
        }

        public static class CompetitorDatabases
        {
            public static CompetitorDatabaseGetResponse[] GetCompetitorDatabases(int userId)
            {
                return FromJson<CompetitorDatabaseGetResponse[]>(Send(HttpMethod.Get, UserUrl(userId, "competitor-databases")));
            }

            /// <summary>
            /// The whole database, or with modifiedSince only the competitors changed or deleted
            /// since then (Unix seconds on the wire).
            /// </summary>
            public static CompetitorDatabaseGetResponse GetCompetitorDatabase(int userId, Guid uuid, DateTime? modifiedSince = null)
            {
                // The Guid appears in the URL in its hyphenated 36-character form.
                string url = UserUrl(userId, "competitor-databases/" + uuid);
                if (modifiedSince.HasValue)
                {
                    // The time is first converted to UTC, and ToUniversalTime treats a Local or
                    // Unspecified value as local time. The UTC DateTimeOffset then has offset
                    // zero.
                    url += "?modifiedSince=" + new DateTimeOffset(modifiedSince.Value.ToUniversalTime()).ToUnixTimeSeconds();
                }
                // Errors from decoding the protobuf body are logged and turned into null, as the
                // other calls do.
                try
                {
                    // Asks for protobuf instead of JSON and wraps the decoded message in the
                    // response type.
                    var database = Send(HttpMethod.Get, url, accept: PROTOBUF_CONTENT_TYPE).ToObject<center.CompetitorDatabase>();
                    return database == null ? null : new CompetitorDatabaseGetResponse(database);
                }
                catch (Exception ex)
                {
                    Logger.Warn(TAG, nameof(GetCompetitorDatabase), ex);
                    return null;
                }
            }

            public static bool PostCompetitorDatabaseUpdate(int userId, center.CompetitorDatabase update)
            {
                byte[] data = ToProtobuf(update);
                // The database id in the URL comes from the update itself, converted from the
                // Center's byte form to a Guid.
                string url = UserUrl(userId, "competitor-databases/" + ByteHelper.CenterUuidToGuid(update.uuid));
                // Any successful status counts, even with an empty body, because
                // ReadAsByteArrayAsync gives an empty array, not null. The body itself is not
                // used.
                return Send(HttpMethod.Post, url, () => Binary(data, PROTOBUF_CONTENT_TYPE)) != null;
            }
        }

        #region transport

        /// <summary>
        /// Sends one request and gives the response body, or null on any failure. A 401 during a
        /// session renews the access token once with the stored refresh token and repeats the
        /// request.
        /// </summary>
        private static byte[] Send(HttpMethod method, string url, Func<HttpContent> content = null, string accept = JSON_CONTENT_TYPE, bool authorize = true)
        {
            try
            {
                // There are at most two passes: attempt 0, and attempt 1 only after a successful
                // token renewal. Every other path returns.
                for (int attempt = 0; ; attempt++)
                {
                    // Read again on each pass, so the retry uses the token that the renewal has
                    // just stored.
                    string accessToken = authorize ? AccessToken : null;
                    // The request and its content are disposed at the end of each pass, so a retry
                    // needs a fresh body from the factory.
                    using (var request = new HttpRequestMessage(method, url) { Content = content?.Invoke() })
                    {
                        request.Headers.Accept.ParseAdd(accept);
                        if (accessToken != null)
                        {
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        }
                        // Blocks on the asynchronous call. Timeouts and network errors throw and
                        // reach the catch below.
                        using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
                        {
                            // Renews the token only for authorized calls on the first attempt, so
                            // a second 401 is returned as a failure instead of looping. A failed
                            // renewal leaves AccessToken unchanged and falls through to the
                            // failure log.
                            if (response.StatusCode == HttpStatusCode.Unauthorized && accessToken != null && attempt == 0
                                && RequestAccessToken(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", AppManager.Settings.SportidentCenterOAuthRefreshToken } }))
                            {
                                continue;
                            }
                            if (!response.IsSuccessStatusCode)
                            {
                                // Logs only the method, path and status; the query and the body
                                // are left out.
                                Logger.Warn(TAG, nameof(Send), $"{method} {request.RequestUri.AbsolutePath}: HTTP {(int)response.StatusCode}");
                                return null;
                            }
                            return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Invalid URLs, network errors, timeouts and errors during renewal all end here,
                // and the caller only sees null.
                Logger.Warn(TAG, nameof(Send), ex);
                return null;
            }
        }

        private static string UserUrl(int userId, string route)
        {
            return GetRestBaseUrl() + "/users/" + userId + "/" + route;
        }

        /// <summary>
        /// Escapes each part of a file path and keeps its slashes.
        /// </summary>
        private static string EscapePath(string path)
        {
            // Example: "a b/c.txt" becomes "a%20b/c.txt". An empty path gives an empty string.
            return string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        }

        private static T FromJson<T>(byte[] data) where T : class
        {
            try
            {
                // Null input stays null, so callers can pass the result of Send straight in. A
                // body of JSON null also gives null.
                return data == null ? null : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
            }
            catch (Exception ex)
            {
                Logger.Warn(TAG, nameof(FromJson), ex);
                return null;
            }
        }

        private static HttpContent Json(object value)
        {
            return new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, JSON_CONTENT_TYPE);
        }

        private static HttpContent Binary(byte[] data, string contentType)
        {
            var content = new ByteArrayContent(data);
            // Sets the given media type as the Content-Type that the server sees.
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            return content;
        }

        private static byte[] ToProtobuf<T>(T message)
        {
            using (var memory = new MemoryStream())
            {
                // protobuf-net writes the message with no length prefix, so the bytes are the
                // message alone.
                Serializer.Serialize(memory, message);
                return memory.ToArray();
            }
        }

        #endregion
    }
}
