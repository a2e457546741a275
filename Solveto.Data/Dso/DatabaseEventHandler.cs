/*
 * Delegate signature for database events carrying DatabaseEventArgs.
 */
namespace Solveto.Data.Dso
{
	public delegate void DatabaseEventHandler(object sender, DatabaseEventArgs e);
}
