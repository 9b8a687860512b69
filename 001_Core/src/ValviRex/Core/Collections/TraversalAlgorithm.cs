namespace ValviRex.Core.Collections
{
	/// <summary>
	///     The order in which <see cref="TreeNodeExtensions.Traverse" /> visits the nodes.
	/// </summary>
	public enum TraversalAlgorithm
	{
		BFS,
		DFS
	}
}
