/*
 * Five login stages with explicit values zero through four, in order.
 */
namespace renvevio.MsnLib
{
	public enum LoginStep
	{
		StepOneConnectedToServer = 0,
		StepTwoConnectedToNexus = 1,
		StepThreeConnectedToLoginServer = 2,
		StepFourAuthenticated = 3,
		StepFiveSyncing = 4,
	}
}
