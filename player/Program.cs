// The start: the stand-in of the Unity player. It registers the scenes, loads BootstrapScene, runs frames in
// real time until Application.Quit, and reads console commands from standard input (see GameConsole).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HexaWars.Player
{
    public static class Program
    {
        private const float FrameSeconds = 1f / 60f;
        private const int StartFrames = 10;

        /// <summary>
        /// Returns 2 when the arguments do not parse; otherwise returns Engine.ExitCode once a quit
        /// has been requested.
        /// </summary>
        public static int Main(string[] args)
        {
            PlayerOptions options;
            try { options = PlayerOptions.Parse(args); }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: dotnet run --project player -- [--scene LobbyMenuScene|\"Intro Scene\"] [--profile DIR] [--nakama HOST:PORT] [--google-client-id ID]");
                return 2;
            }

            Engine.InstallMainThread();
            Scenes.Register(options);
            SceneManager.LoadScene(Scenes.Bootstrap);

            // A background thread blocks on standard input and queues lines. The frame loop only
            // polls with TryTake, so frames keep running while no input arrives. IsBackground lets
            // the process end while that read still blocks.
            var commands = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) commands.Add(line);
            }) { IsBackground = true, Name = "console" };
            reader.Start();

            var console = new GameConsole();
            var clock = Stopwatch.StartNew();
            double last = 0, resumeAt = 0;
            while (!Engine.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                // Delta time is capped at 0.25 s, so after a one-second stall the next frame
                // advances by 0.25 s only.
                Engine.Frame((float)Math.Min(now - last, 0.25));
                last = now;
                // commands wait for the first scenes to settle (Bootstrap loads the menu scene)
                while (!Engine.QuitRequested && Time.frameCount >= StartFrames && now >= resumeAt && commands.TryTake(out string line))
                {
                    string output = console.Execute(line);
                    if (!string.IsNullOrEmpty(output)) Console.Out.WriteLine(output);
                    // After "wait 2", resumeAt lies two seconds ahead, and the inner loop takes no
                    // more lines until loop time reaches it.
                    resumeAt = now + console.WaitSeconds;
                }
                // Sleeps what is left of the 1/60 s frame, measured from before Engine.Frame: if
                // the frame and commands took 5 ms, it sleeps about 11.7 ms. An overlong frame
                // does not sleep.
                double sleep = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            Console.Out.Flush();
            return Engine.ExitCode;
        }
    }
}
