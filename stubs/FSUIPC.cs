// Stand-in for the FSUIPC client library and the flight simulator behind it, which can't be had here.
// It plays the flight file named by the environment variable FSUIPC_FLIGHT: one line a simulator frame,
// ';'-separated OFFSET=VALUE pairs, the offset in hex, the value in the offset's raw FSUIPC units or text.
// A frame changes only the offsets it names. A flight is played once; after its last frame the simulator is closed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FSUIPC
{
    public class FSUIPCException : Exception
    {
        public FSUIPCException(string message) : base(message)
        {
        }
    }

    public static class FSUIPCConnection
    {
        internal static readonly Dictionary<int, string> values = new Dictionary<int, string>();
        private static readonly HashSet<string> played = new HashSet<string>();
        private static string[] frames;
        private static int next;

        public static void Open()
        {
            string flight = Environment.GetEnvironmentVariable("FSUIPC_FLIGHT");
            if (string.IsNullOrEmpty(flight) || !File.Exists(flight) || !played.Add(Path.GetFullPath(flight)))
                throw new FSUIPCException("The simulator is not running");
            frames = File.ReadAllLines(flight);
            next = 0;
            values.Clear();
        }

        public static void Process()
        {
            if (frames == null || next >= frames.Length)
            {
                frames = null;
                throw new FSUIPCException("The simulator was closed");
            }
            foreach (string pair in frames[next++].Split(';'))
            {
                int equal = pair.IndexOf('=');
                if (equal > 0)
                    values[int.Parse(pair.Substring(0, equal).Trim(), NumberStyles.HexNumber)] = pair.Substring(equal + 1);
            }
        }

        public static void Close()
        {
            frames = null;
        }
    }

    public class Offset<T>
    {
        private readonly int address;
        private readonly int length;

        public Offset(int address) : this(address, int.MaxValue)
        {
        }

        public Offset(int address, int length)
        {
            this.address = address;
            this.length = length;
        }

        public T Value
        {
            get
            {
                string text;
                if (!FSUIPCConnection.values.TryGetValue(address, out text))
                    return typeof(T) == typeof(string) ? (T)(object)"" : default(T);
                if (text.Length >= length)
                    text = text.Substring(0, length - 1);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }
}
