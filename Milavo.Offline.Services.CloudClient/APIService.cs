/*
 * Wraps a remote HTTP API for a local client. It logs in, refreshes tokens, reads account, course,
 * course-date, sync, usage and video data, and sends game, exam, task, completion and sync
 * records. Each method that takes a token first writes it as a Bearer Authorization header on the
 * shared HttpClient's DefaultRequestHeaders. That header then stays in place for every later
 * request on the same client, including LoginAsync, GetVideoAsync and RefreshTokenAsync, which
 * never set it themselves. On a first 401, a token-taking method finds the stored user by the old
 * token, calls RefreshTokenAsync, saves the new token pair through IUserRepository, and calls
 * itself once more with retried set to true. Every method logs a failure and rethrows the same
 * exception with its stack trace intact.
 */
using Milavo.Offline.Services.CloudClient.Converters;
using Milavo.Offline.Services.CloudClient.Models;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Services.Common.Repositories;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Milavo.Offline.Services.CloudClient
{
    /// <summary>
    /// Every request path is relative, such as "auth/login" or "local-app/syncs", so the injected
    /// HttpClient must have a BaseAddress before any method here runs. The class holds no per-call
    /// state of its own. Its only mutable state is the Authorization entry in the client's default
    /// headers, which each token-taking method replaces before sending.
    /// </summary>
    public class APIService : IAPIService
    {
        /// <summary>
        /// The methods change DefaultRequestHeaders on this instance, so the Authorization value
        /// lives as long as the client does and is shared by every caller that holds the same
        /// client.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly Microsoft.Extensions.Logging.ILogger<APIService> _logger;
        /// <summary>
        /// Used only on the 401 path. It finds the user whose stored token was just rejected and
        /// saves the refreshed pair. SaveChangesAsync is called with no entity, so the edits to the
        /// returned user reach storage only if the repository tracks the object it handed back.
        /// </summary>
        private readonly IUserRepository _userRepo;

        /// <summary>
        /// Each dependency is checked here so that a missing one fails at construction with
        /// ArgumentNullException, not later with a NullReferenceException inside a request.
        /// </summary>
        public APIService(HttpClient httpClient, Microsoft.Extensions.Logging.ILogger<APIService> logger, IUserRepository userRepo)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
        }

        /// <summary>
        /// Sends the credentials and returns the parsed LoginResponse. Nothing here touches the
        /// Authorization header, so any header left by an earlier call is sent too. There is no 401
        /// retry: any non-success status surfaces as HttpRequestException from
        /// EnsureSuccessStatusCode.
        /// </summary>
        public async Task<LoginResponse> LoginAsync(string username, string password)
        {
            _logger.LogInformation("Logging in to API.");

            try
            {
                // JsonSerializer.Serialize with no options keeps member names exactly as written,
                // so the body is {"username":…,"password":…,"client":"local-app"} in that member
                // order.
                var loginPayload = new
                {
                    username,
                    password,
					client = "local-app"
				};

                // The content is marked as application/json in UTF-8 explicitly, because
                // StringContent would otherwise label it text/plain.
                var content = new StringContent(JsonSerializer.Serialize(loginPayload), Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync("auth/login", content)
                                                .ConfigureAwait(false);

                // Any status outside 200–299 throws HttpRequestException here, which the first
                // catch logs and rethrows.
                response.EnsureSuccessStatusCode();

                // With no options, ReadFromJsonAsync uses the web defaults, which match property
                // names case-insensitively. A body of the literal null yields null even though the
                // declared return type is not nullable.
                return await response.Content.ReadFromJsonAsync<LoginResponse>().ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while logging in.");
                // A bare throw keeps the original exception and its stack trace for the caller;
                // the log entry is the only thing added.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while logging in.");
                throw;
            }
        }

        /// <summary>
        /// Takes no token and has no refresh path, so it works only if an earlier token-taking call
        /// has already left a valid Authorization header on the client. A 401 goes straight to
        /// EnsureSuccessStatusCode and throws.
        /// </summary>
        public async Task<VideoURL> GetVideoAsync(Guid uid)
        {
            try
            {
                // The Guid is written in its default 32-digit hyphenated form as the last path
                // segment.
                var response = await _httpClient.GetAsync($"local-app/video-url/{uid}")
                                                .ConfigureAwait(false);

                response.EnsureSuccessStatusCode();

                return await response.Content.ReadFromJsonAsync<VideoURL>().ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while logging in.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while logging in.");
                throw;
            }
        }

        /// <summary>
        /// Shows the pattern that every token-taking method below repeats: set the header, send,
        /// refresh and retry once on 401, then check the status and parse. The retried flag limits
        /// this to a single extra attempt. On the second call the 401 branch is skipped, and
        /// EnsureSuccessStatusCode decides the outcome.
        /// </summary>
        public async Task<List<SyncVideoResponse>> GetSyncVideoAsync(string token, Guid videoUID, bool retried = false)
        {
            _logger.LogInformation("Getting Video sync from API.");
            try
            {
                // A null or blank token leaves whatever Authorization header is already present
                // untouched, so the request goes out with the previous caller's token, or with
                // none.
                if (!string.IsNullOrWhiteSpace(token))
                {
                    // HttpHeaders.Add does not replace an existing value, so the old Authorization
                    // entry must be removed before the new one is added.
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // The request is sent with the header as it stands at this moment. Because the
                // header is shared, whatever is in DefaultRequestHeaders when the request starts
                // is what the server sees.
                var response = await _httpClient.GetAsync($"local-app/syncs/video/{videoUID}")
                                                .ConfigureAwait(false);

                // Only a 401 on the first attempt triggers a refresh. Any other failure status, or
                // a 401 on the retry, falls through to EnsureSuccessStatusCode below.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    // The user is looked up by the token that was just rejected. This works only
                    // while the repository still holds that exact token string for the user.
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        // The plain Exception is caught by the general catch at the end of this
                        // method, logged, and rethrown to the caller.
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    // RefreshTokenAsync throws on any non-success status, so that failure
                    // propagates from here. A null result comes only from a response body that
                    // deserializes to null.
                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        // The new pair is saved before the retry. The retry does not refresh
                        // again: a second 401 fails at its status check.
                        await _userRepo.SaveChangesAsync();

                        // The recursive call passes the new access token, so the header is
                        // replaced again before the retry. Its result is returned as this call's
                        // result.
                        return await GetSyncVideoAsync(responseRefresh.AccessToken, videoUID, true);
                    }

                    // Reached only when the refresh call succeeded but its body parsed to null.
                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();

                // Passing options replaces the web defaults, so case-insensitive matching is set
                // here again and DateTimeConverter is added for the date fields. A new options
                // instance is built on every call.
                var options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true, Converters = { new DateTimeConverter() } };
                // A JSON null body yields null even though the return type is a non-nullable List.
                return await response.Content.ReadFromJsonAsync<List<SyncVideoResponse>>(options).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while getting account.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while getting account.");
                throw;
            }
        }

        /// <summary>
        /// Called by every 401 path in this class. It can also be called directly. The refresh
        /// token goes in the query string and the request has no body. Because
        /// DefaultRequestHeaders is shared, the expired Authorization header is sent along as well.
        /// </summary>
        public async Task<LoginResponse?> RefreshTokenAsync(string refreshToken)
        {
            try
            {
                // EscapeDataString percent-encodes reserved characters, so a token such as a+b/c=
                // is sent as a%2Bb%2Fc%3D. A null token becomes the empty string, which sends
                // token= with nothing after it.
                var response = await _httpClient.PostAsync($"auth/refresh-token?token={Uri.EscapeDataString(refreshToken ?? string.Empty)}", null)
                                                .ConfigureAwait(false);

                // A failed refresh throws here. The calling method then logs the error again and
                // rethrows, so one failure can produce two log entries.
                response.EnsureSuccessStatusCode();

                // Parses the same LoginResponse shape as LoginAsync. The callers read AccessToken
                // and RefreshToken from it.
                return await response.Content.ReadFromJsonAsync<LoginResponse>().ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while logging in.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while logging in.");
                throw;
            }
        }

        /// <summary>
        /// Sends an HTTP DELETE for the given unit and reads no response body, so success means
        /// only a 2xx status.
        /// </summary>
        public async Task DeleteSyncs(string token, int unit, bool retried = false)
        {
            _logger.LogInformation("Getting Syncs from API.");
            try
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // The int unit is written straight into the query string, so unit 42 gives
                // local-app/syncs?unit=42.
                var response = await _httpClient.DeleteAsync($"local-app/syncs?unit={unit}")
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        // The new pair is saved before the retry, so the stored token matches the
                        // header the retry will send. If the retry gets another 401, the next
                        // call's lookup by token still finds this user.
                        await _userRepo.SaveChangesAsync();

                        // The return after the retry matters. Without it, execution would fall
                        // through to EnsureSuccessStatusCode on the original 401 response and
                        // throw even when the retry succeeded.
                        await DeleteSyncs(responseRefresh.AccessToken, unit, true);
                        return;
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while getting account.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while getting account.");
                throw;
            }
        }

        /// <summary>
        /// Sends one game event and reads no body. The server endpoint takes a list, so the single
        /// item is wrapped before sending.
        /// </summary>
        public async Task PostUserGames(string token, Common.GameEventToCloud data, bool retried = false)
        {
            _logger.LogInformation("Posting User Games to API.");
            try
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // The collection expression [data] builds a one-element list, so the body is a
                // JSON array with exactly one object. JsonContent serializes it with the
                // System.Net.Http.Json defaults.
                var response = await _httpClient.PostAsync($"local-app/user-games", JsonContent.Create<List<Common.GameEventToCloud>>([data]))
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        // The retry gets the same data object, and a fresh JsonContent is created
                        // inside it, so no request content is reused between the two attempts.
                        await PostUserGames(responseRefresh.AccessToken, data, true);
                        return;
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while posting game");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while posting game");
                throw;
            }
        }

        /// <summary>
        /// Same send-and-retry flow as PostUserGames, but for one exam record wrapped in a
        /// one-element list.
        /// </summary>
        public async Task PostUserExams(string token, Shared.Communication.DTO.Exams.UserExamFromLocalApp data, bool retried = false)
        {
            _logger.LogInformation("Posting User Exams to API.");
            try
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // The shared DTO is serialized as a one-element JSON array, matching the list
                // shape the endpoint takes.
                var response = await _httpClient.PostAsync($"local-app/user-exams", JsonContent.Create<List<Shared.Communication.DTO.Exams.UserExamFromLocalApp>>([data]))
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        // As in the other void methods, the return after this awaited retry stops
                        // the original 401 response from reaching EnsureSuccessStatusCode.
                        await PostUserExams(responseRefresh.AccessToken, data, true);
                        return;
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while posting exam");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while posting exam");
                throw;
            }
        }
        /// <summary>
        /// Sends everything through the URL, with a null request body. The unit and user become
        /// path segments and the value becomes a query parameter.
        /// </summary>
        public async Task PostCompleted(string token, Shared.Communication.DTO.Exams.CompletedCommand data, bool retried = false)
        {
            _logger.LogInformation("Posting Completed to API.");
            try
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // The unit and user are inserted without escaping, and the value's text is
                // lower-cased, so a value that prints as True is sent as value=true.
                var response = await _httpClient.PostAsync($"local-app/completed/{data.Unit}/{data.User}?value={data.Value.ToString().ToLower()}", null)
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        // The retry reuses the same CompletedCommand, so the URL is rebuilt from
                        // the same unit, user and value.
                        await PostCompleted(responseRefresh.AccessToken, data, true);
                        return;
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while posting completed");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while posting completed");
                throw;
            }
        }

        /// <summary>
        /// Reads usage data for one course and parses it with the same converter setup as the sync
        /// reads.
        /// </summary>
        public async Task<UsagesResponse> GetUsages(string token, int courseID, bool retried = false)
        {
            // Debug.WriteLine is compiled only into builds that define DEBUG. It prints at most
            // the last 10 characters of the token: a 25-character token prints characters 16 to
            // 25, a shorter token prints in full, and a null or empty one prints "null".
            System.Diagnostics.Debug.WriteLine($"GetUsages - Token: {(string.IsNullOrEmpty(token) ? "null" : token.Length >= 10 ? token.Substring(token.Length - 10) : token)}");
            _logger.LogInformation("Getting Usages from API.");
            try
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // courseID is written as a path segment, so course 7 requests local-app/usage/7.
                var response = await _httpClient.GetAsync($"local-app/usage/{courseID}")
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        // The retried result is returned directly, so the caller receives the
                        // second response's parsed UsagesResponse.
                        return await GetUsages(responseRefresh.AccessToken, courseID, true);
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();

                // Like the sync methods, parsing depends on DateTimeConverter for date fields and
                // on case-insensitive matching, because passing options replaces the web defaults.
                var options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true, Converters = { new DateTimeConverter() } };
                return await response.Content.ReadFromJsonAsync<UsagesResponse>(options).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while getting account.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while getting account.");
                throw;
            }
        }

        /// <summary>
        /// Sends one task record as a one-element list and reads no body. The refresh flow is the
        /// same as in the other post methods.
        /// </summary>
        public async Task PostUserTask(string token, UserTaskFromLocalApp data, bool retried = false)
        {
            _logger.LogInformation("Posting User Task to API.");
            try
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // The single item is wrapped with [data] so the endpoint gets a JSON array, as
                // with games and exams.
                var response = await _httpClient.PostAsync($"local-app/user-task", JsonContent.Create<List<UserTaskFromLocalApp>>([data]))
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        // The return after the retry keeps the 401 response from reaching the
                        // status check below.
                        await PostUserTask(responseRefresh.AccessToken, data, true);
                        return;
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while posting user task");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while posting user task");
                throw;
            }
        }

        /// <summary>
        /// Sends a POST with no body to the same path that DeleteSyncs sends DELETE to. Only the
        /// unit query value and the HTTP method tell the two apart.
        /// </summary>
        public async Task PostSyncs(string token, int unit, bool retried = false)
        {
            _logger.LogInformation("Getting Syncs from API.");
            try
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // A null content argument sends a request with no body, so unit 3 goes out as a
                // bare POST to local-app/syncs?unit=3.
                var response = await _httpClient.PostAsync($"local-app/syncs?unit={unit}", null)
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        await PostSyncs(responseRefresh.AccessToken, unit, true);
                        return;
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while getting account.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while getting account.");
                throw;
            }
        }

        /// <summary>
        /// The token is optional here. With the default null, the header is left as it is, and a
        /// 401 looks up the user by a null token.
        /// </summary>
        public async Task<AccountResponse?> GetAccountAsync(string? token = null, bool retried = false)
        {
            _logger.LogInformation("Getting account from API.");
            // This prints the same masked token text as the other debug lines: the last 10
            // characters, the whole token if shorter, or "null".
            System.Diagnostics.Debug.WriteLine($"GetAccountAsync - Token: {(string.IsNullOrEmpty(token) ? "null" : token.Length >= 10 ? token.Substring(token.Length - 10) : token)}");
            try
			{
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // The identity endpoint returns the account of whichever token is in the header,
                // so the result depends on the last token written to the shared client.
                var response = await _httpClient.GetAsync("local-app/identity")
												.ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        // The retry passes the refreshed token explicitly, so the second attempt
                        // always replaces the header even if the first call received null.
                        return await GetAccountAsync(responseRefresh.AccessToken, true);
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();

				// This is the only method that parses with CustomJsonConverter rather than
				// DateTimeConverter. Any conversion that AccountResponse needs comes from that
				// converter plus case-insensitive matching.
				var options = new JsonSerializerOptions() { Converters = { new CustomJsonConverter() }, PropertyNameCaseInsensitive = true };

				return await response.Content.ReadFromJsonAsync<AccountResponse>(options).ConfigureAwait(false);
			}
			catch (HttpRequestException ex)
			{
				_logger.LogError(ex, "HTTP request error while getting account.");
				throw;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Unexpected error while getting account.");
				throw;
			}
		}

        /// <summary>
        /// Fetches dates for several courses in one request, with the ids passed as a
        /// comma-separated query value.
        /// </summary>
        public async Task<List<CourseDatesResponse>?> GetCourseDatesAsync(string token, int[] ids, bool retried = false)
        {
            _logger.LogInformation("Getting course dates from API.");
            System.Diagnostics.Debug.WriteLine($"GetCourseDatesAsync - Token: {(string.IsNullOrEmpty(token) ? "null" : token.Length >= 10 ? token.Substring(token.Length - 10) : token)}");
            try
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // string.Join writes the ids in array order, so [3, 7, 12] gives ids=3,7,12, and
                // an empty array sends ids= with nothing after it.
                var response = await _httpClient.GetAsync($"local-app/courses/dates?ids={string.Join(",", ids)}")
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        // The retry reuses the same ids array, so both attempts request the same
                        // query string.
                        return await GetCourseDatesAsync(responseRefresh.AccessToken, ids, true);
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();

                // Dates in the response are read through DateTimeConverter. Names are matched
                // case-insensitively because the explicit options replace the web defaults.
                var options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true, Converters = { new DateTimeConverter() } };
                return await response.Content.ReadFromJsonAsync<List<CourseDatesResponse>>(options).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while getting account.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while getting account.");
                throw;
            }
        }

        /// <summary>
        /// Reads the full sync state for the user behind the token. The request has no query or
        /// path arguments, so the token alone decides what is returned.
        /// </summary>
        public async Task<SyncResponse?> GetSyncsAsync(string token, bool retried = false)
        {
            _logger.LogInformation("Getting Syncs from API.");
            System.Diagnostics.Debug.WriteLine($"GetSyncsAsync - Token: {(string.IsNullOrEmpty(token) ? "null" : token.Length >= 10 ? token.Substring(token.Length - 10) : token)}");
            try
            {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

                // Uses the same path as PostSyncs and DeleteSyncs, but with GET and no unit
                // parameter.
                var response = await _httpClient.GetAsync("local-app/syncs")
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        // Both the token and the retried flag are passed, so the recursive call
                        // sets the new header and cannot refresh again.
                        return await GetSyncsAsync(responseRefresh.AccessToken, true);
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();

                // Parsed the same way as GetSyncVideoAsync and GetUsages, with DateTimeConverter
                // and case-insensitive names.
                var options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true, Converters = { new DateTimeConverter() } };
                return await response.Content.ReadFromJsonAsync<SyncResponse>(options).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP request error while getting account.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while getting account.");
                throw;
            }
        }

        /// <summary>
        /// Works like GetCourseDatesAsync but calls the courses2 endpoint and returns a list of
        /// CoursesResponse items.
        /// </summary>
        public async Task<List<CoursesResponse>?> GetCoursesAsync(string token, int[] ids, bool retried = false)
        {
			_logger.LogInformation("Getting courses from API.");
            System.Diagnostics.Debug.WriteLine($"GetCoursesAsync - Token: {(string.IsNullOrEmpty(token) ? "null" : token.Length >= 10 ? token.Substring(token.Length - 10) : token)}");
            try
			{
                if (!string.IsNullOrWhiteSpace(token))
                {
                    if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
                    {
                        _httpClient.DefaultRequestHeaders.Remove("Authorization");
                    }

                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }

				// The ids are joined with commas, so [1, 2] requests local-app/courses2?ids=1,2.
				// An empty array sends an empty ids value.
				var response = await _httpClient.GetAsync($"local-app/courses2?ids={string.Join(",", ids)}")
                                                .ConfigureAwait(false);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    var user = await _userRepo.GetUserByTokenAsync(token);

                    if (user == null || string.IsNullOrWhiteSpace(user.RefreshToken))
                    {
                        throw new Exception("Unable to get refresh token: no user");
                    }

                    var responseRefresh = await RefreshTokenAsync(user.RefreshToken);

                    if (responseRefresh is not null)
                    {
                        user.Token = responseRefresh.AccessToken;
                        user.RefreshToken = responseRefresh.RefreshToken;
                        await _userRepo.SaveChangesAsync();

                        // The same ids array is passed to the retry. The caller receives the
                        // retry's parsed list, or the exception it throws.
                        return await GetCoursesAsync(responseRefresh.AccessToken, ids, true);
                    }

                    throw new Exception("Unable to get refresh token");
                }

                response.EnsureSuccessStatusCode();

				// The same options are built for every call, adding DateTimeConverter and
				// case-insensitive matching, so the course list parses the same way as the other
				// date-bearing responses.
				var options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true, Converters = { new DateTimeConverter() } };

				return await response.Content.ReadFromJsonAsync<List<CoursesResponse>>(options).ConfigureAwait(false);
			}
			catch (HttpRequestException ex)
			{
				_logger.LogError(ex, "HTTP request error while getting account.");
				throw;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Unexpected error while getting account.");
				throw;
			}
		}
    }
}
