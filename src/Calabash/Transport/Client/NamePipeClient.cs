/*
 * Connects to a named pipe on this machine and exchanges newline-terminated JSON messages through
 * MessageSerializer. Connect sets up the writer under the write lock and starts a background loop
 * that reads lines, deserializes them and dispatches each message to the handlers registered for
 * its exact runtime type. SendMessage does nothing before Connect or after Close. AddHandler and
 * AddCommonHandler share one dictionary, guarded by its own lock. Close disposes the pipe, which
 * ends the read loop.
 */
using Calabash.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Calabash.Transport.Client
{
    /// <summary>
    /// Speaks the protocol over a named pipe, one message a line (MessageSerializer).
    /// </summary>
    internal class NamePipeClient<TReq, TResp> : ITransportClient<TReq, TResp>
        where TReq : IMessage
        where TResp : IMessage
    {
        /// <summary>
        /// Milliseconds passed to NamedPipeClientStream.Connect.
        /// </summary>
        private const int connectTimeout = 5000;
        /// <summary>
        /// UTF-8 without a byte-order mark, so no BOM goes out ahead of the first JSON line.
        /// </summary>
        private static readonly Encoding encoding = new UTF8Encoding(false);

        private readonly string pipeName;
        /// <summary>
        /// Keyed by exact type, so a handler for a base type never receives a derived message,
        /// because Dispatch looks up message.GetType().
        /// </summary>
        private readonly Dictionary<Type, List<Action<IMessage>>> handlers = new Dictionary<Type, List<Action<IMessage>>>();
        private readonly object writeLock = new object();
        private NamedPipeClientStream pipe;
        private StreamWriter writer;

        public NamePipeClient(string pipeName)
        {
            this.pipeName = pipeName;
        }

        void ITransportClient<TReq, TResp>.AddHandler<T>(Action<T> handler)
        {
            Add(typeof(T), message => handler((T)message));
        }

        void ITransportClient<TReq, TResp>.AddCommonHandler<T>(Action<T> handler)
        {
            // Goes into the same store as AddHandler; only the generic constraint differs.
            Add(typeof(T), message => handler((T)message));
        }

        /// <summary>
        /// Does nothing while not connected; a broken pipe loses the message, as the read loop
        /// ends on its own.
        /// </summary>
        void ITransportClient<TReq, TResp>.SendMessage(TReq message)
        {
            lock (writeLock)
            {
                // The writer is null before Connect and after Close.
                if (writer == null)
                {
                    return;
                }
                try
                {
                    writer.WriteLine(MessageSerializer.ToLine(message));
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Throws TimeoutException when the server does not accept within five seconds.
        /// </summary>
        void ITransportClient<TReq, TResp>.Connect()
        {
            // "." names the local machine. Asynchronous lets ReadLineAsync use overlapped I/O.
            var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                stream.Connect(connectTimeout);
            }
            catch
            {
                // A failed or timed-out connect disposes the stream so its handle is released,
                // then rethrows the original exception.
                stream.Dispose();
                throw;
            }
            lock (writeLock)
            {
                pipe = stream;
                // Uses "\n" as the line ending on every platform. AutoFlush pushes each message
                // through as soon as it is written.
                writer = new StreamWriter(stream, encoding) { AutoFlush = true, NewLine = "\n" };
            }
            var reader = new StreamReader(stream, encoding);
            // The reader is used only by the read loop, so it needs no lock.
            Task.Run(() => Read(reader));
        }

        void ITransportClient<TReq, TResp>.Close()
        {
            lock (writeLock)
            {
                // Disposing the pipe makes the pending read throw, and the read loop catches that
                // and ends.
                pipe?.Dispose();
                pipe = null;
                writer = null;
            }
        }

        private void Add(Type type, Action<IMessage> handler)
        {
            // Locks the dictionary itself, the same object that Dispatch locks.
            lock (handlers)
            {
                if (!handlers.TryGetValue(type, out var list))
                {
                    list = new List<Action<IMessage>>();
                    handlers[type] = list;
                }
                list.Add(handler);
            }
        }

        /// <summary>
        /// Runs until the server ends the connection or Close disposes the pipe.
        /// </summary>
        private async Task Read(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var message = MessageSerializer.FromLine(line);
                    // A line holding JSON null deserializes to null and is skipped.
                    if (message != null)
                    {
                        Dispatch(message);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
        }

        private void Dispatch(IMessage message)
        {
            List<Action<IMessage>> list;
            lock (handlers)
            {
                if (!handlers.TryGetValue(message.GetType(), out list))
                {
                    return;
                }
                // Copies the list under the lock, so handlers run outside it and can register more
                // handlers without changing the list being iterated.
                list = list.ToList();
            }
            // Handlers run on the read loop's thread, in the order they were registered, one
            // message at a time.
            list.ForEach(handler => handler(message));
        }
    }
}
