using System.Diagnostics.CodeAnalysis;

namespace SolviDor.IPC.NamedPipes.Server
{
    [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Id is no keyword")]
    public interface ICommunicationServer
    {
        /// <summary>
        /// Overriding the standard named pipe ID, to allow multiple named pipe
        /// instances per IPC name (PipeInWin scheme).
        /// </summary>
        string Id { get; }
        /// <summary>
        /// Attach handlers before calling Start, because a client may connect or send as soon as
        /// the server runs.
        /// </summary>
        event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
        event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;
        /// <summary>
        /// Start the server, allowing multiple client connections.
        /// </summary>
        void Start();

        /// <summary>
        /// Stopping the server, this results in Closing all client connection.
        /// </summary>
        void Stop();
    }
}
