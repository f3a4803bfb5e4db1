/*
 * Signature for handlers told that a connection finished.
 */
using System;

namespace renvevio.JabberLib.Delegates
{
    public delegate void ConnectionFinishedHandler(object sender, EventArgs e);
}
