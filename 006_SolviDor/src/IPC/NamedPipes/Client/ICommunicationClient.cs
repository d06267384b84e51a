using System.Diagnostics.CodeAnalysis;

namespace SolviDor.IPC.NamedPipes.Client
{
	/// <summary>
	/// Only visible inside this assembly. Sending is not always possible, so check the SendResult
	/// from SendMessage.
	/// </summary>
	[SuppressMessage("Design", "CA1010:Generic interface should also be implemented", Justification = "partial code")]
	internal interface ICommunicationClient
	{
		/// <summary>
		/// Reconnect towards the server
		/// </summary>
		void Start();

		/// <summary>
		/// Disconnect from the server.
		/// </summary>
		void Stop();

		/// <summary>
		/// Send a new message to the server, case sending is possible.
		/// </summary>
		/// <param name="message"></param>
		Task<SendResult> SendMessage(string message);
	}
}
