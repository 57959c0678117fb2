namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>One mountable volume (logical drive or mounted removable media) and detail we can
/// show without reading any of its contents.</summary>
public sealed record VolumeInfo(string MountPoint, string Name, long TotalBytes, long FreeBytes, string Format);
