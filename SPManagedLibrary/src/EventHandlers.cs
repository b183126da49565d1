/*
 * Declares two delegate types: one whose handlers receive MessageEventArgs, and one whose handlers
 * receive plain EventArgs.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace SPManagedLibrary
{
	public delegate void UserMessageEvent(object sender, MessageEventArgs e);
	public delegate void DMOThreadEvent(object sender, EventArgs e);

}
