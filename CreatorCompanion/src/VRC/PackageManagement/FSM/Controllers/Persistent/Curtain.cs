/*
 * Routes static calls to the single CurtainView set by the first Initialize; later Initialize
 * calls are logged and ignored.
 */
using VRC.PackageManagement.UI;

namespace VRC.PackageManagement.FSM.Controllers.Persistent;

public class Curtain
{
	private static CurtainView _view;

	public static void Initialize(CurtainView view)
	{
		if (_view != null)
		{
			VRCLogger.LogWarning("Curtain already initialized, skipping second Init");
		}
		else
		{
			_view = view;
		}
	}

	public static void SetMessage(string value)
	{
		_view.SetText(value);
	}

	public static void BlockInput(bool value)
	{
		_view.BlockInput(value);
	}

	public static void Show(bool value)
	{
		if (_view == null)
		{
			VRCLogger.LogWarning("Cannot control uninitialized curtain");
			return;
		}
		_view.Show(value);
		// Hiding resets the label to the default text for the next showing.
		if (!value)
		{
			SetMessage("Please Wait...");
		}
	}
}
