/*
 * Signature for handlers told that a read has completed.
 */
namespace renvevio.JabberLib.Connection
{
    public delegate void ReadCompleteHandler(object sender, ReadCompleteEventArgs e);
}
