/*
 * Declares the delegate type for handlers that receive DataGridFormatCellEventArgs.
 */
namespace SPManagedLibrary
{
	public delegate void FormatCellEventHandler(object sender, DataGridFormatCellEventArgs e);
}
