using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

namespace renvevio.MsnLib.Utility
{
	/// <summary>
	/// Sends transactions to the server connection and routes incoming commands to the handlers in
	/// its CommandRegistrar, matching replies to the transactions that caused them.
	/// </summary>
	public class CommandProcessor
	{
		private readonly Queue<Transaction> _sendqueue = new Queue<Transaction>();
		private readonly List<Transaction> _history = new List<Transaction>();
		private readonly CommandRegistrar _registry = new CommandRegistrar();
		private object _data;
		private Session _parent;
		private ServerConnection _conn;
		private bool _usethreadpooldispatch = false;
		private int _transID = 0;

		public CommandProcessor(Session parent)
		{
			_parent = parent;
		}

		/// <summary>
		/// Enqueues a transaction in the send queue. The transaction will be sent when the CommandProcessor is not locked
		/// </summary>
		/// <param name="trans">Transaction to enqueue</param>
		public void EnqueueTransaction(Transaction trans)
		{
			lock (_sendqueue)
				_sendqueue.Enqueue(trans);
		}

		/// <summary>
		/// Flushes all pending transactions in the sending queue out to the server
		/// </summary>
		public void FlushSendQueue()
		{
			// The lock is held for the whole flush, so EnqueueTransaction blocks until the queue
			// is empty.
			lock (_sendqueue)
				while (_sendqueue.Count > 0)
					this.SendTransaction(_sendqueue.Dequeue());
		}

		/// <summary>
		/// Sends a command to the server
		/// </summary>
		/// <param name="command">Command name to send to server</param>
		/// <param name="commandformat">Argument list for command in string formatter format</param>
		/// <param name="args">Arguments for formatter</param>
		public void SendCommand(string command, string commandformat, params object[] args)
		{
			SendTransaction(new Transaction(this, command, commandformat, args));
		}

		/// <summary>
		/// Sends a command to the server (exactly like SendCommand) but without a trailing newline. Used primarily for payload commands
		/// </summary>
		/// <param name="command">Command name to send to server</param>
		/// <param name="commandformat">Argument list for command in string formatter format</param>
		/// <param name="args">Arguments for formatter</param>
		public void SendCommandNoNewline(string command, string commandformat, params object[] args)
		{
			Transaction t = new Transaction(this, command, commandformat, args);
			t.AppendNewLine = false;
			this.SendTransaction(t);
		}

		/// <summary>
		/// Sends a transaction to the server
		/// </summary>
		/// <param name="trans">The Transaction to send to the server. If the transaction has a payload, no newline will be appended to the command send</param>
		public void SendTransaction(Transaction trans)
		{
			// The ID is assigned and the transaction recorded before the bytes go out, so a reply
			// that arrives at once can still be matched.
			trans.ID = NextTransactionID;
			lock (this._history)
				this._history.Add(trans);

			string transstring;
			int transbytecount;
			int size;
			byte[] packet;

			transstring = trans.ToString();
			// Sized in UTF-8 bytes, not characters, because the payload is copied in right after
			// the encoded text. A 13-byte command with a 120-byte payload makes a 133-byte packet.
			transbytecount = System.Text.UTF8Encoding.UTF8.GetByteCount(transstring);
			size = transbytecount;
			if (trans.Payload != null)
				size += trans.Payload.Length;
			packet = new byte[size];
			Array.Copy(System.Text.UTF8Encoding.UTF8.GetBytes(transstring), packet, transbytecount);
			Logging.WriteString(string.Format("Sending command {0}\r\n", transstring.Trim()));
			if (trans.Payload != null)
				Array.Copy(trans.Payload, 0, packet, transbytecount, trans.Payload.Length);

			this._conn.SendPacket(packet);
		}

