using Solrenor.Core.Models;

namespace Solrenor.Tests;

/// <summary>Tests that run stubs/agent-cli: its misbehaviour is switched by environment variables, so they run alone.</summary>
[CollectionDefinition("agent-cli", DisableParallelization = true)]
public sealed class AgentCliCollection;

public static class AgentCliStub
{
    /// <summary>
    /// Located once per test run. If no stubs/agent-cli exists above the test output, every use of
    /// this class fails.
    /// </summary>
    public static string Path { get; } = Find();

    /// <summary>The stand-in chosen in settings as the agent CLI "pi".</summary>
    public static void Use(AppSettings s)
    {
        s.AiProvider = AiProviderKind.AgentCli;
        s.AgentCli = "pi";
        s.AgentCliPaths["pi"] = Path;
    }

    /// <summary>No AI: agent CLIs are chosen, but no CLI is picked (so none on PATH is found).</summary>
    public static void None(AppSettings s)
    {
        s.AiProvider = AiProviderKind.AgentCli;
        s.AgentCli = null;
    }

    public static EnvVar Env(string name, string value) => new(name, value);

    private static string Find()
    {
        // Walks from the test binaries' folder up to the file system root.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(System.IO.Path.Combine(d.FullName, "stubs", "agent-cli")))
                return System.IO.Path.Combine(d.FullName, "stubs", "agent-cli");
        throw new FileNotFoundException("stubs/agent-cli");
    }
}

public sealed class EnvVar : IDisposable
{
    private readonly string _name;

    public EnvVar(string name, string value)
    {
        _name = name;
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// Clears the variable rather than restoring any earlier value, so tests must not rely on one
    /// set outside.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable(_name, null);
}
