using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Linq;
using Dazzle.Logger;
using System.Threading.Tasks;
using Dazzle;
using Newtonsoft.Json;
using System.Threading;

namespace AccountConfig.SessionRecording
{
    // This is a named pipe client for session recording launch.
    // Intent here is to have pipe connection with SRA during launch, till AccountConfig lives.
    // ACC posts and processes messages in SraToCwaMsg and CwaToSraMsg pipe message format.
    internal class SessionRecordingPipeClient
    {
        private NamedPipeClientStream pipeClient;
        private const int ConnectionTimeout = 5 * 1000; // In milliseconds
        
        // Below constant should be in sync with SRA
        private const string SessionRecordingPipeName = "CTX_SR_BB79B37C-4394-47BD-8E97-0454BF3799C9";

        /// <summary>
        /// Raised on the reader loop thread, one call per complete message, in arrival order.
        /// </summary>
        internal event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
        private bool isConnectionAlive = true;

        internal SessionRecordingPipeClient()
        {
            pipeClient = NewPipeClient();
        }

        private static NamedPipeClientStream NewPipeClient()
        {
            return new NamedPipeClientStream(".", SessionRecordingPipeName, PipeDirection.InOut,
                                                            PipeOptions.Asynchronous);
        }

        internal bool ConnectToPipe()
        {
            try
            {
                // Connect is skipped when already connected, so repeated calls do not start a
                // second reader loop.
                if (!pipeClient.IsConnected)
                {
                    // A client closed by Stop cannot connect again, so a new one takes its place.
                    if (!isConnectionAlive)
                    {
                        pipeClient = NewPipeClient();
                        isConnectionAlive = true;
                    }
                    pipeClient.Connect(ConnectionTimeout);

                    if (pipeClient.IsConnected)
                    {
                        Tracer.SessionRecording.Trace("CWA connected to SRA over named pipe.");
                        // The reader loop runs in the background for the life of the connection;
                        // it is started only after a fresh connect, never when already connected.
                        Task.Run(() => InitMessageReaderLoop());
                    }
                    else
                    {
                        Tracer.SessionRecording.Error("CWA failed to connect to SRA over named pipe.");
                    }
                }
                else
                {
                    Tracer.SessionRecording.Trace("CWA is already connected to SRA over named pipe.");
                }
            }
            catch (Exception ex)
            {
                Tracer.SessionRecording.Error($"Exception occurred while connecting to SRA pipe, " +
                                                        $"possibly SRA pipe server is not running: {ex}.");
            }
            // False after a timeout or exception, letting callers skip the send.
            return pipeClient.IsConnected;
        }

        internal void Stop()
        {
            try
            {
                // Blocks until the server has read everything written, so pending messages are not
                // lost when the pipe closes.
                pipeClient.WaitForPipeDrain();
            }
            catch (Exception ex)
            {
                Tracer.SessionRecording.Error($"Exception occurred while disposing SRA pipe client: {ex}.");
            }
            finally
            {
                // The reader loop checks this flag before each message, and the next connect
                // replaces the closed client.
                isConnectionAlive = false;
                pipeClient.Close();
                pipeClient.Dispose();
                Tracer.SessionRecording.Trace("CWA disconnected from SRA over named pipe successfully.");
            }
        }

