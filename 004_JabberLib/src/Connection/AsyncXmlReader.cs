using System;
using System.IO;
using System.Xml;
using renvevio.JabberLib.Utility;

namespace renvevio.JabberLib.Connection
{
	/// <summary>
	/// Result is false when no node was read, the read threw an XmlException, or the stream failed.
	/// Reader is the shared base reader.
	/// </summary>
	public class ReadCompleteEventArgs : EventArgs
	{
		private readonly XmlReader reader;
		private readonly bool result;

		public ReadCompleteEventArgs(XmlReader reader, bool result)
		{
			this.reader = reader;
			this.result = result;
		}

		public XmlReader Reader
		{
			get
			{
				return reader;
			}
		}

		public bool Result
		{
			get
			{
				return result;
			}
		}
	}

	/// <summary>
	/// Subtree is null when ReadSubtree was called off an element or the stream failed.
	/// </summary>
	public class ReadSubtreeCompleteEventArgs : EventArgs
	{
		private readonly XmlReader reader;
		private readonly XmlReader subtree;

		public ReadSubtreeCompleteEventArgs(XmlReader reader, XmlReader subtree)
		{
			this.reader = reader;
			this.subtree = subtree;
		}

		public XmlReader Reader
		{
			get
			{
				return reader;
			}
		}

		public XmlReader Subtree
		{
			get
			{
				return subtree;
			}
		}
	}

	/// <summary>
	/// Provides several asynchronous methods on an <see cref="XmlReader"/> object.
	/// </summary>
	public class AsyncXmlReader
	{
		#region Delegate declarations
		private delegate bool ReadHandler();
		private delegate XmlReader ReadSubtreeHandler();
		private delegate bool ReadToFollowingHandler(string name);
		#endregion

		#region Public events
		/// <summary>
		/// Raised when an asynchronous call to <see cref="Read"/> is completed.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This event fires whether <see cref="Read"/> successfully reads a node or no node. 
		/// Applications must be prepared to handle the event; subscribers of this event will not receive exceptions thrown 
		/// in the worker thread and in many cases will dereference a <b>null</b> object to begin processing.
		/// </para>
		/// <para>
		/// It is important to note that this event raised on a background thread.
		/// </para>
		/// </remarks>
		public event ReadCompleteHandler ReadComplete;

		/// <summary>
		/// Raised when an asynchronous call to <see cref="ReadToFollowing"/> is completed.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This event fires whether <see cref="ReadToFollowing"/> successfully reads a node or no node. 
		/// Applications must be prepared to handle the event; subscribers of this event will not receive exceptions thrown 
		/// in the worker thread and in many cases will dereference a <b>null</b> object to begin processing.
		/// </para>
		/// <para>
		/// It is important to note that this event raised on a background thread.
		/// </para>
		/// </remarks>
		public event ReadCompleteHandler ReadToFollowingComplete;

		/// <summary>
		/// Raised when an asynchronous call to <see cref="ReadSubtree"/> is completed.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This event fires whether or not <see cref="ReadSubtree"/> successfully creates a new <see cref="XmlReader"/> 
		/// object. Applications must be prepared to handle the event; subscribers of this event 
		/// will not receive exceptions thrown in the worker thread and in many cases will dereference a <b>null</b> object 
		/// to begin processing.
		/// </para>
		/// <para>
		/// It is important to note that this event raised on a background thread.
		/// </para>
		/// </remarks>
		public event ReadSubtreeCompleteHandler ReadSubtreeComplete;
		#endregion

		#region Private fields
		private readonly Stream baseStream;
		private readonly XmlReaderSettings settings;
		/// <summary>
		/// Created on the first read, on the thread doing that read, so Base is null until then.
		/// </summary>
		private XmlReader reader;
		/// <summary>
		/// Set by CheckAsync under the lock and cleared by each core method on every way out, so
		/// only one read, synchronous or asynchronous, runs at a time.
		/// </summary>
		private bool isBusy;
		/// <summary>
		/// Lets the core methods tell an IOException caused by Close from a network failure.
		/// </summary>
		private bool isClosing;
		#endregion

