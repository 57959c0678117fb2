/*
 * Declares two separate status sets, one for licences and one for trials.
 */
namespace CyleTix.Engine.Abstractions.Licensing;

public enum LicenceStatus
{
    NotActivated, Active, Trial, Expired, Blocked, Invalid,
    DeviceLimit, ProductNotAllowed, ServerError, RecheckRequired, ExpiredPendingRenewal
}

public enum TrialStatus { Active, Expired, TamperLocked, Degraded }
