/*
 * Exchanges JSON-encoded PipeCommand objects over a named-pipe stream that a subclass supplies
 * through SetPipeStream. SendCommandAsync serializes a command and writes its bytes in one write.
 * StartReadingAsync starts a read loop: each completed read is decoded as one PipeCommand and
 * passed to ReadDataEvent handlers, then the next read is started. A zero-byte or failed read
 * closes the stream, raises PipeClosedEvent and ends the loop. Close drains and disposes the
 * stream and clears the field, which makes the other methods do nothing from then on.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace RaptorPipes
{
    public abstract class BasicPipe
    {
        public static int MaxLen = 4096 ;
        protected string m_PipeName ;
        protected string m_DebugPipeName ;
        protected byte[] m_PipeBuffer = new byte[ MaxLen ] ;
        private PipeStream m_PipeStream = null ;

        internal abstract int PipeId() ;

        public event EventHandler<PipeEventArgs> ReadDataEvent ;
        public event EventHandler<EventArgs> PipeClosedEvent ;

        public BasicPipe( string debug_pipe_name )
        {
            m_DebugPipeName = debug_pipe_name ;
        }

        public bool IsConnected()
        {
            // This is false both before SetPipeStream is called and after Close has cleared the
            // field.
            return (( m_PipeStream != null ) && m_PipeStream.IsConnected ) ;
        }

        protected void SetPipeStream( PipeStream p )
        {
            m_PipeStream = p ;
        }

        protected string FullPipeNameDebug()
        {
           // For example, a debug name "A" and a pipe name "B" give "A-B".
           return ( m_DebugPipeName + "-" + m_PipeName ) ;
        }

        //*****************************************************************************************
        //  Close the pipe against further use
        //*****************************************************************************************
        public void Close()
        {
            if( m_PipeStream != null )
            {
                // WaitForPipeDrain blocks until the other end has read everything written, so
                // queued outgoing bytes are not dropped when the stream closes.
                if( m_PipeStream.IsConnected )
                {
                    m_PipeStream.WaitForPipeDrain() ;
                    m_PipeStream.Close() ;
                }

                // Dispose runs whether or not the pipe was still connected.
                m_PipeStream.Dispose() ;
                m_PipeStream = null ;
            }
        }

        //*****************************************************************************************
        //  Read from the pipe stream.
        //*****************************************************************************************
        public void StartReadingAsync()
        {
            // Do we even have a pipe stream to read from ?
            if( m_PipeStream == null )
            {
                return ;
            }

            // Each read gets its own buffer of MaxLen bytes, and the continuation decodes from
            // that buffer through its closure.
            byte[] buffer = new byte[ MaxLen ];

            m_PipeStream.ReadAsync(buffer, 0, MaxLen).ContinueWith((t) => {
                // The faulted and canceled states are tested first because reading t.Result on a
                // faulted task would throw.
                int readBytes = ( t.IsFaulted || t.IsCanceled ) ? 0 : t.Result;
                // A zero-byte or failed read means the pipe is closed or broken; reading stops
                // here and listeners get PipeClosedEvent.
                if (readBytes == 0)
                {
                    // The null-conditional is needed because Close may already have cleared the
                    // field while this read was pending.
                    m_PipeStream?.Close();
                    PipeClosedEvent?.Invoke(this, new EventArgs());
                    return;
                }

                // Post-process
                if (ReadDataEvent != null )
                {
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer( typeof( PipeCommand )) ;
                    // Only the bytes actually read are decoded; one read is assumed to hold
                    // exactly one whole JSON command of at most MaxLen bytes. A read that does not
                    // decode, or whose handler fails, is dropped and reading goes on.
                    try
                    {
                        using( var inputMemoryStream = new MemoryStream( buffer, 0, readBytes ))
                        {
                            ReadDataEvent.Invoke( this, new PipeEventArgs((PipeCommand)dataContractJsonSerializer.ReadObject( inputMemoryStream ))) ; 
                        }
                    }
                    catch( Exception )
                    {
                    }
                }

                // The next read is started from inside the continuation, so the loop does not
                // deepen the call stack. It stops at the null check once Close has cleared the
                // stream.
                StartReadingAsync();
            });
        }

        //*****************************************************************************************
        //  Write byte data to the pipe
        //*****************************************************************************************
        protected Task WriteByteArray(byte[] message )
        {
            if( m_PipeStream == null )
            {
                // When there is no stream or it is not connected, null is returned instead of a
                // Task, so a caller must check the result before awaiting it.
                return null ;
            }

            if( m_PipeStream.IsConnected )
            {
                return m_PipeStream.WriteAsync( message, 0, message.Length ) ;
            }

            return null ;
        }

        public Task SendCommandAsync( PipeCommand pCmd )
        {
            // The serializer is built from the command's runtime type. The whole JSON text is
            // built in memory first, and the resulting byte array is written in a single
            // WriteAsync call.
            DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer( pCmd.GetType()) ;
            var outputMemoryStream = new MemoryStream();
            dataContractJsonSerializer.WriteObject( outputMemoryStream, pCmd );
            return WriteByteArray( outputMemoryStream.ToArray()) ;
        }
    }

    /// <summary>
    /// Carries the decoded command to ReadDataEvent handlers.
    /// </summary>
    public class PipeEventArgs : EventArgs
    {
        public PipeCommand m_cmd;

        public PipeEventArgs(PipeCommand cmd)
        {
            m_cmd = cmd;
        }
    }

    /// <summary>
    /// The JSON keys are the field names "m_Command" and "m_message", so renaming either field
    /// changes what the other end of the pipe must send and expect.
    /// </summary>
    [DataContract]
    public class PipeCommand
    {
        // Command
        [DataMember]
        public string m_Command ;

        // arguments to the command
        [DataMember]
        public string m_message ;

        public PipeCommand( string command, string message )
        {
            m_Command = command ;
            m_message = message ;
        }

        public string GetCommand()
        {
            return m_Command ;
        }

        public string GetMessage()
        {
            return m_message ;
        }
    }

    public enum PipeCommands
    {
        StartServer,
        StopServer,
        RestartServer,
        GetPort,
        SetPort,
        GetStatus,
        GetTrayAutoLoad,
        SetTrayAutoLoad,
        GetServerRoot,
        LaunchInstaller,
        InstallStarted,
        InstallComplete,
        LaunchUI,
        GetMessage,
        APP_COMMAND_LED
    } 

    /// <summary>
    /// Carries the tray's message of an installer that started or completed.
    /// </summary>
    public class ScannerInstallEventArgs : EventArgs
    {
        public string message;

        public ScannerInstallEventArgs(string message)
        {
            this.message = message;
        }
    }
}
