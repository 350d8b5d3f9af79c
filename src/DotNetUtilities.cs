/*
 * Compiles a C#, JScript or VB source file into an in-memory assembly for the host IDE, and also
 * wraps raw pixel memory in a Bitmap and formats a reflection parameter as "Type name". Every
 * method reads the host interface from the current AppDomain's "Modelworks.IXHost" data slot, so
 * the host must store it there first. GetAssembly reads the file and hands its text to
 * BuildAssembly. BuildAssembly chooses a compiler by extension, adds default references plus any
 * listed on a "//@" or "'@" first line via AddReferencedAssemblies, and writes compile errors to
 * the "Build" output pane.
 */
using System;
using IModelworks;
using System.Drawing;
using Microsoft.JScript;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;

public class DotNetUtilities : Command
{
	public DotNetUtilities()
	{
	}

	///////////////////////////////////////////////////////////////////////
	public void DoCommand (int commandID, object cookie)
	{
		Modelworks.IXHost host = 
			(Modelworks.IXHost)AppDomain.CurrentDomain.GetData ("Modelworks.IXHost");
		// The command ID and cookie are ignored; running it as a command only shows this alert.
		host.alert ("This assembly is used internally");
	}

	/////////////////////////////////////////////////////////////////
	/// Copies the pixel data from unmanaged memory and returns the  
	/// result as a bitmap object:
	/////////////////////////////////////////////////////////////////
	public Bitmap GetSharedBitmap (long width, long height, long stride, long scan0, long bitsPerPixel)
	{
		Modelworks.IXHost host = 
		(Modelworks.IXHost)AppDomain.CurrentDomain.GetData ("Modelworks.IXHost");
		Modelworks.IXOutput output = (Modelworks.IXOutput)host.getOutput ("Build",false);
		Bitmap bitmap = null;
		System.Drawing.Imaging.PixelFormat format;
		
		// Only 8, 24 and 32 bits per pixel are accepted; any other depth returns null with no
		// alert.
		if (bitsPerPixel == 24) format = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
		else if (bitsPerPixel == 32) format = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
		else if (bitsPerPixel == 8) format = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
		else return null;
		
		try {
			// The long arguments are cast to int, so each must fit in an int.
			bitmap = new System.Drawing.Bitmap ((int)width,(int)height,(int)stride,
		                                     format,new System.IntPtr (scan0));
			// Rotating 180 degrees and then flipping on X is the same as a vertical flip, so the
			// first row in memory ends up at the bottom of the image.
			if (bitmap != null) bitmap.RotateFlip (System.Drawing.RotateFlipType.Rotate180FlipX);
		}
		catch (Exception ex) 
		{
			// If the constructor throws, bitmap is still null and null is returned after the
			// alert.
			host.alert (ex.Message);
		}
		return bitmap;
	}
	
	///////////////////////////////////////////////////////////////////////		
	public string GetParameterSignature (object param)
	{
		try {
			// Any failure, such as param not being a ParameterInfo, falls through to an empty
			// string. A parameter "int count" yields "Int32 count", and an unnamed one yields just
			// "Int32".
			ParameterInfo p = (ParameterInfo)param;
			string s = p.ParameterType.Name;
			if ((s != null) && (p.Name != null) && (p.Name.Length > 0)) s += " " + p.Name;
			return s;
		}
		catch (Exception)
		{
		}
		return "";
	}

	//////////////////////////////////////////////////////////////////////////
	public Assembly GetAssembly (string path)
	{        
		Modelworks.IXHost host = 
			(Modelworks.IXHost)AppDomain.CurrentDomain.GetData ("Modelworks.IXHost");
		// Errors opening or reading the file are outside the try, so they propagate to the caller.
		using (StreamReader str = new StreamReader (path)) {
			string code = str.ReadToEnd ();
			try {
				// The result is also null when the source has compile errors, which BuildAssembly
				// reports to the output pane.
				return BuildAssembly (ref code, ref path);
			}
			
			catch (Exception ex) {
				host.alert (ex.Message);
			}
			return null;
		}
	}
	
