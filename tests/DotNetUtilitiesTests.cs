/*
 * Each test gets a fresh DotNetUtilities from Host.Start and sends Console output into its own
 * StringWriter, so assertions see only what the host printed during that test. Scripts are written
 * to uniquely named temp files with the extension under test. The cases cover DoCommand's alert,
 * parameter signature strings, bottom-up pixel mapping with a 16-bit depth rejected, a C# build
 * with an added reference, compile errors tagged with their line, Visual Basic builds, and unknown
 * extensions.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

// Runs DotNetUtilities with the stand-in host registered as the example registers it, and reads
// what the host prints.
public class DotNetUtilitiesTests
{
	readonly DotNetUtilities utilities = Host.Start ();
	readonly StringWriter console = new StringWriter ();

	public DotNetUtilitiesTests ()
	{
		Console.SetOut (console);
	}

	static string Script (string extension, string code)
	{
		// Format "N" gives 32 hex digits without dashes, so names from different tests don't
		// clash.
		string path = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N") + extension);
		File.WriteAllText (path, code);
		return path;
	}

	[Fact]
	public void DoCommandAlerts ()
	{
		((IModelworks.Command)utilities).DoCommand (0, null);
		// Exact equality holds because this test's writer starts empty.
		Assert.Equal ("This assembly is used internally" + Environment.NewLine, console.ToString ());
	}

	[Fact]
	public void GetParameterSignatureGivesTypeAndName ()
	{
		MethodInfo remove = typeof (string).GetMethod ("Remove", new [] { typeof (int), typeof (int) });
		Assert.Equal ("Int32 count", utilities.GetParameterSignature (remove.GetParameters () [1]));
		// A return parameter has no name, so only its type appears; a plain string argument gives
		// "".
		Assert.Equal ("String", utilities.GetParameterSignature (remove.ReturnParameter));
		Assert.Equal ("", utilities.GetParameterSignature ("count"));
	}

	[Fact]
	public void GetSharedBitmapPutsLastRowOnTop ()
	{
		// One pixel a row, as libgdiplus reads wrapped 24-bit rows at four bytes a pixel; rows padded to
		// four bytes: blue, then red (bytes are blue, green, red).
		IntPtr scan0 = Marshal.AllocHGlobal (8);
		// With a stride of 4, row 0 holds 255,0,0 (blue) at offset 0 and row 1 holds 0,0,255 (red)
		// at offset 4.
		Marshal.Copy (new byte [] { 255, 0, 0, 0, 0, 0, 255, 0 }, 0, scan0, 8);
		try {
			Bitmap bitmap = utilities.GetSharedBitmap (1, 2, 4, scan0.ToInt64 (), 24);
			// Red is the buffer's second row, so the bitmap's top row comes from the last row in
			// memory.
			Assert.Equal (Color.Red.ToArgb (), bitmap.GetPixel (0, 0).ToArgb ());
			Assert.Equal (Color.Blue.ToArgb (), bitmap.GetPixel (0, 1).ToArgb ());
			// The same buffer read at 16 bits per pixel gives null.
			Assert.Null (utilities.GetSharedBitmap (1, 2, 4, scan0.ToInt64 (), 16));
		}
		finally {
			// The buffer is freed even when an assertion throws.
			Marshal.FreeHGlobal (scan0);
		}
	}

	[Fact]
	public void GetAssemblyBuildsCSharpWithExtraReference ()
	{
		// The leading //@ line names the reference that the script's XmlDocument use needs.
		Assembly assembly = utilities.GetAssembly (Script (".cs", "//@ /r:System.Xml.dll\n" +
			"public class Script { public static string Run () { return new System.Xml.XmlDocument ().CreateElement (\"job\").OuterXml; } }\n"));
		Assert.Equal ("<job />", assembly.GetType ("Script").GetMethod ("Run").Invoke (null, null));
	}

	[Fact]
	public void GetAssemblyWritesErrorsWithTheirLine ()
	{
		string path = Script (".cs", "public class Script {\n\tpublic int Run () { return missing; }\n}\n");
		Assert.Null (utilities.GetAssembly (path));
		Assert.Contains (path + "(2): ", console.ToString ());
	}

	[Fact]
	public void GetAssemblyBuildsVisualBasic ()
	{
		Assembly assembly = utilities.GetAssembly (Script (".vb",
			"Public Class Script\n\tPublic Shared Function Run () As Integer\n\t\tReturn 42\n\tEnd Function\nEnd Class\n"));
		Assert.Equal (42, assembly.GetType ("Script").GetMethod ("Run").Invoke (null, null));
	}

	[Fact]
	public void GetAssemblyAlertsUnknownExtension ()
	{
		Assert.Null (utilities.GetAssembly (Script (".txt", "text")));
		Assert.Equal ("Compiler for .txt not found" + Environment.NewLine, console.ToString ());
	}
}
