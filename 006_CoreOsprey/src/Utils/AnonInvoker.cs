/*
 * A parameterless void delegate type, for passing a block of code to be invoked later.
 */
namespace renvevio.shaim.Utils
{
  public delegate void AnonInvoker();
}
