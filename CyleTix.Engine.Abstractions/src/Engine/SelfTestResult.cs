namespace CyleTix.Engine.Abstractions.Engine;

/// <summary>Engine self-test result.</summary>
public sealed record SelfTestResult(bool Passed, string Message);

/// <summary>Definition-update result.</summary>
public sealed record EngineUpdateResult(bool Success, string Message, long? DefinitionsSequence);
