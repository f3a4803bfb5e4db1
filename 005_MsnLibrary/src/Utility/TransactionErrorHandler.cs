/*
 * Callback taking a Transaction and an integer error code.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void TransactionErrorHandler(Transaction trans, int error);
}
