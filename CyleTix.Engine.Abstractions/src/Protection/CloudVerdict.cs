/*
 * Enumerates cloud verdicts; the default zero value is Unknown.
 */
namespace CyleTix.Engine.Abstractions.Protection;

public enum CloudVerdict { Unknown, Clean, Malicious, Unavailable }
