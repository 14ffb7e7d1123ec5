using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RaptorPipes
{
    public class ServerPipe : BasicPipe, IDisposable
    {

        public event EventHandler<EventArgs> GotConnectionEvent;
        

        private NamedPipeServerStream m_Pipe;
        private int Id;

        //
        // Constructor
        //
        public ServerPipe(string pipe_name, int pipe_id) : base("Server")
        {
            m_PipeName = pipe_name;
            Id = pipe_id;
        }

        //
        // Creates the pipe and starts waiting for a client
        //
        public void BeginConnect()
        {
            //
            // Setup Security
            //
            PipeSecurity pipeSa = new PipeSecurity();

            // Current User has full control
            PipeAccessRule rule1 = new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSa.AddAccessRule(rule1);

            // Everyone can read and write
            PipeAccessRule rule2 = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
            pipeSa.AddAccessRule(rule2);

            m_Pipe = new NamedPipeServerStream(m_PipeName, System.IO.Pipes.PipeDirection.InOut, -1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, MaxLen, MaxLen, pipeSa);
            SetPipeStream(m_Pipe);

            //
            // Wait for a client
            //
            try
            {
                m_Pipe.BeginWaitForConnection(StaticGotPipeConnection, this);
            }
            catch (Exception ex)
            {
            }

        }


        // 
        // Bounce the call to the start of this pipe
        //
        private static void StaticGotPipeConnection(IAsyncResult AsyncResult)
        {
            ServerPipe thispipe = (AsyncResult.AsyncState as ServerPipe);
            thispipe.GotPipeConnection(AsyncResult);

        }

        //
        // WE've got a pipe connection to the client. so start the read cycle
        //
        private void GotPipeConnection(IAsyncResult AsyncResult)
        {
            //
            // End waiting for connection
            //
            try
            {
                m_Pipe.EndWaitForConnection(AsyncResult);
            }
            catch
            {
                // Disposed or failed while waiting: no client, so no connection event and no read
                return;
            }


            // Raise the connection event
            if (GotConnectionEvent != null)
            {
                GotConnectionEvent(this, new EventArgs());
            }

            // And resume async read
            StartReadingAsync();
        }

        //
        // Let our parent code get the pipe id
        //
        internal override int PipeId()
        {
            return Id;
        }

        //
        // To detect redundant calls
        //
        private bool disposedValue = false;
        
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (m_Pipe != null)
                    {
                        try
                        {
                            m_Pipe.Close();
                        }
                        catch (Exception ex)
                        {
                            // Ignored
                        }

                        m_Pipe.Dispose();
                    }
                }
            }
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
