/*
 * Signature for handlers told that the roster has finished loading.
 */
using System;

namespace renvevio.JabberLib.Managers
{
    public delegate void RosterFinishedEventHandler(object sender,
        EventArgs e);
}
