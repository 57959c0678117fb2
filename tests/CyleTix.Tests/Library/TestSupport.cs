global using Xunit;

namespace CyleTix.Tests.Library;

/// <summary>Tests that set environment variables run one at a time.</summary>
[CollectionDefinition("env", DisableParallelization = true)]
public sealed class EnvCollection { }

/// <summary>A fresh temporary folder, removed afterwards.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("cyletix-test-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Sets an environment variable and puts the old value back.</summary>
sealed class EnvVar : IDisposable
{
    readonly string _name;
    readonly string? _old;
    public EnvVar(string name, string? value)
    {
        _name = name;
        _old = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }
    public void Dispose() => Environment.SetEnvironmentVariable(_name, _old);
}
