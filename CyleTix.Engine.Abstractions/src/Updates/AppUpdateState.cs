/*
 * Enumerates application update states; the default zero value is UpToDate.
 */
namespace CyleTix.Engine.Abstractions.Updates;

public enum AppUpdateState { UpToDate, UpdateAvailable, Offline, SignatureInvalid, NoBuildForThisMac, Failed }
