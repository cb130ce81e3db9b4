/*
 * Boots the client the way the player does and checks its first screen, the login panel with its
 * About overlay and Quit button; StartClient is also the entry point the other test classes use.
 */
using System.IO;
using HexaWars.Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HexaWars.Tests
{
    public class StartTests
    {
        // Loads BootstrapScene as the player does and steps frames until the menu scene is up.
        internal static GameConsole StartClient(string menuScene = Scenes.LobbyMenu, PlayerOptions options = null)
        {
            // Reset comes first so each start begins without scenes or state left by an earlier
            // client.
            Engine.Reset();
            // A fresh random profile when none is given, so no saved sign-in carries over between
            // tests.
            options ??= new PlayerOptions { ProfileDir = Path.Combine(Path.GetTempPath(), "hexawars-tests", Path.GetRandomFileName()) };
            // The menuScene argument overrides any MenuScene set in the given options.
            options.MenuScene = menuScene;
            Scenes.Register(options);
            SceneManager.LoadScene(Scenes.Bootstrap);
            Engine.RunUntil(() => SceneManager.GetSceneByName(menuScene).isLoaded);
            // Two more frames let the menu scene run its start-up before elements are looked up.
            Engine.RunFrames(2);
            return new GameConsole();
        }

        [Fact]
        public void ClientOpensOnTheLoginPanel_AndAboutShowsTheVersion()
        {
            GameConsole console = StartClient();

            VisualElement login = GameConsole.Find("LoginPanel");
            Assert.NotNull(login);
            Assert.True(GameConsole.IsShown(login));
            Assert.False(GameConsole.IsShown(GameConsole.Find("AboutOverlay")));
            Assert.False(GameConsole.IsShown(GameConsole.Find("MainMenuPanel")));

            // A successful click prints nothing.
            Assert.Equal("", console.Execute("click AboutButton"));
            Assert.True(GameConsole.IsShown(GameConsole.Find("AboutOverlay")));
            Assert.Equal("Version " + Application.version, ((Label)GameConsole.Find("AboutVersionLabel")).text);

            console.Execute("click AboutCloseButton");
            Assert.False(GameConsole.IsShown(GameConsole.Find("AboutOverlay")));

            console.Execute("click QuitGameButton");
            Assert.True(Engine.QuitRequested);
        }
    }
}
