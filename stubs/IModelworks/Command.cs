// Stand-in for the host IDE's IModelworks.dll: the interface that a command assembly implements.
namespace IModelworks
{
	public interface Command
	{
		void DoCommand (int commandID, object cookie);
	}
}
