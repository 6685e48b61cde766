// Stands in for Unity Gaming Services Core and Authentication: a sign-in service whose accounts live in the backend stand-in (POST /auth/*).
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace Unity.Services.Core
{
    /// <summary>Starts the services.</summary>
    public static class UnityServices
    {
        /// <summary>Completes at once; the sign-in starts signed out, with the session token kept by an earlier start.</summary>
        public static Task InitializeAsync()
        {
            Unity.Services.Authentication.AuthenticationService.Instance.Start();
            return Task.CompletedTask;
        }
    }

    /// <summary>A service call that failed.</summary>
    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}

namespace Unity.Services.Authentication
{
    using Unity.Services.Core;

    /// <summary>Options of anonymous sign-in.</summary>
    public class SignInOptions
    {
        /// <summary>Whether a new player may be created when no session token is kept.</summary>
        public bool CreateAccount { get; set; } = true;
    }

    /// <summary>A sign-in that the service refused.</summary>
    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message, Exception innerException = null)
            : base(errorCode, message, innerException)
        {
        }
    }

    /// <summary>The signed-in player; sign-in calls POST to https://firststrike.example/auth/* through the host map.</summary>
    public sealed class AuthenticationService
    {
        private const string BaseUrl = "https://firststrike.example/auth/";
        private static readonly HttpClient Client = new HttpClient();

        private AuthenticationService()
        {
        }

        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public bool IsSignedIn => !string.IsNullOrEmpty(AccessToken);
        public bool SessionTokenExists => !string.IsNullOrEmpty(SessionToken);
        public string AccessToken { get; private set; }
        public string PlayerId { get; private set; }
        public string SessionToken { get; private set; }

        /// <summary>Creates an account and signs it in.</summary>
        public Task SignUpWithUsernamePasswordAsync(string username, string password)
        {
            return SignIn("signup", new Credentials { Username = username, Password = password });
        }

        /// <summary>Signs in an existing account.</summary>
        public Task SignInWithUsernamePasswordAsync(string username, string password)
        {
            return SignIn("signin", new Credentials { Username = username, Password = password });
        }

        /// <summary>Resumes the kept session; without one it fails unless options allow a new player.</summary>
        public Task SignInAnonymouslyAsync(SignInOptions options = null)
        {
            if (!SessionTokenExists && options != null && !options.CreateAccount)
            {
                return Task.FromException(new AuthenticationException(0, "No session token is available."));
            }

            return SignIn("session", new Credentials { SessionToken = SessionToken });
        }

        /// <summary>Changes the signed-in player's password.</summary>
        public async Task UpdatePasswordAsync(string currentPassword, string newPassword)
        {
            await Post("update-password", new Credentials { Password = currentPassword, NewPassword = newPassword });
        }

        /// <summary>Ends the session; the session token stays unless clearCredentials is set.</summary>
        public void SignOut(bool clearCredentials = false)
        {
            AccessToken = null;
            PlayerId = null;
            if (clearCredentials)
            {
                KeepSessionToken(null);
            }
        }

        /// <summary>
        /// The session token is kept between starts as Unity keeps it in the player's preferences:
        /// in a file under LocalApplicationData (XDG_DATA_HOME on Linux).
        /// </summary>
        private static string SessionTokenFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "unity3d", "SessionToken");

        /// <summary>A start of the services: signed out, with the kept session token.</summary>
        internal void Start()
        {
            AccessToken = null;
            PlayerId = null;
            SessionToken = File.Exists(SessionTokenFile) ? File.ReadAllText(SessionTokenFile).Trim() : null;
        }

        private void KeepSessionToken(string token)
        {
            SessionToken = token;
            if (string.IsNullOrEmpty(token))
            {
                File.Delete(SessionTokenFile);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(SessionTokenFile));
            File.WriteAllText(SessionTokenFile, token);
        }

        private async Task SignIn(string path, Credentials credentials)
        {
            Session session = await Post(path, credentials);
            AccessToken = session.AccessToken;
            PlayerId = session.PlayerId;
            KeepSessionToken(session.SessionToken);
        }

        private async Task<Session> Post(string path, Credentials credentials)
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, HostMap.Apply(BaseUrl + path))
            {
                Content = new StringContent(JsonSerializer.Serialize(credentials), Encoding.UTF8, "application/json"),
            };
            if (IsSignedIn)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
            }

            HttpResponseMessage response;
            try
            {
                response = await Client.SendAsync(request);
            }
            catch (HttpRequestException exception)
            {
                throw new RequestFailedException(0, "Unable to reach the authentication service.", exception);
            }

            using (response)
            {
                string body = await response.Content.ReadAsStringAsync();
                Session session = string.IsNullOrWhiteSpace(body) ? new Session() : ReadSession(body);
                if (!response.IsSuccessStatusCode)
                {
                    throw new AuthenticationException((int)response.StatusCode, session.Error ?? $"HTTP {(int)response.StatusCode}");
                }

                return session;
            }
        }

        private static Session ReadSession(string body)
        {
            try
            {
                return JsonSerializer.Deserialize<Session>(body) ?? new Session();
            }
            catch (JsonException exception)
            {
                throw new RequestFailedException(0, "The authentication service sent invalid JSON.", exception);
            }
        }

        private sealed class Credentials
        {
            [JsonPropertyName("username"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string Username { get; set; }

            [JsonPropertyName("password"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string Password { get; set; }

            [JsonPropertyName("newPassword"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string NewPassword { get; set; }

            [JsonPropertyName("sessionToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string SessionToken { get; set; }
        }

        private sealed class Session
        {
            [JsonPropertyName("playerId")]
            public string PlayerId { get; set; }

            [JsonPropertyName("accessToken")]
            public string AccessToken { get; set; }

            [JsonPropertyName("sessionToken")]
            public string SessionToken { get; set; }

            [JsonPropertyName("error")]
            public string Error { get; set; }
        }
    }
}
