/*
 * Holds one accepted TCP connection with its writer and the identity its simulator last reported.
 * Server fills the fields from queued work in Update, and listeners subscribe to the per-name
 * events to refresh themselves.
 */
using System;
using System.IO;
using System.Net.Sockets;
using UnityEngine.Events;

namespace Quarevo.Stream.Server
{
    /// <summary>
    /// One connected simulator. Setting a name raises its change event only when the value changes.
    /// </summary>
    public class ClientData
    {
        private string _username;
        private string _simulatorName;
        private string _exerciseName;

        public event Action OnUsernameChange;
        public event Action OnSimulatorNameChange;
        public event Action OnExerciseNameChange;
        public UnityEvent<byte[]> OnReceivedByteDataEvent = new UnityEvent<byte[]>();

        internal ClientData(TcpClient tcp)
        {
            Tcp = tcp;
            // The writer wraps the stream at accept time, and the reading side makes its own
            // BinaryReader over the same stream.
            Writer = new BinaryWriter(tcp.GetStream());
        }

        /// <summary>
        /// Label and FingerPrint are overwritten on every info message and raise no event.
        /// </summary>
        public ushort Label { get; internal set; }
        public string FingerPrint { get; internal set; }
        internal TcpClient Tcp { get; }
        internal BinaryWriter Writer { get; }

        public string Username
        {
            get => _username;
            internal set => Change(ref _username, value, OnUsernameChange);
        }

        public string SimulatorName
        {
            get => _simulatorName;
            internal set => Change(ref _simulatorName, value, OnSimulatorNameChange);
        }

        public string ExerciseName
        {
            get => _exerciseName;
            internal set => Change(ref _exerciseName, value, OnExerciseNameChange);
        }

        private static void Change(ref string field, string value, Action onChange)
        {
            // String equality is by value, so an identical name raises nothing, while going from
            // null to any other value does count as a change.
            if (field == value)
            {
                return;
            }
            field = value;
            onChange?.Invoke();
        }
    }
}
