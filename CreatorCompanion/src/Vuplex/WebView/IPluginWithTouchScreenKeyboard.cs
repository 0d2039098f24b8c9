/*
 * Internal interface for plugins that can turn a touch screen keyboard on or off.
 */
namespace Vuplex.WebView
{
	internal interface IPluginWithTouchScreenKeyboard
	{
		void SetTouchScreenKeyboardEnabled(bool enabled);
	}
}
