/*
 * Declares an internal event handler delegate whose sender and argument types are both generic.
 */
using System;

namespace MimeKit.Utils
{
	/// <summary>
	/// Unlike System.EventHandler&lt;TEventArgs&gt;, the sender here is typed rather than object.
	/// </summary>
	delegate void EventHandler<TSender, TEventArgs> (TSender sender, TEventArgs e)
		where TEventArgs : EventArgs;
}
