/*
 * Registers a StandInHost object in the current AppDomain under two data keys before constructing
 * DotNetUtilities, then runs its command with ID 0 and handles each command-line argument by its
 * extension. Bitmap and PNG files are locked in memory and handed to GetSharedBitmap by address,
 * and the result is saved beside the source as PNG. Any other path is built into an assembly, and
 * its public declared methods are printed with their parameter signatures.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

// Does the host IDE's part: registers the stand-in host's services where DotNetUtilities reads
// them, runs its command, builds each script and maps each picture named on the command line.
public class Host
{
	public static DotNetUtilities Start ()
	{
		Modelworks.StandInHost host = new Modelworks.StandInHost ();
		// One object fills both keys because StandInHost implements IXHost and IXFileUtilities.
		AppDomain.CurrentDomain.SetData ("Modelworks.IXHost", host);
		AppDomain.CurrentDomain.SetData ("Modelworks.IXFileUtilities", host);
		return new DotNetUtilities ();
	}

	static void Main (string [] args)
	{
		DotNetUtilities utilities = Start ();
		((IModelworks.Command)utilities).DoCommand (0, null);
		foreach (string path in args)
		{
			string extension = Path.GetExtension (path).ToLower ();
			// Lowercasing lets ".PNG" match too; every other extension, ".jpg" included, goes to
			// GetAssembly.
			if (extension == ".bmp" || extension == ".png") MapPicture (utilities, path);
			else PrintMethods (utilities, utilities.GetAssembly (path));
		}
	}

	static void PrintMethods (DotNetUtilities utilities, Assembly assembly)
	{
		// GetAssembly gives null when the build fails, so nothing is printed.
		if (assembly == null) return;
		foreach (Type type in assembly.GetExportedTypes ())
			foreach (MethodInfo method in type.GetMethods (BindingFlags.Public | BindingFlags.Instance |
			                                               BindingFlags.Static | BindingFlags.DeclaredOnly))
			{
				// Each parameter becomes "Type name", for example "Int32 count".
				string [] signatures = Array.ConvertAll (method.GetParameters (), utilities.GetParameterSignature);
				Console.WriteLine (type.Name + "." + method.Name + " (" + string.Join (", ", signatures) + ")");
			}
	}

	static void MapPicture (DotNetUtilities utilities, string path)
	{
		using (Bitmap picture = new Bitmap (path))
		{
			// Locking with the picture's own pixel format avoids conversion, so bitsPerPixel
			// describes the bytes that Scan0 points at.
			BitmapData data = picture.LockBits (new Rectangle (Point.Empty, picture.Size), ImageLockMode.ReadOnly,
			                                    picture.PixelFormat);
			int bitsPerPixel = Image.GetPixelFormatSize (picture.PixelFormat);
			Bitmap bitmap = utilities.GetSharedBitmap (data.Width, data.Height, data.Stride,
			                                           data.Scan0.ToInt64 (), bitsPerPixel);
			// A depth such as 16 bits gives null; otherwise "a.png" is saved as "a.png.png".
			if (bitmap == null) Console.WriteLine (path + ": " + bitsPerPixel + " bits per pixel are not mapped");
			else bitmap.Save (path + ".png", ImageFormat.Png);
			// Unlocking only after Save keeps the buffer whose address was passed valid while the
			// result is written.
			picture.UnlockBits (data);
		}
	}
}
