/*
 * Two focused input field types, Text and None, numbered 0 and 1.
 */
namespace Vuplex.WebView
{
	public enum FocusedInputFieldType
	{
		Text = 0,
		None = 1
	}
}
