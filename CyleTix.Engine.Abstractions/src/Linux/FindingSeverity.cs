/*
 * Declared in order, so the underlying values rise from Info to Low, Medium and High.
 */
namespace CyleTix.Engine.Abstractions.Linux;

public enum FindingSeverity { Info, Low, Medium, High }
