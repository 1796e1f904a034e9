using System;

namespace KIPClient
{
	/// <summary>
	/// Example client: sends the PIN given as the first argument to the service and prints its answer.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			Console.WriteLine(new KIPCommon.Service().DoRequestAccess(args[0]));
		}
	}
}
