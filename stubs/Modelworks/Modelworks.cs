// Stand-in for the host IDE's Modelworks.dll: the services it hands a command assembly, and a plain
// console host that implements them. The IDE itself can't be had.
using System;
using System.IO;

namespace Modelworks
{
	public interface IXHost
	{
		void alert (string message);
		object getOutput (string name, bool activate);
	}

	public interface IXOutput
	{
		void clear (object options);
		void writeMessage (string path, int line, string message);
	}

	public interface IXFileUtilities
	{
		string getApplicationPath ();
	}

	public class StandInHost : IXHost, IXOutput, IXFileUtilities
	{
		public void alert (string message)
		{
			Console.WriteLine (message);
		}

		// Every pane is the console.
		public object getOutput (string name, bool activate)
		{
			return this;
		}

		// A console has nothing to clear.
		public void clear (object options)
		{
		}

		public void writeMessage (string path, int line, string message)
		{
			Console.WriteLine (path + "(" + line + "): " + message);
		}

		// The folder that holds Ide/Lib/; the AppDomain's base directory is bin/Ide/Lib/ even where
		// assemblies are shadow-copied.
		public string getApplicationPath ()
		{
			return Path.GetFullPath (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
		}
	}
}
