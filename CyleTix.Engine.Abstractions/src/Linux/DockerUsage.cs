namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>One Docker resource class, as <c>docker system df</c> reports it.</summary>
/// <param name="Total">Items of this kind that exist.</param>
/// <param name="Active">How many are in use (a running container / referenced image / open volume).</param>
/// <param name="SizeBytes">What they take up, running or not.</param>
/// <param name="ReclaimableBytes">What <c>docker system prune</c> can hand back.</param>
public sealed record DockerUsage(
    string Type,
    int Total,
    int Active,
    long SizeBytes,
    long ReclaimableBytes);
