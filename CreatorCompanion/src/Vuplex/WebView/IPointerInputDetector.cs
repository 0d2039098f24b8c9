/*
 * Contract for a pointer input source. It raises events for pointer down and up, movement, the
 * start of a drag, dragging, scrolling and exit; move and drag events carry a Vector2, and
 * PointerMovedEnabled is a settable flag.
 */
using System;
using UnityEngine;

namespace Vuplex.WebView
{
	public interface IPointerInputDetector
	{
		bool PointerMovedEnabled { get; set; }

		event EventHandler<PointerEventArgs> PointerDown;

		event EventHandler<EventArgs<Vector2>> BeganDrag;

		event EventHandler<EventArgs<Vector2>> PointerMoved;

		event EventHandler<EventArgs<Vector2>> Dragged;

		event EventHandler<PointerEventArgs> PointerUp;

		event EventHandler<ScrolledEventArgs> Scrolled;

		event EventHandler PointerExited;
	}
}
