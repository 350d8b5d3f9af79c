// Stand-in for JScript .NET's code provider, which neither Mono nor NuGet serves here: it has no
// compiler to give, so a .js script ends in "Compiler for .js not found".
using System.CodeDom.Compiler;

namespace Microsoft.JScript
{
	public class JScriptCodeProvider
	{
		public ICodeCompiler CreateCompiler ()
		{
			return null;
		}
	}
}
