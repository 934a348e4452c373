namespace Ixtatra.App.ViewModels
{
	/// <summary>Per-criterion op applied to the search term.</summary>
	public enum TextFilterOp
	{
		Contains,
		NotContains,
		StartsWith,
		EndsWith,
		Exact,
		Regex
	}
	
	/// <summary>
	/// Op shared by the numeric filters of the search. Any = no filter; the rest = comparison against a value.
	/// </summary>
	public enum NumberFilterOp
	{
		Any,
		Equal,
		NotEqual,
		Less,
		LessOrEqual,
		Greater,
		GreaterOrEqual
	}
}
