using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Quarevo.Bridge.Start
{
    /// <summary>
    /// The host's part: builds the scene and runs about 30 frames a second until Quit is clicked or
    /// standard input ends, running the commands typed between frames.
    /// Options: --port N (default 7777), --data DIR (default: Quarevo/Bridge under the user's config folder).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = 7777;
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarevo", "Bridge");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
                else if (args[i] == "--data")
                {
                    data = args[i + 1];
                }
            }
            Directory.CreateDirectory(data);
            var root = Scene.Build(port, data);
            Console.WriteLine($"Bridge v.{Application.version} listening on port {port}, data in {data}");

            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    commands.Add(line);
                }
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            while (!Application.quitRequested && !commands.IsCompleted)
            {
                while (commands.TryTake(out var command))
                {
                    Console.Write(Scene.Run(root, command));
                }
                MonoBehaviour.RunFrame((float)clock.Elapsed.TotalSeconds);
                clock.Restart();
                Thread.Sleep(33);
            }
            UnityEngine.Object.Destroy(root);
        }
    }
}
