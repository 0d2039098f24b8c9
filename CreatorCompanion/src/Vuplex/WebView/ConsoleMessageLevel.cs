/*
 * Lists four console message levels, Debug, Error, Log and Warning, numbered 0 to 3.
 */
namespace Vuplex.WebView
{
	public enum ConsoleMessageLevel
	{
		Debug = 0,
		Error = 1,
		Log = 2,
		Warning = 3
	}
}
