/*
 * Signature for handlers told that a subtree read has completed.
 */
namespace renvevio.JabberLib.Connection
{
    public delegate void ReadSubtreeCompleteHandler(object sender,
        ReadSubtreeCompleteEventArgs e);
}
