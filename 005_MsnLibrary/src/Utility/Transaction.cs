/*
 * Represents one command sent through a CommandProcessor, holding its name, formatted parameters,
 * optional payload and id, and writes itself as a text line through ToString. A one-shot timer
 * started in the constructor raises TransactionTimeout after 60 seconds unless StopTimeout is
 * called first. Errors reach TransactionError handlers through RaiseError.
 */
using System.Threading;

namespace renvevio.MsnLib.Utility
{
    public class Transaction
    {
        private CommandProcessor _proc;
        private string _command;
        private string _parameters;
        private byte[] _payload;
        private object _data;
        /// <summary>
        /// Stays -1 until ID is assigned.
        /// </summary>
        private int _trid = -1;
        private bool _appendnewline = true;
        private MsnCommand _dependent;

        private Timer _timeout;

        public event TransactionErrorHandler TransactionError;
        public event TransactionTimeoutHandler TransactionTimeout;

        /// <summary>
        /// Parameters are run through string.Format only when a format is given; otherwise the
        /// arguments are ignored and Parameters stays null. The timer starts here, so the 60000 ms
        /// count runs from construction, not from Send.
        /// </summary>
        public Transaction(CommandProcessor processor, string command, string commandformat, params object[] parameters)
        {
            _proc = processor;
            _command = command;
            if (!string.IsNullOrEmpty(commandformat))
            {
                _parameters = string.Format(commandformat, parameters);
            }
            _timeout = new Timer(TimeoutOccured, null, 60000, Timeout.Infinite);
        }


        #region Properties

        public CommandProcessor CmdProc
        {
            get { return _proc; }
            set { _proc = value; }
        }

        public int ID
        {
            get { return _trid; }
            set { _trid = value; }
        }

        public string Command
        {
            get { return _command; }
            set { _command = value; }
        }

        public string Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        public byte[] Payload
        {
            get { return _payload; }
            set { _payload = value; }
        }

        public object Data
        {
            get { return _data; }
            set { _data = value; }
        }

        public bool AppendNewLine
        {
            get { return _appendnewline; }
            set { _appendnewline = value; }
        }

        public MsnCommand Dependent
        {
            get { return _dependent; }
            set { _dependent = value; }
        }

        #endregion

        #region Methods


        public void Send()
        {
            _proc.SendTransaction(this);
        }

        public void SetTriggeringCommand(MsnCommand command)
        {
            _dependent = command;
        }

        public void ClearTriggeringCommand()
        {
            if (_dependent != null)
            {
                _dependent = null;
            }
        }

        /// <summary>
        /// Sets both due time and period to infinite, so the timer does not fire.
        /// </summary>
        public void StopTimeout()
        {
            _timeout.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Returns whether any handler was subscribed, so false means the error reached no handler.
        /// </summary>
        public bool RaiseError(int error)
        {
            if (TransactionError != null)
            {
                TransactionError(this, error);
            }
            return TransactionError != null;
        }

        private void TimeoutOccured(object res)
        {
            StopTimeout();
            if (TransactionTimeout != null)
            {
                TransactionTimeout(this);
            }
        }

        /// <summary>
        /// With parameters the line is command, id and parameters: command "ABC", ID 7 and
        /// parameters "x y" give "ABC 7 x y\r\n". Without parameters only the command is written,
        /// with no id, as "ABC\r\n". AppendNewLine false drops the trailing CRLF.
        /// </summary>
        public override string ToString()
        {
            string res = "";
            if (!string.IsNullOrEmpty(_parameters))
            {
                res = string.Format("{0} {1} {2}", _command, _trid, _parameters);
            }
            else
            {
                res = string.Format("{0}", _command);
            }
            if (!_appendnewline)
            {
                return res;
            }
            return res + "\r\n";
        }
        #endregion

    }
}
