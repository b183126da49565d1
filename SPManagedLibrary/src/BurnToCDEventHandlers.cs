/*
 * Declares a delegate type for handlers that receive a sender and MessageEventArgs.
 */
using System.Windows.Forms;

namespace SPManagedLibrary
{
	public delegate void RecordMessageEvent(object sender, MessageEventArgs e);
}