        internal void WriteToPipe(string message)
        {
            try
            {
                // Each write reconnects if needed, which may block up to ConnectionTimeout and
                // start the reader loop on first success.
                if (!ConnectToPipe())
                {
                    Tracer.SessionRecording.Error("CWA not connected to SRA pipe, failed to send msg to SRA.");
                    return;
                }
                var tcs = new TaskCompletionSource<bool>();
                var messageInBytes = Encoding.UTF8.GetBytes(message);
                // The prefix is the 4-byte Int32 in machine byte order; the reader decodes it with
                // BitConverter.ToInt32, so both ends must share that order.
                var messagePrefixLengthAsByteArray = BitConverter.GetBytes(messageInBytes.Length);

                // Constructing a byte array: Here in the message byte array being sent over the pipe, 
                // we include message length in the beginning to correctly identify the message on reader side
                var byteToSend = messagePrefixLengthAsByteArray.Concat(messageInBytes).ToArray();

                // Send sync call in an async way
                pipeClient.BeginWrite(byteToSend, 0, byteToSend.Length, asyncResult =>
                {
                    // The callback runs on the I/O completion thread after this method has
                    // returned; nothing awaits tcs, so write failures only reach the log.
                    tcs.SetResult(EndWriteCallBack(asyncResult)); 
                }, null);
            }
            catch (Exception ex)
            {
                Log.LogErrorWithAOT(Tracer.SessionRecording, Config.SupportabilitySRA,
                                                        "Exception occurred while writing to SRA pipe", ex);
            }
        }

        private bool EndWriteCallBack(IAsyncResult asyncResult)
        {
            try
            {
                pipeClient.EndWrite(asyncResult);
                pipeClient.Flush();
                Log.LogInfoWithAOT(Tracer.SessionRecording, Config.SupportabilitySRA,
                                                        "Message sent to SRA over pipe successfully.");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.SessionRecording.Error($"Exception occurred while finishing writing to SRA pipe: {ex}.");
                return false;
            }
        }

        /// <summary>
        /// Any exception ends the loop; it is caught here because an async void method has no
        /// caller to observe it.
        /// </summary>
        private async void InitMessageReaderLoop()
        {
            Tracer.SessionRecording.Trace("Ready to read msgs from SRA pipe.");
            try
            {
                while (isConnectionAlive)
                {
                    const int messageLengthPrefixSize = 4; //in bytes
                    var messagePrefixLengthInBytes = new byte[messageLengthPrefixSize];

                    // Only if we are able to read length of msg, proceed further
                    if (await pipeClient.ReadAtLeastAsync(messagePrefixLengthInBytes, messageLengthPrefixSize, false, CancellationToken.None) == messageLengthPrefixSize)
                    {
                        // Read the actual message with length obtained above
                        var messageLength = BitConverter.ToInt32(messagePrefixLengthInBytes, 0);
                        // A zero or negative length yields null, which is treated like a broken
                        // stream and stops the client rather than raising an empty message.
                        var messageInBytes = messageLength > 0 ? await ReadMessageBytesAsync(messageLength) : null;

                        // A null body means the pipe ended mid-message.
                        if (messageInBytes is { Length: > 0 })
                        {
                            OnMessageReceived(Encoding.UTF8.GetString(messageInBytes));
                        }
                        else
                        {
                            Stop();
                        }
                    }
                    else
                    {
                        Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogErrorWithAOT(Tracer.SessionRecording, Config.SupportabilitySRA,
                                                        "Exception occurred in reading msg from SRA in reader loop",
                                                        ex);
            }
        }
        // Reads the message body in chunks so that memory grows only with the data actually received.
        // Returns null if the pipe ends before the whole message has arrived.
        private async Task<byte[]> ReadMessageBytesAsync(int messageLength)
        {
            using var buffer = new MemoryStream();
            // The chunk is capped at 4096 bytes, so a large length prefix does not allocate its
            // full size up front; a 10-byte message uses a 10-byte chunk.
            var chunk = new byte[Math.Min(messageLength, 4096)];
            while (buffer.Length < messageLength)
            {
                // Never asks for more than the bytes still missing, so the read cannot consume the
                // next message's length prefix.
                var toRead = (int)Math.Min(chunk.Length, messageLength - buffer.Length);
                var read = await pipeClient.ReadAsync(chunk.AsMemory(0, toRead), CancellationToken.None);
                if (read <= 0)
                {
                    return null;
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }

        private void OnMessageReceived(string message)
        {
            MessageReceivedEvent?.Invoke(this, new MessageReceivedEventArgs { Message = message});
        }

    }
}
