/*
 * Declares a notifier taking a title, a body and a critical flag, plus the kinds of protection
 * events.
 */
namespace CyleTix.Engine.Abstractions.Protection;

public interface INotifier
{
    void Notify(string title, string body, bool critical);
}

public enum ProtectionEventKind
{
    Detected, Quarantined, QuarantineFailed, VolumeMounted, VolumeRemoved,
    RansomwareSuspected, WebBlocked, Started, Stopped, Error,
    ThreatCheck, ThreatDenied
}
