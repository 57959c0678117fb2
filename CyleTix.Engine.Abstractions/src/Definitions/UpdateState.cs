/*
 * Enumerates the states named for a definitions update, from up to date through offline.
 */
namespace CyleTix.Engine.Abstractions.Definitions;

public enum UpdateState { UpToDate, UpdateAvailable, Applied, SignatureInvalid, RollbackRejected, Failed, Offline }
