using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sign.Models.FSMOnline;
using Xamarin.Essentials;

namespace Sign.Services
{
    /// <summary>
    /// The office software's API.
    /// </summary>
    public static class FSMOnline
    {
        public enum Methods
        {
            GET,
            POST
        }

        static readonly HttpClient client = new HttpClient();

        static string BaseUrl => ServerUrl(Preferences.Get("useStagingService", false)
            ? "https://api.signpad.example/staging/v1/"
            : "https://api.signpad.example/v1/");

        /// <summary>
        /// The address as given, or on the server that SIGN_SERVER_URL names, keeping the path.
        /// </summary>
        public static string ServerUrl(string url)
        {
            var server = Environment.GetEnvironmentVariable("SIGN_SERVER_URL");
            if (string.IsNullOrEmpty(server))
                return url;
            return server.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        /// <summary>
        /// Sends body as JSON, or a byte array as PNG; the answer as T, or null when no answer
        /// came.
        /// </summary>
        public static async Task<T> Request<T>(Methods method, string path, object body = null)
        {
            try
            {
                var request = new HttpRequestMessage(method == Methods.POST ? HttpMethod.Post : HttpMethod.Get, BaseUrl + path);
                // In a student process the student's token stands for the pad's login.
                var token = Preferences.Get("studentToken", "");
                if (token.Length == 0)
                    token = Preferences.Get("token", "");
                if (token.Length > 0)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body is byte[] png)
                {
                    request.Content = new ByteArrayContent(png);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                }
                else if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                using (var response = await client.SendAsync(request))
                {
                    var text = await response.Content.ReadAsStringAsync();
                    LoggingService.Log("FSMOnline.Request: " + method + " " + path + " " + (int)response.StatusCode);
                    return JsonConvert.DeserializeObject<T>(text);
                }
            }
            catch (Exception ex)
            {
                LoggingService.Log("FSMOnline.Request: " + method + " " + path + " Exception: " + ex.Message);
                return default(T);
            }
        }

        /// <summary>
        /// Stores the login of a successful answer; else the message to show.
        /// </summary>
        public static string processAuthResponse(string user, AuthResponse response)
        {
            if (response == null)
                return "Keine Verbindung zum Server. Bitte Internetverbindung prüfen.";
            if (!string.IsNullOrEmpty(response.ErrorMessage) || string.IsNullOrEmpty(response.Token))
                return string.IsNullOrEmpty(response.ErrorMessage) ? "Unbekannter Fehler" : response.ErrorMessage;

            Preferences.Set("token", response.Token);
            Preferences.Set("tokenExpiresAt", response.ExpiresAt);
            Preferences.Set("customerId", response.CustomerId);
            Preferences.Set("clientId", response.ClientId);
            Preferences.Set("username", user);
            return null;
        }
    }
}
