using System;
using System.IO;
namespace renvevio.shaim
{
	/// <summary>
	/// Describes an incoming or outgoing file transfer
	/// </summary>
	public class ShaimFileTransfer
	{
		/// <summary>
		/// Set by the field initializer, so TransferStart is the local time this object was
		/// created, not when the first byte moved.
		/// </summary>
		private readonly DateTime transferstart = DateTime.Now;
		private readonly ShaimContact other;
		private readonly IProtocolPlugin parent;
		private bool canceled;
		private bool complete;
		private object internalkey;
		private string localFileName;
		private string message;
		private bool receiving;
		private long size;
		private long transfered;
		/// <summary>
		/// Creates a new Shaim FileTransfer object
		/// </summary>
		/// <param name="parent">The object that created this one</param>
		/// <param name="other">The contact relevant to this object.  If you're initiating this object, the other contact is generally the recipient.</param>
		/// <param name="receiving">Whether this object is an incoming or outgoing file transfer</param>
		public ShaimFileTransfer(IProtocolPlugin parent, ShaimContact other, bool receiving)
		{
			this.parent = parent;
			this.other = other;
			this.receiving = receiving;
		}
		/// <summary>
		/// The contact relevant to this transfer.  If receiving, you can expect that this transfer came from Other.
		/// </summary>
		public ShaimContact Other
		{
			get { return other; }
		}
		/// <summary>
		/// Whether this object is an incoming or outgoing file transfer
		/// </summary>
		public bool Receiving
		{
			get { return receiving; }
		}
		/// <summary>
		/// Whether this object has been completed
		/// </summary>
		public bool Complete
		{
			get { return complete; }
			set { complete = value; }
		}
		/// <summary>
		/// Whether this object has been canceled
		/// </summary>
		public bool Canceled
		{
			get { return canceled; }
			set { canceled = value; }
		}
		/// <summary>
		/// Any file transfer message included with the incoming file, or a message indicating the status of an outgoing file if it's known, or null.
		/// </summary>
		public string Message
		{
			get { return message; }
			set { message = value; }
		}
		/// <summary>
		/// The local filename for the file being sent or received
		/// </summary>
		public string LocalFileName
		{
			get { return localFileName; }
		}
		/// <summary>
		/// The size of the file being transferred
		/// </summary>
		public long Size
		{
			get { return size; }
		}
		/// <summary>
		/// The internal key tracking this object.  Plugin use only.
		/// </summary>
		public object InternalKey
		{
			get { return internalkey; }
			set { internalkey = value; }
		}
		/// <summary>
		/// The protocol that initiated this object
		/// </summary>
		public IProtocolPlugin Parent
		{
			get { return parent; }
		}
		/// <summary>
		/// Initializes Shaim File Transfer object parameters for sending as per the passed-in filename. If the filename is invalid, the return value will be false.
		/// </summary>
		/// <param name="filename">The file to send</param>
		/// <returns>Boolean indicating whether the filename is valid for this object.</returns>
		public bool InitializeSendingParameters(string filename)
		{
			// File.Exists returns false for a missing file, a directory, or a null or malformed
			// path. On that path no state changes, so earlier settings stay.
			if (!File.Exists(filename))
				return false;
			// Overrides the direction given to the constructor.
			receiving = false;
			localFileName = filename;
			// Size is read once here. A later UpdateProgress call replaces it with the reported
			// total.
			size = new FileInfo(filename).Length;
			return true;
		}
		/// <summary>
		/// Initializes Shaim File Transfer object parameters for receiving at the given filename.
		/// </summary>
		/// <param name="filename">The local filename that this transfer will receive to.  Ensure that you have this filename - it will be overwritten if it exists.</param>
		/// <returns>Boolean indicating whether the filename can be used.</returns>
		public bool InitializeReceivingParameters(string filename)
		{
			// The path is not checked, so this always returns true. It also flips Receiving to
			// true whatever the constructor was given.
			receiving = true;
			localFileName = filename;
			return true;
		}
		/// <summary>
		/// Update the progress of the file transfer operation.
		/// </summary>
		/// <param name="xfer">The number of bytes transfered.</param>
		/// <param name="total">The total number of bytes to transfer.</param>
		public void UpdateProgress(long xfer, long total)
		{
			// The reported total overwrites Size. Neither value is range-checked, so xfer may
			// exceed total or be negative.
			size = total;
			transfered = xfer;
		}
		/// <summary>
		/// Progress of the current file transfer.  Please use <see cref="UpdateProgress"/>.
		/// </summary>
		public long Transfered
		{
			get { return transfered; }
			// Setting this directly leaves Size untouched, unlike UpdateProgress.
			set { transfered = value; }
		}
		/// <summary>
		/// The time that this file transfer began.
		/// </summary>
		public DateTime TransferStart
		{
			get { return transferstart; }
		}
	}
}
