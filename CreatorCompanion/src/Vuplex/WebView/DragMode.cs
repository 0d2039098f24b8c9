/*
 * Lists three drag modes numbered 0 to 2: scroll, drag within the page, or disabled.
 */
namespace Vuplex.WebView
{
	public enum DragMode
	{
		DragToScroll = 0,
		DragWithinPage = 1,
		Disabled = 2
	}
}
