/*
 * Callback taking only the Transaction, with no timeout details.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void TransactionTimeoutHandler(Transaction trans);
}
