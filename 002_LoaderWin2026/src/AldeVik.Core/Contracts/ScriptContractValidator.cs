/*
 * Checks a script's text for each global a contract requires, reporting the names that never
 * appear; an empty missing list makes the result valid.
 */
namespace AldeVik.Core.Contracts;

public sealed record ScriptContractValidationResult(
	string ContractName,
	IReadOnlyList<string> MissingGlobals)
{
	public bool IsValid => MissingGlobals.Count == 0;
}

public static class ScriptContractValidator
{
	public static ScriptContractValidationResult Validate(string script, ScriptContract contract)
	{
		ArgumentNullException.ThrowIfNull(script);
		ArgumentNullException.ThrowIfNull(contract);

		// An ordinal, case-sensitive substring test, so a name inside a longer word or a comment
		// still counts as present; for example, "init" is found in "reinitialize".
		var missing = contract.RequiredGlobals
			.Where(global => !script.Contains(global, StringComparison.Ordinal))
			.ToArray();

		return new ScriptContractValidationResult(contract.Name, missing);
	}
}
