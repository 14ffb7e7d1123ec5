/*
 * Connects to a named pipe on a given server as a message-mode client, then hands the stream to
 * the base class to read from. Connect creates the stream, registers it with the base through
 * SetPipeStream and starts an asynchronous connect. When that connect finishes, the continuation
 * switches to message reads, starts reading and raises ConnectionComplete. Disconnect cancels a
 * pending connect before closing, and Dispose closes and releases the stream and the token source.
 */
using RaptorPipes;
using System;
using System.IO.Pipes;
using System.Threading;

namespace RaptorPipes
{
    public class ClientPipe : BasicPipe, IDisposable
    {

        //////////////////
        ///  EVENTS
        /////////////////

        public event EventHandler<EventArgs> ConnectionComplete;
        private CancellationTokenSource cts;
        private NamedPipeClientStream m_Pipe;
        private string m_server_name;



        //////////////////
        ///  CONSTRUCTOR
        /////////////////
        public ClientPipe(string server_name, string pipe_name) : base("Client")
        {
            m_server_name = server_name;
            m_PipeName = pipe_name;
        }


        public void Disconnect()
        {
            // Cancelling first stops a connect that is still waiting, before the pipe is closed.
            cts?.Cancel();
            Close();
        }

        // Connect to the server
        public void Connect(int timeout = 0)
        {
            m_Pipe = new NamedPipeClientStream(m_server_name, m_PipeName, System.IO.Pipes.PipeDirection.InOut, PipeOptions.Asynchronous);
            SetPipeStream(m_Pipe);

            cts = new CancellationTokenSource();
            // A timeout of zero or less waits forever, while Connect(5000) gives up after five
            // seconds. The continuation runs on any outcome: after a failed, timed-out or
            // cancelled connect, setting ReadMode on the unconnected pipe throws, so the catch
            // skips both reading and the event.
            m_Pipe.ConnectAsync(timeout > 0 ? timeout : Timeout.Infinite, cts.Token).ContinueWith(t =>
            {
                try
                {
                    m_Pipe.ReadMode = PipeTransmissionMode.Message;
                    StartReadingAsync();
                    // Raise event for anyone to see
                    ConnectionComplete?.Invoke(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    // just ignore this, as we are probably trying to connect to a server that isn't available
                }
            });


        }




        //
        // Let our parent code get the pipe id
        //
        internal override int PipeId()
        {
            // The client always reports id 0.
            return 0;
        }

        //
        // To detect redundant calls
        //
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (m_Pipe != null)
                    {
                        // Close the Pipe
                        try
                        {
                            m_Pipe.Close();
                        }
                        catch (Exception ex)
                        {
                        }

                        m_Pipe.Dispose();
                    }

                    if (cts != null)
                    {
                        cts.Dispose();
                    }
                }
            }
            // This is set even when disposing is false, so any later call does nothing.
            disposedValue = true;
        }        

       
        // Clean up anything we've got
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
 }