		///<summary>Searches transaction history looking for the transaction by ID and returns it if found</summary>
		/// <param name="id">ID of Transaction to look for</param>
		private Transaction FindTransactionInHistory(int id)
		{
			// A matched transaction is taken out of the history, so only the first reply carrying
			// its ID finds it. If two entries share an ID, the last one wins.
			lock (this._history)
			{
				Transaction result = null;

				foreach (Transaction trans in this._history)
					if (trans.ID == id)
						result = trans;
				if (result != null)	// This weirdness is because you cannot remove items from a collection you're currently iterating over.
					this._history.Remove(result);
				return result;
			}
		}

		public void DispatchCommand(MsnCommand command)
		{
			Logging.WriteString(string.Format("Dispatching command {0}\r\n", command.ToString()));
			// With thread pool dispatch, commands may be handled out of order and at the same time
			// as each other.
			if (this._usethreadpooldispatch)
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessCommand), command);
			else
				this.ProcessCommand(command);
		}

		public void ProcessMessage(Message msg)
		{
			List<MessageHandler> handlers = _registry.GetHandlersForMessage(msg.ContentType);
			if (handlers != null)
				foreach (MessageHandler handler in handlers)
					handler.Invoke(this, msg);
		}

		/// <summary>
		/// Finds the command handlers to process the Command message referenced
		/// </summary>
		/// <param name="obj">Command to process</param>
		private void ProcessCommand(object obj)
		{
			if (!(obj is MsnCommand))
				return;
			MsnCommand command = obj as MsnCommand;

			int answerID = 0;
			List<CommandHandler> handlers;
			Transaction trans = null;
			bool bHandled = false;

			trans = FindTransactionInHistory(command.TransactionID);
			if (trans != null)
			{
				trans.StopTimeout();
				command.Reference = trans;
			}

			// Commands starting with digits are responses to sent commands
			if (command.Command[0] >= '0' && command.Command[0] <= '9')
			{
				// A code that does not parse leaves answerID at 0.
				int.TryParse(command.Command, out answerID);
				// A numeric reply with no matching transaction is dropped without reaching any
				// error handler.
				if (trans != null)
				{
					trans.RaiseError(answerID);
					foreach (CommandErrorHandler handler in _registry.GetHandlersForError(trans.Command))
						handler.Invoke(this, trans, answerID);
				}
				return;	// Numbered responses probably always mean something has gone wrong
			}

			// Without a transaction, handlers are looked up by the server command's name. With
			// one, they are looked up by the sent command and the reply's name.
			handlers = _registry.GetHandlersForCommand(trans == null ? null : trans.Command, command.Command);
			try
			{
				foreach (CommandHandler handler in handlers)
				{
					handler.Invoke(this, command);
					bHandled = true;
				}
			}
			catch (Exception e)
			{
				Logging.WriteString(string.Format("Caught unhandled exception {0}, command was: {1}", e.Message, command.ToString()));
				Logging.WriteString(e.StackTrace);
				// The exception is logged and rethrown, so a failing handler stops the remaining
				// handlers for this command.
				throw;
			}
			if (trans != null && trans.Dependent != null)
				trans.ClearTriggeringCommand();

		}

		public ServerConnection Connection
		{
			get { return this._conn; }
			set { this._conn = value; }
		}

		internal CommandRegistrar Registry
		{
			get { return this._registry; }
		}

		public object Data
		{
			get { return this._data; }
			set { this._data = value; }
		}

		public bool UseThreadPoolDispatch
		{
			get { return this._usethreadpooldispatch; }
			set { this._usethreadpooldispatch = value; }
		}

		#region Private Properties
		private int NextTransactionID
		{
			get
			{
				// IDs start at 1 and stay unique across threads.
				lock (this)
					return ++this._transID;
			}
		}
		#endregion
	}

	/// <summary>
	/// Maps names to handler lists. Registering the same handler twice makes it run twice, and null
	/// handlers are ignored.
	/// </summary>
	internal class CommandRegistrar
	{
		private readonly Dictionary<string, Dictionary<string, List<CommandHandler>>> _responsehandlers =
			new Dictionary<string, Dictionary<string, List<CommandHandler>>>();	// Command: Response name: handlers

		private readonly Dictionary<string, List<CommandHandler>> _serverhandlers =
			new Dictionary<string, List<CommandHandler>>();		// Command name: handlers

		private readonly Dictionary<string, List<CommandErrorHandler>> _errorhandlers =
			new Dictionary<string, List<CommandErrorHandler>>();	// Command name: handlers

		private readonly Dictionary<string, List<MessageHandler>> _msghandlers =
			new Dictionary<string, List<MessageHandler>>();		// HTTP content type: handlers

		private readonly Dictionary<string, int> _commandsneedingpayload =
			new Dictionary<string,int>();							// command: payload length

		#region Public Methods
		public List<MessageHandler> GetHandlersForMessage(string contenttype)
		{
			// Content types are lowercased both here and when registering, so matching ignores
			// case.
			string ct = contenttype.ToLower();
			if (this._msghandlers.ContainsKey(ct))
				return this._msghandlers[ct];
			else
				return null;
		}

		public List<CommandHandler> GetHandlersForCommand(string cmd, string answer)
		{
			Dictionary<string, List<CommandHandler>> resultsdict = null;
			if (cmd == null)
				resultsdict = this._serverhandlers;
			else if (this._responsehandlers.ContainsKey(cmd))
				resultsdict = this._responsehandlers[cmd];

			if (resultsdict != null && resultsdict.ContainsKey(answer))
				return resultsdict[answer];
			else
				return new List<CommandHandler>();
		}

		public List<CommandErrorHandler> GetHandlersForError(string cmd)
		{
			if (this._errorhandlers.ContainsKey(cmd))
				return this._errorhandlers[cmd];
			else
				return new List<CommandErrorHandler>();
		}

		public void Clear()
		{
			// Lists are emptied but their keys stay, so later registrations reuse them.
			foreach (KeyValuePair<string, List<MessageHandler>> pair in this._msghandlers)
				pair.Value.Clear();
			foreach (KeyValuePair<string, List<CommandErrorHandler>> pair in this._errorhandlers)
				pair.Value.Clear();
			foreach (KeyValuePair<string, List<CommandHandler>> pair in this._serverhandlers)
				pair.Value.Clear();
			foreach (KeyValuePair<string, Dictionary<string, List<CommandHandler>>> bigpair in this._responsehandlers)
			{
				foreach (KeyValuePair<string, List<CommandHandler>> pair in bigpair.Value)
					pair.Value.Clear();
				bigpair.Value.Clear();
			}
			this._commandsneedingpayload.Clear();
		}

		public void RegisterHandlerForServerResponse(string cmd, string answer, CommandHandler handler)
		{
			if (handler == null)
				return;
			if (!this._responsehandlers.ContainsKey(cmd))
				this._responsehandlers[cmd] = new Dictionary<string, List<CommandHandler>>();
			if (!this._responsehandlers[cmd].ContainsKey(answer))
				this._responsehandlers[cmd][answer] = new List<CommandHandler>();
			this._responsehandlers[cmd][answer].Add(handler);
		}

		public void RegisterHandlerForServerCommand(string cmd, CommandHandler handler)
		{
			if (handler == null)
				return;
			if (!this._serverhandlers.ContainsKey(cmd))
				this._serverhandlers[cmd] = new List<CommandHandler>();
			this._serverhandlers[cmd].Add(handler);
		}

		public void RegisterHandlerForError(string cmd, CommandErrorHandler handler)
		{
			if (handler == null)
				return;
			if (!this._errorhandlers.ContainsKey(cmd))
				this._errorhandlers[cmd] = new List<CommandErrorHandler>();
			this._errorhandlers[cmd].Add(handler);
		}

		public void RegisterHandlerForMessage(string contenttype, MessageHandler handler)
		{
			if (handler == null)
				return;
			string ct = contenttype.ToLower();
			if (!this._msghandlers.ContainsKey(ct))
				this._msghandlers[ct] = new List<MessageHandler>();
			this._msghandlers[ct].Add(handler);
		}
		#endregion
	}
}
