using System;
using System.Threading;
using System.Threading.Tasks;

namespace Assets.Scripts.NakamaDir
{
    /// <summary>Токен доступа itch.io и откуда он взят.</summary>
    public struct ItchToken
    {
        public string Token;
        public ItchTokenSource Source;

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
            string key = (Environment.GetEnvironmentVariable(ItchAppKeyVariable) ?? "").Trim();
            if (key.Length == 0)
                return default;
            return new ItchToken { Token = key, Source = ItchTokenSource.ItchApp };
        }

        /// <summary>Отмена через ct — OperationCanceledException.</summary>
        public static Task<ItchToken> SignInWithBrowserAsync(string clientId, int redirectPort,
            Action<string> onStatus, CancellationToken ct) =>
            throw new NotImplementedException("Nakama backend stand-in, MyNakamaManager and sign-in: login and main menu work");

        /// <summary>Открывает страницу itch.io, которая показывает токен для ручного ввода.</summary>
        public static void OpenManualAuthorizePage(string clientId) =>
            throw new NotImplementedException("Nakama backend stand-in, MyNakamaManager and sign-in: login and main menu work");

        /// <summary>
        /// Голый токен или целиком вставленный адрес редиректа (…#access_token=…&amp;…).
        /// </summary>
        public static ItchToken FromManualInput(string text)
        {
            string value = (text ?? "").Trim();
            if (value.Length == 0)
                return default;

            int at = value.IndexOf(AccessTokenParam, StringComparison.Ordinal);
            if (at >= 0)
            {
                int start = at + AccessTokenParam.Length;
                int end = value.IndexOfAny(new[] { '&', '#' }, start);
                value = end >= 0 ? value.Substring(start, end - start) : value.Substring(start);
                value = Uri.UnescapeDataString(value).Trim();
            }
            else if (value.Contains("://"))
            {
                return default; // адрес без токена
            }

            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c))
                    return default; // в токене пробелов не бывает
            }

            if (value.Length == 0)
                return default;
            return new ItchToken { Token = value, Source = ItchTokenSource.Manual };
        }
    }
}
