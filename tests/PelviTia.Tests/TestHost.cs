/*
 * Loads a temporary copy of configuration.xml once, then routes all Console output through a
 * writer that keeps the text and still passes it to the original console. Tests mark a position in
 * that text and poll until some expected line shows up after it. A Receiver queues every bus
 * message with a given id until it is disposed. WronglySignedLicence packs licence fields and
 * signs them with a throwaway RSA key. Console is shared state, so all the tests run one at a
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Solrotia.MIPPluginCommons.Licence;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelviTia.Tests
{
    /// <summary>
    /// The host's part for the tests: a copy of the example configuration, the log lines and the messages on the bus.
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// Field initializers run before the static constructor, so Console.Out is wrapped while it
        /// is still the real console.
        /// </summary>
        private static readonly LogCapture Log = new LogCapture(Console.Out);

        static TestHost()
        {
            // The GUID makes the name unique, and File.Copy throws if the target already exists.
            string path = Path.Combine(Path.GetTempPath(), "pelvitia-tests-" + Guid.NewGuid() + ".xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configuration.xml"), path);
            Configuration.Instance.Load(path);
            Console.SetOut(Log);
        }

        /// <summary>
        /// The body is empty, so calling this only forces the static constructor to run before a
        /// test touches the bus or the log.
        /// </summary>
        public static void Start() { }

        public static MessageCommunication Bus => MessageCommunicationManager.Get(EnvironmentManager.Instance.CurrentSite.ServerId);

        /// <summary>Position in the log, to look only at what comes after it.</summary>
        public static int LogMark => Log.Length;

        public static bool WaitForLog(int mark, string text, int seconds)
        {
            // Only text written after the mark is searched: with mark 120 and a 150-character log,
            // the last 30 characters are checked.
            return WaitFor(() => Log.Since(mark).Contains(text), seconds);
        }

        /// <summary>
        /// This polls every 100 ms and returns true as soon as the condition holds. With seconds 0,
        /// the condition is still checked once.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Collects the messages with this id until disposed.</summary>
        public static Receiver Receive(string messageId)
        {
            return new Receiver(messageId);
        }

        public sealed class Receiver : IDisposable
        {
            private readonly object _filter;
            public readonly BlockingCollection<Message> Messages = new BlockingCollection<Message>();

            public Receiver(string messageId)
            {
                // Each matching message is queued and null is returned as the reply. The returned
                // filter is needed to unregister.
                _filter = Bus.RegisterCommunicationFilter((m, d, s) => { Messages.Add(m); return null; }, new CommunicationIdFilter(messageId));
            }

            public Message Next(int seconds)
            {
                Message message;
                // On timeout, TryTake leaves message null, so Next returns null if nothing
                // arrives.
                Messages.TryTake(out message, TimeSpan.FromSeconds(seconds));
                return message;
            }

            public void Dispose()
            {
                Bus.UnRegisterCommunicationFilter(_filter);
            }
        }

        /// <summary>
        /// A licence in Base64Licence's layout, signed with a key of its own: never the key of the embedded certificate.
        /// </summary>
        public static string WronglySignedLicence(LicenceType type, int count, string expiry, string fingerprint)
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            // Layout: Int32 type, Int32 count, then length-prefixed ASCII expiry and
            // length-prefixed UTF-8 fingerprint.
            writer.Write((int)type);
            writer.Write(count);
            WriteBlock(writer, Encoding.ASCII.GetBytes(expiry));
            WriteBlock(writer, Encoding.UTF8.GetBytes(fingerprint));
            byte[] dataBytes = data.ToArray();
            byte[] signature;
            // A new 2048-bit key is made for each call and thrown away, giving a 256-byte
            // signature.
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            {
                signature = key.SignHash(new SHA512Managed().ComputeHash(dataBytes), CryptoConfig.MapNameToOID("SHA512"));
            }
            MemoryStream licence = new MemoryStream();
            BinaryWriter licenceWriter = new BinaryWriter(licence);
            // The outer block is length-prefixed data followed by the length-prefixed signature,
            // then encoded as Base64.
            WriteBlock(licenceWriter, dataBytes);
            WriteBlock(licenceWriter, signature);
            return Convert.ToBase64String(licence.ToArray());
        }

        private static void WriteBlock(BinaryWriter writer, byte[] block)
        {
            // A 4-byte length comes before the bytes: a 10-byte block takes 14 bytes.
            writer.Write(block.Length);
            writer.Write(block);
        }

        private sealed class LogCapture : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly StringBuilder _text = new StringBuilder();

            public LogCapture(TextWriter inner) { _inner = inner; }

            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// The locks keep the reads consistent with writes coming from other threads.
            /// </summary>
            public int Length { get { lock (_text) { return _text.Length; } } }

            public string Since(int mark) { lock (_text) { return _text.ToString(mark, _text.Length - mark); } }

            /// <summary>
            /// TextWriter sends its other Write overloads down to this one character at a time.
            /// </summary>
            public override void Write(char value)
            {
                lock (_text) { _text.Append(value); }
                _inner.Write(value);
            }

            public override void WriteLine(string value)
            {
                // Appending the whole line under one lock keeps it from being split by another
                // thread's writes.
                lock (_text) { _text.AppendLine(value); }
                _inner.WriteLine(value);
            }
        }
    }
}
