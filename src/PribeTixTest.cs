/*
 * Placeholder runner that only sleeps the calling thread for one second.
 */
namespace PribeTix
{
	class PribeTixTest
	{
		public static void Run(PribeTix pribeTix)
		{
			System.Threading.Thread.Sleep(1000);
		}
	}
}
