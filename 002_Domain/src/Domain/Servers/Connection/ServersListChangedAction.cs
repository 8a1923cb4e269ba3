/*
 * Kinds of change a servers-list update can report: add, remove or clear.
 */
namespace TelreRex.Enterprise.Domain.Servers.Connection;

public enum ServersListChangedAction
{
    Add,
    Remove,
    Clear
}
