namespace BradaTro.Enveloping
{
	using System;
	using BradaTro.PoolBuilder;

	/// <summary>
	/// Runs the Enveloper on its own as the Attendant runs it: Init with a console host, Start,
	/// and Stop when Enter is pressed.
	/// </summary>
	public class Program
	{
		public static int Main()
		{
			Enveloper enveloper = new Enveloper();
			if(!enveloper.Init(new SVCHost()) || !enveloper.Start())
				return 1;
			Console.WriteLine("Enveloper running; press Enter to stop.");
			Console.ReadLine();
			enveloper.Stop();
			return 0;
		}
	}
}
