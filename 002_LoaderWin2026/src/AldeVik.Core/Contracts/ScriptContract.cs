namespace AldeVik.Core.Contracts;

/// <summary>
/// Declares a remote C# script name and the host globals it expects to find.
/// </summary>
public sealed record ScriptContract(string Name, IReadOnlyList<string> RequiredGlobals);
