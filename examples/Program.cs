/*
 * Prints the parameters that the script in args[0] declares, turns each later argument into a
 * variable, runs the script in a new browser, then prints the final page's title and URL.
 */
using System;
using System.Collections;
using Syvetix;

/// <summary>
/// Runs an XML script: Example.exe script.xml [@name=value ...]
/// </summary>
class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		foreach (WebAutomater.Parameter p in WebAutomater.GetParameters(args[0]))
			Console.WriteLine(p);
		Hashtable vars = new Hashtable();
		for (int i = 1; i < args.Length; i++)
			vars[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
		using (WebAutomater wa = new WebAutomater())
		{
			wa.RunXml(args[0], vars);
			Console.WriteLine(wa.GetTitle());
			Console.WriteLine(wa.LocationURL);
		}
	}
}
