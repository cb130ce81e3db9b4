using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Assets.Scripts.NakamaDir
{
    /// <summary>Итог входа через Google для MyNakamaManager.ConnectWithGoogleAsync.</summary>
    public struct GoogleSignIn
    {
        public string IdToken;
    }

    /// <summary>
    /// Вход через Google как у установленного приложения: браузер, приём
    /// редиректа с кодом на loopback-адрес, обмен кода на токены (PKCE).
    /// </summary>
    public static class GoogleAuth
    {
        /// <summary>Адреса Google (настройки: стенд указывает их на свой сервер).</summary>
        public static string AuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        public static string TokenUrl = "https://oauth2.googleapis.com/token";

        [Serializable]
        private class TokenResponse
        {
            public string id_token = "";
            public string error = "";
        }

        /// <summary>Отмена через ct — OperationCanceledException.</summary>
        public static async Task<GoogleSignIn> SignInWithBrowserAsync(string clientId, string clientSecret,
            Action<string> onStatus, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(clientId))
                throw new InvalidOperationException("Google client id is not set");
            // Built once, because the authorize page and the token exchange must get the identical
            // redirect URI.
            int port = LoopbackRedirect.FreePort();
            string redirect = $"http://127.0.0.1:{port}/";
            // PKCE: 32 random bytes encode to a 43-character verifier. The challenge is the
            // base64url SHA-256 of its ASCII bytes, also 43 characters.
            string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            string challenge = Base64Url(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));
            string state = Base64Url(RandomNumberGenerator.GetBytes(16));

            // Started before the browser opens, so the listener is already bound when the redirect
            // arrives.
            Task<NameValueCollection> wait = LoopbackRedirect.WaitAsync(port, "/", "code", ct);
            Application.OpenURL(AuthorizeUrl + "?client_id=" + Uri.EscapeDataString(clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&response_type=code&scope=" + Uri.EscapeDataString("openid email profile")
                + "&code_challenge=" + challenge + "&code_challenge_method=S256&state=" + state);
            onStatus?.Invoke("Sign in with Google in your browser...");
            NameValueCollection answer = await wait;
            if (answer["error"] != null)
                throw new Exception("Google refused: " + answer["error"]);
            // A redirect with another state value did not come from this request, so its code is
            // not exchanged.
            if (answer["state"] != state)
                throw new Exception("Google answered a different sign-in request");

            onStatus?.Invoke("Finishing Google sign-in...");
            using var http = new HttpClient();
            HttpResponseMessage reply = await http.PostAsync(TokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "code", answer["code"] },
                { "client_id", clientId },
                { "client_secret", clientSecret ?? "" },
                { "redirect_uri", redirect },
                { "grant_type", "authorization_code" },
                { "code_verifier", verifier },
            }), ct);
            TokenResponse tokens = JsonUtility.FromJson<TokenResponse>(await reply.Content.ReadAsStringAsync());
            // This throws on a non-success status or a missing id_token. The message prefers
            // Google's error field and falls back to the HTTP status.
            if (!reply.IsSuccessStatusCode || tokens == null || string.IsNullOrEmpty(tokens.id_token))
                throw new Exception("Google token exchange failed: " + (string.IsNullOrEmpty(tokens?.error) ? reply.StatusCode.ToString() : tokens.error));
            return new GoogleSignIn { IdToken = tokens.id_token };
        }

        /// <summary>
        /// Base64url without padding, as PKCE requires: '+' becomes '-', '/' becomes '_', and
        /// trailing '=' is dropped.
        /// </summary>
        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
