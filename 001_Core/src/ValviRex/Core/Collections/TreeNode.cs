using System.Collections.Generic;

namespace ValviRex.Core.Collections
{
	/// <summary>
	///     Provides an abstraction of a tree node.
	/// </summary>
	public abstract class TreeNode
	{
		/// <summary>
		///     Provides the name of the current node.
		/// </summary>
		public string Name { get; protected set; }

		/// <summary>
		///     Provides the path of the current node including the node name.
		/// </summary>
		public string Path { get; protected set; }

		/// <summary>
		///     Provides the value of the node.
		/// </summary>
		public object Value { get; protected set; }

		/// <summary>
		///     Provides an enumerator of all the child nodes of the current node.
		/// </summary>
		public abstract IEnumerable<TreeNode> GetChildren();
	}
}
