namespace ZenraTix.TransControls.MassSender;

/// <summary>
/// 一个群发平台的模块规格。
/// </summary>
internal sealed record MassSenderModuleSpec(string ChatType, string PlatformName, string GlobalName,
    string ArtifactName, string ArtifactFileName, string BuiltinResource);
