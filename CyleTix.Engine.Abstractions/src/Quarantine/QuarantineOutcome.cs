/*
 * Enumerates quarantine results; the default zero value is Quarantined.
 */
namespace CyleTix.Engine.Abstractions.Quarantine;

public enum QuarantineOutcome { Quarantined, Restored, Deleted, Skipped, Failed }
