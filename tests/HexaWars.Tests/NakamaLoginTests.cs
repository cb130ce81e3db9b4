using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Assets.Scripts.NakamaDir;
using HexaWars.NakamaServer;
using HexaWars.Player;
using Nakama;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace HexaWars.Tests
{
    // The login panel and the main menu of a client started as the player does, on the Nakama stand-in.
    public class NakamaLoginTests : IDisposable
    {
        private readonly NakamaStandIn server = NakamaStandIn.Start();
        private readonly string profile = Path.Combine(Path.GetTempPath(), "hexawars-tests", Path.GetRandomFileName());

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Each call restarts the engine through StartClient and returns a fresh console. An empty
        /// googleClientId is the case in which the Google button stays hidden.
        /// </summary>
        private GameConsole Start(string googleClientId = "") => StartTests.StartClient(options: new PlayerOptions
        {
            ProfileDir = profile, NakamaHost = server.Host, NakamaPort = server.Port, GoogleClientId = googleClientId,
        });

        private static bool Shown(string name) => GameConsole.Find(name) is VisualElement e && GameConsole.IsShown(e);
        private static string Text(string name) => ((TextElement)GameConsole.Find(name)).text;
        /// <summary>
        /// Waits for a non-empty credits label as well as the shown panel, so the test goes on only
        /// once account data has reached the menu.
        /// </summary>
        private static bool MainMenuUp() => MapTests.RunUntil(() => Shown("MainMenuPanel") && Text("MainMenuCreditsLabel") != "");

        [Fact]
        public void PastedToken_SignsIn_MainMenuShowsTheAccount_AndSignOutReturnsToLogin()
        {
            GameConsole console = Start();
            console.Execute("click ManualTokenToggleButton");
            // Signing in with an empty field does not leave the login panel; it only sets the
            // prompt checked next.
            console.Execute("click ManualTokenSignInButton");
            Assert.Equal("Paste the token itch.io gave you", Text("LoginStatusLabel"));

            // A whole callback address is pasted here, and the token is taken from its
            // access_token parameter after '#', as the ManualInput theory also checks.
            console.Execute("type ManualTokenField https://hexawars.example/itch/callback#access_token=tok-42&token_type=bearer");
            console.Execute("click ManualTokenSignInButton");
            Assert.True(MainMenuUp());
            Assert.StartsWith("Commander itch_", Text("MainMenuPlayerLabel"));
            Assert.Equal("1 000 cr", Text("MainMenuCreditsLabel"));
            Assert.StartsWith("Hangar 10 / 12", Text("MainMenuGarageLabel"));
            // The record is polled on its own, since MainMenuUp only waited for the credits label.
            Assert.True(MapTests.RunUntil(() => Text("MainMenuRecordLabel") == "No battles yet"));

            console.Execute("click SignOutButton");
            Assert.True(MapTests.RunUntil(() => Shown("LoginPanel")));
            Assert.Null(MyNakamaManager.Instance.Session);
        }

        [Fact]
        public void SavedSession_SignsInAtTheNextStart_AndForgetRemovesIt()
        {
            GameConsole console = Start();
            console.Execute("click ManualTokenToggleButton");
            console.Execute("type ManualTokenField tok-7");
            console.Execute("click ManualTokenSignInButton");
            Assert.True(MainMenuUp());
            string user = MyNakamaManager.Instance.Session.UserId;

            // A second start on the same profile signs in with no input, from the saved session,
            // as the same user.
            console = Start();
            Assert.True(MainMenuUp());
            Assert.Equal(user, MyNakamaManager.Instance.Session.UserId);

            // Waiting with RunUntil rather than blocking keeps the client's frames running until
            // the stop completes.
            var down = System.Threading.Tasks.Task.Run(server.Stop);   // the backend goes down while the client runs
            Assert.True(MapTests.RunUntil(() => down.IsCompleted));    // (its socket is closed on the client's frames)
            // With the backend gone, the saved session cannot be used at this start, so the login
            // panel reports it as expired and offers ForgetSessionButton.
            console = Start();
            Assert.True(MapTests.RunUntil(() => Text("LoginStatusLabel").StartsWith("Your saved sign-in has expired")));
            console.Execute("click ForgetSessionButton");
            Assert.Equal("Saved sign-in removed.", Text("LoginStatusLabel"));
            Assert.False(MyNakamaManager.Instance.HasSavedSession);
            Assert.False(Shown("ForgetSessionButton"));
        }

        [Fact]
        public void ItchAppKey_SignsInAtStart()
        {
            // The key is set before Start so the client finds it at startup. The finally clears it
            // so later tests in this process do not sign in the same way.
            Environment.SetEnvironmentVariable("ITCHIO_API_KEY", "app-key-1");
            try
            {
                Start();
                Assert.True(MainMenuUp());
            }
            finally { Environment.SetEnvironmentVariable("ITCHIO_API_KEY", null); }
        }

        [Fact]
        public void ItchBrowser_TakesTheRedirectOnTheLoopbackPort_AndASecondClickCancels()
        {
            GameConsole console = Start();
            // Port 0 lets the operating system pick a free loopback port, which the redirect_uri
            // of the opened address then carries.
            MyNakamaManager.Instance.itchRedirectPort = 0;
            string opened = null;
            Action<string> onOpen = url => opened = url;
            // Captures the address the client would open in a browser, so the test can follow it
            // itself.
            Application.UrlOpened += onOpen;
            try
            {
                console.Execute("click ItchLoginButton");
                Assert.StartsWith($"http://{server.Host}:{server.Port}/itch/authorize?client_id=hexawars", opened);
                Assert.Equal("Cancel", Text("ItchLoginButton"));
                // A second click while the sign-in is pending cancels it.
                console.Execute("click ItchLoginButton");
                Assert.True(MapTests.RunUntil(() => Text("LoginStatusLabel").StartsWith("Sign-in cancelled")));

                // a token on the loopback port without the sign-in's state is not taken
                opened = null;
                console.Execute("click ItchLoginButton");
                // Takes the loopback redirect_uri out of the authorize address and unescapes it,
                // so the listener can be called directly, without the authorize page.
                string redirect = Uri.UnescapeDataString(opened.Split("redirect_uri=")[1].Split('&')[0]);
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                // Not awaited: the request has no state value, and the frames stepped by RunUntil
                // let the client answer and reject it.
                var reply = http.GetAsync(redirect + "?access_token=browser-token");
                Assert.True(MapTests.RunUntil(() => Text("LoginStatusLabel").Contains("answered a different sign-in request")));
                Assert.False(Shown("MainMenuPanel"));

                // the browser: the authorize page redirects with the token and the state after '#', the page hands them on
                opened = null;
                console.Execute("click ItchLoginButton");
                // Follows the authorize page by hand, because redirects are off. Its Location
                // header carries the token and state after '#', which an HTTP client does not
                // send, so '#' becomes '?' to pass them to the loopback listener as a query.
                reply = Task.Run(async () => await http.GetAsync((await http.GetAsync(opened)).Headers.Location.ToString().Replace('#', '?')));
                Assert.True(MainMenuUp());
                // The loopback request also gets a successful reply once the sign-in has gone
                // through.
                Assert.True(MapTests.RunUntil(() => reply.IsCompletedSuccessfully));
            }
            finally { Application.UrlOpened -= onOpen; }
        }

        [Fact]
        public void Google_IsShownOnlyWithAClientId_AndSignsInThroughItsPages()
        {
            // Without a Google client id the button stays hidden.
            Start();
            Assert.False(Shown("GoogleLoginButton"));

            GameConsole console = Start(googleClientId: "client-1");
            string opened = null;
            Action<string> onOpen = url => opened = url;
            Application.UrlOpened += onOpen;
            try
            {
                console.Execute("click GoogleLoginButton");
                using var http = new HttpClient();
                // The login_hint value added here reappears as the name in the player label below.
                var browser = http.GetAsync(opened + "&login_hint=alice"); // the stand-in's page redirects to the loopback port
                Assert.True(MainMenuUp());
                Assert.Equal("Commander alice", Text("MainMenuPlayerLabel"));
                Assert.True(MapTests.RunUntil(() => browser.IsCompletedSuccessfully));
            }
            finally { Application.UrlOpened -= onOpen; }
        }

        [Fact]
        public void DeveloperMenu_ConnectToNakama_OpensTheMainMenu()
        {
            // Starts on the intro scene instead of the lobby menu, which is the developer path.
            GameConsole console = StartTests.StartClient(Scenes.Intro, new PlayerOptions
            {
                ProfileDir = profile, NakamaHost = server.Host, NakamaPort = server.Port,
            });
            console.Execute("type txtPlayerName Dev");
            console.Execute("click btnConnectToNakama");
            Assert.True(MainMenuUp());
            Assert.Equal("Commander Dev", Text("MainMenuPlayerLabel"));
            // IsValid is checked because the intro scene is unloaded and no longer found once the
            // menu scene is up.
            Assert.True(MapTests.RunUntil(() => !UnityEngine.SceneManagement.SceneManager.GetSceneByName(Scenes.Intro).IsValid()));   // unloaded after the menu's scene
        }

        /// <summary>
        /// Worked cases: surrounding spaces are trimmed, a query value is unescaped (%2B becomes
        /// +), a token after '#' or '?' is taken, and an address without access_token, text with a
        /// space, or empty input gives an invalid result.
        /// </summary>
        [Theory]
        [InlineData("  tok-1 ", "tok-1")]
        [InlineData("http://127.0.0.1:34512/itch/callback/?access_token=a%2Bb&state=x", "a+b")]
        [InlineData("https://itch.io/user/oauth#access_token=xyz", "xyz")]
        [InlineData("https://itch.io/user/oauth?scope=profile", null)]
        [InlineData("two words", null)]
        [InlineData("", null)]
        public void ManualInput_TakesABareTokenOrTheOneInAPastedAddress(string text, string token)
        {
            ItchToken parsed = ItchAuth.FromManualInput(text);
            Assert.Equal(token != null, parsed.IsValid);
            if (token != null) Assert.Equal(token, parsed.Token);
        }

        // A sign-in saved in the profile by an earlier run, with the session lifetimes the server has now.
        private void SaveSignIn(string id)
        {
            var client = new Client("http", server.Host, server.Port, "defaultkey", HttpRequestAdapter.WithGzip(), autoRefreshSession: false);
            // Task.Run keeps the blocking Result off the main thread, whose context only the frame
            // loop serves.
            ISession session = System.Threading.Tasks.Task.Run(() => client.AuthenticateCustomAsync(id, null, true)).Result;
            // Points PlayerPrefs at the profile file the client will read, then writes the
            // hexawars.login entry with both tokens.
            PlayerPrefs.FilePath = Path.Combine(profile, "PlayerPrefs.json");
            PlayerPrefs.SetString("hexawars.login", $"{{\"auth_token\":\"{session.AuthToken}\",\"refresh_token\":\"{session.RefreshToken}\"}}");
        }

        [Fact]
        public void SavedSession_ExpiredTokenIsRefreshed_ExpiredRefreshIsForgotten()
        {
            // A negative lifetime makes the saved auth token expired at once. The lifetime is
            // restored before Start, so the refreshed session is valid, as IsExpired then
            // confirms.
            server.SessionLifetime = TimeSpan.FromSeconds(-10);
            SaveSignIn("itch:saved-1");
            server.SessionLifetime = TimeSpan.FromHours(1);
            Start();
            Assert.True(MainMenuUp());
            Assert.False(MyNakamaManager.Instance.Session.IsExpired);

            // Now the refresh token is expired as well, so the client cannot renew the session and
            // drops both the saved sign-in and the session.
            server.RefreshLifetime = TimeSpan.FromSeconds(-10);
            SaveSignIn("itch:saved-2");
            Start();
            Assert.True(MapTests.RunUntil(() => Text("LoginStatusLabel").StartsWith("Your saved sign-in has expired")));
            Assert.False(MyNakamaManager.Instance.HasSavedSession);
            Assert.Null(MyNakamaManager.Instance.Session);
        }
    }
}
