using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Assets.Scripts.NakamaDir
{
    /// <summary>Токен доступа itch.io и откуда он взят.</summary>
    public struct ItchToken
    {
        public string Token;
        public ItchTokenSource Source;

        /// <summary>
        /// default(ItchToken) has a null Token and is therefore invalid. All failure paths below
        /// return it.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Token);
    }

    /// <summary>
    /// Клиентская часть входа через itch.io: ключ из itch.io App, OAuth в браузере
    /// с приёмом редиректа на localhost, либо токен, вставленный вручную.
    /// </summary>
    public static class ItchAuth
    {
        /// <summary>Ключ, который itch.io App передаёт запущенной игре.</summary>
        private const string ItchAppKeyVariable = "ITCHIO_API_KEY";

        private const string AccessTokenParam = "access_token=";

        /// <summary>Токен из itch.io App; невалидный, если игра запущена не из него.</summary>
        public static ItchToken FromItchApp()
        {
            // An unset variable and a whitespace-only one both give an invalid token.
            string key = (Environment.GetEnvironmentVariable(ItchAppKeyVariable) ?? "").Trim();
            if (key.Length == 0)
                return default;
            return new ItchToken { Token = key, Source = ItchTokenSource.ItchApp };
        }

        /// <summary>Страница авторизации itch.io (настройка: стенд указывает её на свой сервер).</summary>
        public static string AuthorizeUrl = "https://itch.io/user/oauth";

        private const string CallbackPath = "/itch/callback/";

        /// <summary>Отмена через ct — OperationCanceledException.</summary>
        public static async Task<ItchToken> SignInWithBrowserAsync(string clientId, int redirectPort,
            Action<string> onStatus, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(clientId))
                throw new InvalidOperationException("itch.io client id is not set");
            // A positive redirectPort is used as given. Zero or negative picks a free port.
            int port = redirectPort > 0 ? redirectPort : LoopbackRedirect.FreePort();
            string redirect = $"http://127.0.0.1:{port}{CallbackPath}";
            // state приходит назад с токеном: чужой запрос на loopback-порт его не знает
            string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // itch.io puts access_token in the fragment. LoopbackRedirect turns it into a query on
            // a second request before this completes.
            Task<NameValueCollection> wait = LoopbackRedirect.WaitAsync(port, CallbackPath, "access_token", ct);
            UnityEngine.Application.OpenURL(AuthorizeUrl + "?client_id=" + Uri.EscapeDataString(clientId)
                + "&scope=profile&response_type=token&redirect_uri=" + Uri.EscapeDataString(redirect) + "&state=" + state);
            onStatus?.Invoke("Sign in on the itch.io page in your browser...");
            NameValueCollection answer = await wait;
            if (answer["error"] != null)
                throw new Exception("itch.io refused: " + answer["error"]);
            if (answer["state"] != state)
                throw new Exception("itch.io answered a different sign-in request");
            return new ItchToken { Token = answer["access_token"], Source = ItchTokenSource.Browser };
        }

        /// <summary>Открывает страницу itch.io, которая показывает токен для ручного ввода.</summary>
        public static void OpenManualAuthorizePage(string clientId)
        {
            if (string.IsNullOrWhiteSpace(clientId))
                throw new InvalidOperationException("itch.io client id is not set");
            // No redirect_uri is sent, so the token is shown on the itch.io page for manual
            // copying.
            UnityEngine.Application.OpenURL(AuthorizeUrl + "?client_id=" + Uri.EscapeDataString(clientId)
                + "&scope=profile&response_type=token");
        }

        /// <summary>
        /// Голый токен или целиком вставленный адрес редиректа (…#access_token=…&amp;…).
        /// </summary>
        public static ItchToken FromManualInput(string text)
        {
            string value = (text ?? "").Trim();
            if (value.Length == 0)
                return default;

            // For "...#access_token=ab%2Bc&state=x" this yields "ab+c".
            int at = value.IndexOf(AccessTokenParam, StringComparison.Ordinal);
            if (at >= 0)
            {
                int start = at + AccessTokenParam.Length;
                // The token ends at the next '&' or '#', or at the end of the text.
                int end = value.IndexOfAny(new[] { '&', '#' }, start);
                value = end >= 0 ? value.Substring(start, end - start) : value.Substring(start);
                value = Uri.UnescapeDataString(value).Trim();
            }
            else if (value.Contains("://"))
            {
                return default; // адрес без токена
            }

            // Whitespace anywhere, such as in a pasted sentence, rejects the whole input.
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c))
                    return default; // в токене пробелов не бывает
            }

            // Reached when the text ends right after "access_token=" or unescapes to blanks.
            if (value.Length == 0)
                return default;
            return new ItchToken { Token = value, Source = ItchTokenSource.Manual };
        }
    }
}
