namespace ValviRex.Core.Collections
{
	/// <summary>
	///     The end of a <see cref="RollingList{T}" /> that new elements are added to.
	/// </summary>
	public enum RollingOrder
	{
		NewestFirst,
		NewestLast
	}
}
