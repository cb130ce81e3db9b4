using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HexaWars.NakamaServer;
using HexaWars.Player;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace HexaWars.Tests
{
    /// <summary>The hangar, workshop and shop screens of a client started as the player does, on the Nakama stand-in.</summary>
    public abstract class GarageTestBase : IDisposable
    {
        /// <summary>
        /// xunit creates a new instance per test, so each test gets its own backend. Dispose stops
        /// it.
        /// </summary>
        protected readonly NakamaStandIn Server = NakamaStandIn.Start();
        private GameConsole console;

        public void Dispose() => Server.Dispose();

        /// <summary>Signs a new account in with a pasted token, then opens a screen from the main menu and waits for its header.</summary>
        protected void Open(string menuButton, string headerLabel)
        {
            // Without this, awaits in the client resume on xunit's context instead of in the frame
            // loop that RunUntil drives.
            Engine.InstallMainThread(); // xunit puts its own context on the thread of each test; awaits must come back to the frame loop
            // A new profile directory for every client, so no saved sign-in carries over from
            // another test.
            console = StartTests.StartClient(options: new PlayerOptions
            {
                ProfileDir = Path.Combine(Path.GetTempPath(), "hexawars-tests", Path.GetRandomFileName()), NakamaHost = Server.Host, NakamaPort = Server.Port,
            });
            Do("click ManualTokenToggleButton");
            Do("type ManualTokenField tok-garage");
            Do("click ManualTokenSignInButton");
            // Sign-in is asynchronous, so frames run until the main menu shows.
            Assert.True(MapTests.RunUntil(() => GameConsole.IsShown(GameConsole.Find("MainMenuPanel"))));
            Do("click " + menuButton);
            Assert.True(MapTests.RunUntil(() => Text(headerLabel) != ""));
        }

        /// <summary>A console command that the screen accepts.</summary>
        protected void Do(string line) => Assert.Equal("", console.Execute(line));

        /// <summary>
        /// Returns the console's reply to a command it is expected to refuse.
        /// </summary>
        protected string Refusal(string line) => console.Execute(line);

        protected static string Text(string name) => ((TextElement)GameConsole.Find(name)).text;

        /// <summary>Runs frames until the element reads the text (the backend's answer has come back).</summary>
        protected static void Expect(string name, string text)
        {
            // The RunUntil result is not checked here. On a timeout, the Assert below reports the
            // last text shown.
            MapTests.RunUntil(() => Text(name) == text);
            Assert.Equal(text, Text(name));
        }

        /// <summary>The shown texts under an element that carry a class, in screen order.</summary>
        protected static List<string> Texts(string under, string className) =>
            GameConsole.Find(under).Query<TextElement>(className: className).ToList().Where(GameConsole.IsShown).Select(t => t.text).ToList();
    }
}
