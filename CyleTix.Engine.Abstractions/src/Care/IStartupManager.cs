/*
 * Contract for listing startup items and enabling or disabling one, returning success plus a
 * message.
 */
namespace CyleTix.Engine.Abstractions.Care;

public interface IStartupManager
{
    IReadOnlyList<StartupItem> List();
    (bool Success, string Message) SetEnabled(StartupItem item, bool enable);
}

public enum StartupScope { User, AllUsers, System }
