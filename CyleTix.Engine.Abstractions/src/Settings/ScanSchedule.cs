/*
 * Enumerates scan kinds and schedule frequencies; a default frequency is Off.
 */
namespace CyleTix.Engine.Abstractions.Settings;

public enum ScanKind { Quick, Full, Custom }
public enum ScheduleFrequency { Off, Daily, Weekly }
