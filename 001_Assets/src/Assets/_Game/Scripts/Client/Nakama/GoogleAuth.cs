using System;
using System.Threading;
using System.Threading.Tasks;

namespace Assets.Scripts.NakamaDir
{
    /// <summary>Итог входа через Google для MyNakamaManager.ConnectWithGoogleAsync.</summary>
    public struct GoogleSignIn
    {
        public string IdToken;
        public string AccessToken;
    }

    /// <summary>
    /// Вход через Google как у установленного приложения: браузер и приём
    /// редиректа на loopback-адрес.
    /// </summary>
    public static class GoogleAuth
    {
        /// <summary>Отмена через ct — OperationCanceledException.</summary>
        public static Task<GoogleSignIn> SignInWithBrowserAsync(string clientId, string clientSecret,
            Action<string> onStatus, CancellationToken ct) =>
            throw new NotImplementedException("Nakama backend stand-in, MyNakamaManager and sign-in: login and main menu work");
    }
}