	/////////////////////////////////////////////////////////////////
	private Assembly BuildAssembly (ref string code, ref string path)
	{
		Modelworks.IXHost host = 
			(Modelworks.IXHost)AppDomain.CurrentDomain.GetData ("Modelworks.IXHost");
		Modelworks.IXFileUtilities fileUtilities = (Modelworks.IXFileUtilities)AppDomain.CurrentDomain.GetData ("Modelworks.IXFileUtilities");
		Modelworks.IXOutput output = (Modelworks.IXOutput)host.getOutput ("Build",false);
		// The Build pane is cleared before each compile, so only this file's errors remain.
		output.clear (null);
		ICodeCompiler comp = null;
		FileInfo file = new FileInfo (path);
		// The extension match is case-sensitive, so ".CS" reaches the "not found" exception.
		if (file.Extension == ".cs") 
		{
			Microsoft.CSharp.CSharpCodeProvider csc = 
					new Microsoft.CSharp.CSharpCodeProvider ();
			comp = csc.CreateCompiler ();
		}
		else if (file.Extension == ".js") {
			Microsoft.JScript.JScriptCodeProvider jsc =
					new Microsoft.JScript.JScriptCodeProvider ();
			comp = jsc.CreateCompiler ();
		}
		else if (file.Extension == ".vb") {
			Microsoft.VisualBasic.VBCodeProvider vbc =
					new Microsoft.VisualBasic.VBCodeProvider();
			comp = vbc.CreateCompiler();
		}
		if (comp != null) {			
			CompilerParameters cp = new CompilerParameters ();
			cp.GenerateExecutable = false;
			cp.GenerateInMemory = true;
			cp.ReferencedAssemblies.Add ("System.dll");
			cp.ReferencedAssemblies.Add ("System.Data.dll");
			cp.ReferencedAssemblies.Add ("System.Design.dll");
			cp.ReferencedAssemblies.Add ("System.Drawing.dll");
			cp.ReferencedAssemblies.Add ("System.Drawing.Design.dll");
			cp.ReferencedAssemblies.Add ("System.Windows.Forms.dll");
			cp.ReferencedAssemblies.Add ("System.Runtime.Remoting.dll");
			cp.ReferencedAssemblies.Add (fileUtilities.getApplicationPath () + "\\Ide\\Lib\\Modelworks.dll");
			cp.ReferencedAssemblies.Add (fileUtilities.getApplicationPath () + "\\Ide\\Lib\\IModelworks.dll");
			cp.CompilerOptions = "/unsafe";
			// A reference directive is recognised only at the very first character of the source.
			if (code.StartsWith ("//@")) AddReferencedAssemblies (ref cp, ref code);
			if (code.StartsWith ("'@")) AddReferencedAssemblies (ref cp, ref code);
			CompilerResults cr = comp.CompileAssemblyFromSource (cp, code);
			if (cr.Errors.HasErrors)
			{
				foreach (CompilerError err in cr.Errors)
					output.writeMessage (path, err.Line, err.ErrorText);
				return null;
			}
			else
				return cr.CompiledAssembly;
		}
		else throw new Exception ("Compiler for " + file.Extension + " not found");
	}
		
	//////////////////////////////////////////////////////////////
	private void AddReferencedAssemblies (ref CompilerParameters compilerparams, ref string code)
	{
		Modelworks.IXHost host = 
			(Modelworks.IXHost)AppDomain.CurrentDomain.GetData ("Modelworks.IXHost");
		Modelworks.IXOutput output = (Modelworks.IXOutput)host.getOutput ("Build",false);

		// Find the end of the first line
		int end = code.IndexOfAny ("\r\n".ToCharArray ());
		
		// The directive line must end in a line break; without one, no references are added.
		if (end > 0)
		{
			// extract the dependancies from the first line:
			int start = code.IndexOf ('@') + 1;
			// For "//@ /r:Foo.dll /x" the text after '@' splits into "", "/r:Foo.dll" and "/x".
			// Only "/r:" tokens count, so only "Foo.dll" is added.
			string dependancies = code.Substring (start,end - start);
			string [] items = dependancies.Split (" ".ToCharArray ());
			for (int i=0;i<items.Length;i++)
				if (items [i].StartsWith ("/r:")) 
				{
					// TrimEnd with an empty array trims trailing whitespace.
					string reference = items [i].Substring (3,items [i].Length - 3).TrimEnd (new char [] {});
					// Duplicates such as "System.dll", which is already a default reference, are
					// skipped.
					if (!compilerparams.ReferencedAssemblies.Contains (reference)) compilerparams.ReferencedAssemblies.Add (reference);
				}
		}
	}
}
