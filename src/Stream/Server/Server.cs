/*
 * Accepts any number of simulator connections and reads each one on its own background thread.
 * Every message read becomes a closure in a concurrent queue that Update runs, so list changes,
 * field updates and events happen on the Unity thread. A client joins clientDataList on its first
 * info message. It leaves when its connection fails, whether its reader notices or a send fails.
 * Station requests go out as single bytes, and at most one client is remembered as the streaming
 * one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Quarevo.Stream.Server
{
    /// <summary>
    /// Listens for simulators over TCP. Each message is a type byte and its fields, written with
    /// BinaryWriter. Connections are read on their own threads; what they carry is applied in Update.
    /// </summary>
    public class Server : MonoBehaviour
    {
        // simulator -> station
        private const byte __INFO = 1;
        private const byte __FRAME = 2;
        // station -> simulator
        private const byte __SEND_INFO = 1;
        /// <summary>
        /// Requests carry no fields after the type byte.
        /// </summary>
        private const byte __START_STREAM = 2;
        private const byte __STOP_STREAM = 3;

        [SerializeField]
        private int _port = default;

        /// <summary>
        /// Changed only by OnInfo and Remove, so it holds only clients that have sent an info
        /// message.
        /// </summary>
        public List<ClientData> clientDataList = new List<ClientData>();

        public event Action OnClientAddedEvent;
        public event Action OnClientRemovedEvent;

        /// <summary>
        /// Reader threads enqueue closures here, and Update drains them.
        /// </summary>
        private readonly ConcurrentQueue<Action> _received = new ConcurrentQueue<Action>();
        private TcpListener _listener;
        private ClientData _streamingClient;

        public void RefreshClients()
        {
            // Iterates a copy because a failed Send removes that client from the list.
            foreach (var client in clientDataList.ToArray())
            {
                Send(client, __SEND_INFO);
            }
        }

        public void OnStartFullScreen(ClientData client)
        {
            // Recorded before sending, so that if the send fails, Remove clears it again.
            _streamingClient = client;
            Send(client, __START_STREAM);
        }

        public void OnStopFullScreen()
        {
            if (_streamingClient == null)
            {
                return;
            }
            Send(_streamingClient, __STOP_STREAM);
            _streamingClient = null;
        }

        private void Awake()
        {
            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();
            // Accepting blocks, so it runs on a background thread that does not keep the process
            // alive.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Update()
        {
            while (_received.TryDequeue(out var apply))
            {
                apply();
            }
        }

        private void OnDestroy()
        {
            // Stopping the listener ends Listen through its SocketException, and closing each
            // listed connection ends its Read loop.
            _listener.Stop();
            foreach (var client in clientDataList)
            {
                client.Tcp.Close();
            }
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    // The client is not listed yet; OnInfo adds it when its first info message
                    // arrives.
                    var client = new ClientData(_listener.AcceptTcpClient());
                    new Thread(() => Read(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Read(ClientData client)
        {
            // Each field is read into a local before enqueuing, so each closure keeps the data of
            // its own message.
            var reader = new BinaryReader(client.Tcp.GetStream());
            try
            {
                while (true)
                {
                    // Any type byte other than __INFO is read as a frame: a 32-bit length, then
                    // that many bytes.
                    if (reader.ReadByte() == __INFO)
                    {
                        var label = reader.ReadUInt16();
                        var fingerPrint = reader.ReadString();
                        var username = reader.ReadString();
                        var simulatorName = reader.ReadString();
                        var exerciseName = reader.ReadString();
                        _received.Enqueue(() => OnInfo(client, label, fingerPrint, username, simulatorName, exerciseName));
                    }
                    else
                    {
                        // If the stream ends early, ReadBytes returns fewer bytes; the next
                        // ReadByte then throws EndOfStreamException, an IOException, which ends
                        // the loop.
                        var frame = reader.ReadBytes(reader.ReadInt32());
                        _received.Enqueue(() => client.OnReceivedByteDataEvent.Invoke(frame));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The connection closed.
            }
            // Reached when the loop ends by an IO or disposal exception. Remove is queued behind
            // any messages already queued from this connection.
            client.Tcp.Close();
            _received.Enqueue(() => Remove(client));
        }

        private void OnInfo(ClientData client, ushort label, string fingerPrint, string username, string simulatorName, string exerciseName)
        {
            client.Label = label;
            client.FingerPrint = fingerPrint;
            client.Username = username;
            client.SimulatorName = simulatorName;
            client.ExerciseName = exerciseName;
            // Every info message refreshes the fields, but only the first one lists the client and
            // raises OnClientAddedEvent.
            if (!clientDataList.Contains(client))
            {
                clientDataList.Add(client);
                OnClientAddedEvent?.Invoke();
            }
        }

        private void Send(ClientData client, byte message)
        {
            try
            {
                client.Writer.Write(message);
                client.Writer.Flush();
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // Closing also stops this client's Read thread; the Remove it queues later finds
                // nothing and raises no second event.
                client.Tcp.Close();
                Remove(client);
            }
        }

        private void Remove(ClientData client)
        {
            if (_streamingClient == client)
            {
                _streamingClient = null;
            }
            // List.Remove returns false for a client that was never listed or is already gone, so
            // the event fires once per listed client.
            if (clientDataList.Remove(client))
            {
                OnClientRemovedEvent?.Invoke();
            }
        }
    }
}
