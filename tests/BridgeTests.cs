/*
 * These xUnit tests drive the bridge's start scene in-process: each test instance builds the scene
 * with `Scene.Build` on a fresh loopback port and its own temporary data folder. Tests start
 * `Simulator.dll` processes as clients, act through `Scene.Run` text commands, and read state back
 * by object name through `Scene.Find`. They step frames by hand with `MonoBehaviour.RunFrame` and
 * poll with `WaitFor`. Each simulator reports the request it receives as a line on its standard
 * output, which `Next` reads, and accepts info changes on its standard input. `Dispose` tears down
 * the scene and kills every simulator the test started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Quarevo.Bridge.Config;
using Quarevo.Bridge.Start;
using Quarevo.Bridge.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quarevo.Bridge.Tests
{
    /// <summary>
    /// Each test runs on the start's scene, with a free port and a data folder of its own, and with
    /// simulators on loopback.
    /// </summary>
    public sealed class BridgeTests : IDisposable
    {
        private static readonly Color __red = new Color(1, 0, 0);
        private readonly List<Process> _simulators = new List<Process>();
        /// <summary>
        /// Each test instance gets a new temporary folder, so `favoritesList.json` written by one
        /// test is not seen by another.
        /// </summary>
        private readonly string _data = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Set by `Rebuild` and passed to each simulator by `Connect`, so simulators reach the
        /// scene built for this test.
        /// </summary>
        private int _port;
        private GameObject _root;

        /// <summary>
        /// xUnit makes a new instance per test, so each test starts with its own scene, port and
        /// data folder.
        /// </summary>
        public BridgeTests()
        {
            Rebuild();
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_root);
            _simulators.ForEach(s => s.Kill());
        }

        [Fact]
        public void StartShowsNoContentAndVersionWithFavoritesLocked()
        {
            // A zero-length frame lets the scene lay itself out before anything is read.
            MonoBehaviour.RunFrame(0);
            Assert.NotNull(Text("NoContent"));
            Assert.Equal("v." + Scene.Version, Text("Version"));
            Assert.False(Get<Button>("FavoritesButton").interactable);
        }

        [Fact]
        public void ThumbnailsSitTwoToARowAndLeaveWithTheirSimulators()
        {
            var simulators = new[] { Connect(1, "ann"), Connect(2, "bob"), Connect(3, "cid") };
            Assert.Equal(new[] { "ann", "bob", "cid" }, Find<TMP_Text>("Name").Select(t => t.text));
            var layout = Get<ClientThumbnail>("Thumbnail").transform.parent.parent;
            // Thumbnails are grouped by their row transform; with three clients the rows hold 2
            // and 1.
            Assert.Equal(new[] { 2, 1 }, Find<ClientThumbnail>("Thumbnail").GroupBy(t => t.transform.parent).Select(r => r.Count()));

            simulators[2].Kill();
            // `layout` is the parent of the rows, so losing `cid` takes the row count from 2 to 1.
            WaitFor(() => layout.Cast<Transform>().Count() == 1);
            simulators[0].Kill();
            // With `ann` gone only `bob` is left, so the joined names read exactly "bob".
            WaitFor(() => string.Join(",", Find<TMP_Text>("Name").Select(t => t.text)) == "bob");
            simulators[1].Kill();
            WaitFor(() => Text("NoContent") != null);
            Assert.Empty(layout);
        }

        [Fact]
        public void RefreshAsksTheSimulatorsAtMostOnceEveryTwoSeconds()
        {
            var simulator = Connect(1, "ann");
            Run("click RefreshButton");
            Assert.Equal("refresh", Next(simulator));

            // The first refresh was sent at time zero, so after 1.9 the next click is still inside
            // the two-second window.
            MonoBehaviour.RunFrame(1.9f);
            Run("click RefreshButton");
            // The read is started before the click so it can catch a late refresh as well as one
            // sent at once.
            var line = simulator.StandardOutput.ReadLineAsync();
            // No line within 300 ms shows the click at 1.9 sent nothing.
            Assert.False(line.Wait(300));
            MonoBehaviour.RunFrame(0.1f);
            Run("click RefreshButton");
            // The same pending read completes after the click at 1.9 + 0.1 = 2.0.
            Assert.True(line.Wait(5000));
            Assert.Equal("refresh", line.Result);
        }

        [Fact]
        public void FullScreenShowsTheClientAndItsStream()
        {
            var simulator = Connect(4, "ann");
            // `Connect(4, ...)` gives fingerprint "fp4", so this favorite matches the new client
            // and supplies both "Bay" and the red edge.
            FavoritesHandler.Instance.AddOrUpdateFavorite("fp4", "Bay", __red);
            Run("click Thumbnail");
            Assert.Equal("start", Next(simulator));
            Assert.Equal("Bay / ann", Text("Name"));
            Assert.Equal("Sim / Ex4", Text("Simulator"));
            Assert.Equal(__red, Get<Image>("Edge").color);
            WaitFor(() => Get<RawImage>("Stream").texture != null);
            // The test expects the stream texture built from frame.png to be 3 high and to have an
            // aspect ratio of 4/3, which puts its width at 4.
            Assert.Equal(3, Get<RawImage>("Stream").texture.height);
            Assert.Equal(4 / 3f, Get<AspectRatioFitter>("Stream").aspectRatio);

            // Changing the exercise on the simulator's input should update the full-screen label
            // without reopening it.
            simulator.StandardInput.WriteLine("exercise Hill");
            WaitFor(() => Text("Simulator") == "Sim / Hill");
            Run("click BackButton");
            Assert.Equal("stop", Next(simulator));
            Assert.NotNull(Get<ThumbnailsView>("ThumbnailsView"));

            Run("click Thumbnail");
            Assert.Equal("start", Next(simulator));
            simulator.Kill();
            WaitFor(() => Text("NoContent") != null);
        }

        [Fact]
        public void FavoritesAreAddedSavedReadBackAndRemoved()
        {
            Connect(5, "ann");
            Run("click FavoriteButton");
            MonoBehaviour.RunFrame(0);
            // Adding stays disabled until a name is typed.
            Assert.False(Get<Button>("AddButton").interactable);
            Run("type NameInput Bay 5");
            Run("click Color 2");
            // `Get` counts from 1, so this is the second colour swatch, the one just clicked.
            var chosen = Get<Image>("Color", 2).color;
            MonoBehaviour.RunFrame(0);
            Run("click AddButton");
            // Once the favorite is added the dialog is gone, so `AddButton` is no longer found.
            Assert.Null(Get<Button>("AddButton"));
            Assert.Equal(("Bay 5 / ann", chosen), (Text("Name"), Get<Image>("Edge").color));
            Run("click Thumbnail");
            Assert.Equal(("Bay 5 / ann", chosen), (Text("Name"), Get<Image>("Edge").color));
            Assert.Contains("Bay 5", File.ReadAllText(Path.Combine(_data, "favoritesList.json")));

            // `Rebuild` keeps `_data` but takes a new port, so the favorite can only come back
            // from the saved file.
            Rebuild();
            Connect(5, "ann");
            Assert.Equal("Bay 5 / ann", Text("Name"));
            Run("click FavoriteButton");
            Run("click RemoveButton");
            Assert.Equal("ann", Text("Name"));
            Assert.Empty(FavoritesHandler.Instance.Favorites);
        }

        [Fact]
        public void FavoritesViewListsThemAndReturnsToThePreviousView()
        {
            var simulator = Connect(6, "ann");
            FavoritesHandler.Instance.AddOrUpdateFavorite("fp6", "Bay", __red);
            MonoBehaviour.RunFrame(0);
            Run("click FavoritesButton");
            Assert.Equal(("Bay", __red), (Text("Favorite"), Get<Image>("Favorite").color));
            Run("click BackButton");
            Assert.NotNull(Get<ThumbnailsView>("ThumbnailsView"));

            Run("click Thumbnail");
            Run("click FavoritesButton");
            // Leaving full screen for the favorites view sends "stop" to the simulator after its
            // "start".
            Assert.Equal(new[] { "start", "stop" }, new[] { Next(simulator), Next(simulator) });
            Run("click FavoritesButton");
            // The second click returns to the full-screen view, which starts the stream again.
            Assert.Equal("start", Next(simulator));
            Assert.Equal("Bay / ann", Text("Name"));
        }

        [Fact]
        public void QuitEndsTheFrameLoop()
        {
            // Removes the scene the constructor built before `Main` runs on a port of its own.
            UnityEngine.Object.Destroy(_root);
            Console.SetIn(new QuitThenWait());
            // `Wait` returns true only if `Main` returns within ten seconds of reading the quit
            // command.
            Assert.True(Task.Run(() => Program.Main(new[] { "--port", FreePort().ToString(), "--data", _data })).Wait(10000));
        }

        [Fact]
        public void AnInfoChangeRaisesOnlyItsOwnEvent()
        {
            var simulator = Connect(7, "ann");
            // The server component holds one client entry per connected simulator, here exactly
            // one.
            var client = Get<Stream.Server.Server>("Server").clientDataList.Single();
            var changes = new List<string>();
            client.OnUsernameChange += () => changes.Add("username");
            client.OnSimulatorNameChange += () => changes.Add("simulator");
            client.OnExerciseNameChange += () => changes.Add("exercise");
            simulator.StandardInput.WriteLine("simulator Crane");
            WaitFor(() => client.SimulatorName == "Crane");
            // Only the simulator-name handler has fired, even though three handlers are
            // subscribed.
            Assert.Equal(new[] { "simulator" }, changes);
        }

        [Fact]
        public void FavoritesIgnoreBlankNamesAndFingerprintsAndFallBackToTheDefaultColor()
        {
            var favorites = FavoritesHandler.Instance;
            // A blank name is ignored.
            favorites.AddOrUpdateFavorite("fp", " ", __red);
            Assert.Empty(favorites.Favorites);
            // A blank fingerprint is ignored in the same way.
            favorites.AddOrUpdateFavorite(" ", "Blank", __red);
            Assert.Empty(favorites.Favorites);

            var white = new Color(1, 1, 1);
            // An unknown fingerprint gives false and leaves white as the colour.
            Assert.Equal((false, white), (favorites.GetCustomColor("fp", out var color), color));
            favorites.AddOrUpdateFavorite("fp", "Clear", Color.clear);
            // A favorite saved with `Color.clear` still reports false and white.
            Assert.Equal((false, white), (favorites.GetCustomColor("fp", out color), color));
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped again so the
            // scene can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Next(Process simulator)
        {
            var line = simulator.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(5000));
            return line.Result;
        }

        private void Rebuild()
        {
            UnityEngine.Object.Destroy(_root);
            // Every rebuild takes a new port, so simulators from an earlier build cannot reach the
            // new scene.
            _root = Scene.Build(_port = FreePort(), _data);
        }

        /// <summary>Starts a simulator and waits for its thumbnail.</summary>
        private Process Connect(ushort label, string username)
        {
            // The label is used to form the fingerprint "fp{label}" and the exercise "Ex{label}",
            // which the full-screen and favorite tests look for.
            _simulators.Add(Process.Start(new ProcessStartInfo("dotnet", $"Simulator.dll --port {_port} --label {label} --fingerprint fp{label} --username {username} --simulator Sim --exercise Ex{label} --image frame.png")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory,
            }));
            // Returns only after the scene shows a thumbnail carrying this label, so callers can
            // click it at once.
            WaitFor(() => Find<ClientThumbnail>("Thumbnail").Any(t => t.Label == label));
            return _simulators.Last();
        }

        private IEnumerable<T> Find<T>(string name) => Scene.Find<T>(_root, name);
        /// <summary>
        /// `n` counts from 1; when there are too few matches `ElementAtOrDefault` gives the type's
        /// default, null here, which `Text` passes through.
        /// </summary>
        private T Get<T>(string name, int n = 1) => Find<T>(name).ElementAtOrDefault(n - 1);
        private string Text(string name) => Get<TMP_Text>(name)?.text;
        private void Run(string command) => Scene.Run(_root, command);

        private void WaitFor(Func<bool> condition)
        {
            // Polls at most 500 times, each step a 1/30 frame and a 10 ms sleep; the condition is
            // asserted once more after the loop ends.
            for (var i = 0; i < 500 && !condition(); i++)
            {
                MonoBehaviour.RunFrame(1 / 30f);
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// A console input that gives `Main` one quit command.
        /// </summary>
        private class QuitThenWait : TextReader
        {
            private bool _sent;

            public override string ReadLine()
            {
                // The first read returns at once; any later read blocks forever, so `Main`
                // finishes only if the quit click ends its loop.
                Thread.Sleep(_sent ? Timeout.Infinite : 0);
                _sent = true;
                return "click QuitButton";
            }
        }
    }
}