		#region Public constructors
		public AsyncXmlReader(Stream stream)
			: this(stream, null)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="AsyncXmlReader"/> class with the specified 
		/// <see cref="XmlReaderSettings"/>.
		/// </summary>
		public AsyncXmlReader(Stream stream, XmlReaderSettings settings)
		{
			baseStream = stream;
			this.settings = settings;
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Closes the stream, including the underlying reader, and leaves the <see cref="XmlReader"/>, 
		/// <see cref="AsyncXmlReader"/>, and the underlying stream in an unusable state.
		/// </summary>
		/// <remarks>
		/// <para>
		/// If a call is made to <c>Close</c> while a thread is waiting for data to be read from the network, 
		/// <see cref="Close"/> will not block waiting on all asynchronous calls to complete. The underlying 
		/// <see cref="Stream"/> is closed and the reader is marked as unusable, after which point further 
		/// processing on the worker thread will result in <see cref="IOException"/>.
		/// </para>
		/// </remarks>
		public void Close()
		{
			// Set before the reader is closed, so the worker sees it when its read then fails.
			isClosing = true;
			// Read* may attempt to write to the reader while Close is
			// attempting to close the reader, resulting in an exception
			// (and attendant output).  We like to keep error-free output.

			if (reader != null)
			{
				reader.Close();
			}

			// Allow Close in other threads to continue
			isBusy = false;
		}
		#endregion

		#region Asynchronous operations
		/// <summary>
		/// Initiates an asynchronous call to <see cref="Read"/>.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This method is a thin wrapper around <see cref="Read"/> that executes it on a background thread using the 
		/// <see cref="System.Threading.ThreadPool"/> class.
		/// </para>
		/// <para>
		/// The thread for asynchronous core of this method is marked as a background thread, meaning the CLR will not 
		/// delay shutting down while waiting for the thread to complete.
		/// </para>
		/// </remarks>
		public void ReadAsync()
		{
			CheckAsync();

			ReadHandler invoker = new ReadHandler(ReadCore);
			// The invoker is passed as state so EndRead can call EndInvoke on it. EndRead runs on
			// a pool thread.
			invoker.BeginInvoke(new AsyncCallback(EndRead), invoker);
		}

		/// <summary>
		/// Initiates an asynchronous call to <see cref="ReadToFollowing"/>.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This method is a thin wrapper around <see cref="ReadToFollowing"/> that executes it on a background thread 
		/// using the <see cref="System.Threading.ThreadPool"/> class.
		/// </para>
		/// <para>
		/// The thread for asynchronous core of this method is marked as a background thread, meaning the CLR will not delay 
		/// shutting down while waiting for the thread to complete.
		/// </para>
		/// </remarks>
		public void ReadToFollowingAsync(string name)
		{
			CheckAsync();

			ReadToFollowingHandler invoker = new ReadToFollowingHandler(ReadToFollowingCore);
			invoker.BeginInvoke(name, new AsyncCallback(EndReadToFollowing), invoker);
		}

		/// <summary>
		/// Initiates an asynchronous call to <see cref="ReadSubtree"/>.
		/// </summary>
		public void ReadSubtreeAsync()
		{
			CheckAsync();

			ReadSubtreeHandler invoker = new ReadSubtreeHandler(ReadSubtreeCore);
			invoker.BeginInvoke(new AsyncCallback(EndReadSubtree), invoker);
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Gets a value indicating whether the object is currently reading asynchronously.
		/// </summary>
		public bool IsBusy
		{
			get { return isBusy; }
		}

		/// <summary>
		/// Gets the underlying <see cref="XmlReader"/> object.
		/// </summary>
		public XmlReader Base
		{
			get { return reader; }
		}
		#endregion

		#region Synchronous core methods
		/// <summary>
		/// Reads the next node from the stream.
		/// </summary>
		public bool Read()
		{
			// Synchronous reads take the same busy flag, so they throw while an asynchronous read
			// is running.
			CheckAsync();
			return ReadCore();
		}

		/// <summary>
		/// Reads the next node from the stream.
		/// </summary>
		private bool ReadCore()
		{
			EnsureReader();

			bool result = false;
			try
			{
				// A false result with no exception means there are no more nodes.
				result = reader.Read();

				// Skip the XML processing instruction, if present
				if (result && reader.NodeType == XmlNodeType.XmlDeclaration)
				{
					// The result stays true, and the reader is left on the node after the
					// declaration.
					reader.Skip();
				}
			}
			catch (XmlException x)
			{
				// XmlExceptions are benign and may in many cases be ignored
				// We'll log it and move on
				Logging.LogString("Caught XmlException in AsyncXmlReader.ReadCore: {0}", x);
			}
			catch (Exception x) when (x is IOException || isClosing)
			{
				// Don't raise an exception when our stream closes because we
				// were closed by another thread's Close call
				if (!isClosing)
				{
					// The filter also takes exceptions of any type once Close has begun. Those are
					// swallowed, and the read returns the result reached so far.
					Logging.LogString("Caught IOException in AsyncXmlReader.ReadCore: {0}", x);
					// Cleared before the rethrow, or every later call would be refused as busy.
					isBusy = false;
					throw;
				}
			}

			isBusy = false;
			return result;
		}

		/// <summary>
		/// Reads the stream until it finds a child element with the specified name.
		/// </summary>
		public bool ReadToFollowing(string name)
		{
			CheckAsync();
			return ReadToFollowingCore(name);
		}

		/// <summary>
		/// Reads the stream until it finds a child element with the specified name.
		/// </summary>
		private bool ReadToFollowingCore(string name)
		{
			EnsureReader();
			bool result = false;
			try
			{
				// Unlike ReadCore, this catches only IOException while closing; other exception
				// types go to the caller.
				result = reader.ReadToFollowing(name);

				// Skip the XML processing instruction, if present
				if (result && reader.NodeType == XmlNodeType.XmlDeclaration)
				{
					reader.Skip();
				}
			}
			catch (XmlException x)
			{
				// XmlExceptions are benign and may in many cases be ignored
				// We'll log it and move on
				Logging.LogString("Caught XmlException in AsyncXmlReader.ReadToFollowingCore: {0}", x);
			}
			catch (IOException x)
			{
				// Don't raise an exception when our stream closes because we
				// were closed by another thread's Close call
				if (!isClosing)
				{
					Logging.LogString("Caught IOException in AsyncXmlReader.ReadCore: {0}", x);
					isBusy = false;
					throw;
				}
			}

			isBusy = false;
			return result;
		}

		/// <summary>
		/// Creates a new <see cref="XmlReader"/> instance that can be used to read the current node and all its descendants.
		/// </summary>
		public XmlReader ReadSubtree()
		{
			CheckAsync();
			return ReadSubtreeCore();
		}

		/// <summary>
		/// Creates a new <see cref="XmlReader"/> instance that can be used to read the current node and all its descendants.
		/// </summary>
		private XmlReader ReadSubtreeCore()
		{
			EnsureReader();
			XmlReader result = null;

			try
			{
				// The subtree reader moves the base reader. It should be read to its end or closed
				// before the base reader is used again.
				result = reader.ReadSubtree();
			}
			catch (InvalidOperationException x)
			{
				// InvalidOperationExceptions are benign and may in many cases
				// be ignored.  In fact, reader will only set this if we've
				// been called on a non-element node.
				// We'll log it and move on
				Logging.LogString("Caught InvalidOperationException in AsyncXmlReader.ReadSubtreeCore: {0}", x);
			}
			catch (IOException x)
			{
				// Don't raise an exception when our stream closes because we
				// were closed by another thread's Close call
				if (!isClosing)
				{
					Logging.LogString("Caught IOException in AsyncXmlReader.ReadCore: {0}", x);
					isBusy = false;
					throw;
				}
			}

			isBusy = false;
			return result;
		}
		#endregion

		#region Asynchronous cleanup methods
		private void EndRead(IAsyncResult res)
		{
			bool result = false;
			ReadHandler invoker = res.AsyncState as ReadHandler;
			if (invoker != null)
			{
				try
				{
					// EndInvoke rethrows what the read threw; an IOException leaves the result
					// false.
					result = invoker.EndInvoke(res);
				}
				catch (IOException)
				{
					// a network error, logged by the read: the subscribers learn of it by the result
				}
			}
			// Raised after every read, failed ones included.
			if (ReadComplete != null)
			{
				ReadComplete(this, new ReadCompleteEventArgs(reader, result));
			}
		}

		private void EndReadToFollowing(IAsyncResult res)
		{
			bool result = false;
			ReadToFollowingHandler invoker = res.AsyncState as ReadToFollowingHandler;
			if (invoker != null)
			{
				try
				{
					result = invoker.EndInvoke(res);
				}
				catch (IOException)
				{
					// a network error, logged by the read: the subscribers learn of it by the result
				}
			}
			if (ReadToFollowingComplete != null)
			{
				ReadToFollowingComplete(this, new ReadCompleteEventArgs(reader, result));
			}
		}

		private void EndReadSubtree(IAsyncResult res)
		{
			XmlReader result = null;
			ReadSubtreeHandler invoker = res.AsyncState as ReadSubtreeHandler;
			if (invoker != null)
			{
				try
				{
					result = invoker.EndInvoke(res);
				}
				catch (IOException)
				{
					// a network error, logged by the read: the subscribers learn of it by the result
				}
			}
			if (ReadSubtreeComplete != null)
			{
				ReadSubtreeComplete(this, new ReadSubtreeCompleteEventArgs(reader, result));
			}
		}
		#endregion

		#region Private methods
		private void CheckAsync()
		{
			// Check and set under one lock, so two callers cannot both find the flag clear.
			lock(this)
			{
				if (isBusy)
				{
					throw new InvalidOperationException("A previous call to a Read*Async method has not completed");
				}
				isBusy = true;
			}
		}

		private void EnsureReader()
		{
			lock (this)
			{
				// The lock keeps two first reads from each creating a reader over the same stream.
				if (reader == null)
				{
					reader = XmlReader.Create(baseStream, settings);
				}
			}
		}
		#endregion
	}
}
