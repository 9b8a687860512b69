using System;
using System.Collections.Generic;

namespace ValviRex.Core.Collections
{
	/// <summary>
	///     Provides extension methods for <see cref="TreeNode" />.
	/// </summary>
	public static class TreeNodeExtensions
	{
		/// <summary>
		///     Traverses all the nodes using the desired traversal algorithm.
		/// </summary>
		/// <param name="node">The node to start traversing from.</param>
		/// <param name="action">The action to execute on each node.</param>
		/// <param name="algorithm">The algorithm to use for traversing the nodes.</param>
		public static void Traverse(this TreeNode node, Action<TreeNode> action,
			TraversalAlgorithm algorithm = TraversalAlgorithm.BFS)
		{
			if (node == null)
			{
				throw new ArgumentNullException();
			}

			switch (algorithm)
			{
				case TraversalAlgorithm.BFS:
					TraverseBFS(node, action);
					break;
				case TraversalAlgorithm.DFS:
					TraverseDFS(node, action);
					break;
				default:
					throw new InvalidOperationException($"Unknown {nameof(TraversalAlgorithm)} value.");
			}
		}

		/// <summary>
		/// Visits nodes level by level: the start node, then its children, then grandchildren, each
		/// level in GetChildren order.
		/// </summary>
		private static void TraverseBFS(TreeNode node, Action<TreeNode> action)
		{
			Queue<TreeNode> queue = new Queue<TreeNode>();
			queue.Enqueue(node);

			while (queue.Count > 0)
			{
				TreeNode current = queue.Dequeue();
				action(current);

				foreach (TreeNode child in current.GetChildren())
				{
					queue.Enqueue(child);
				}
			}
		}

		/// <summary>
		/// Children are pushed in GetChildren order, so the last child is popped first. For
		/// children A, B the order is node, B's subtree, then A's subtree. No visited set is kept,
		/// so a node listed under two parents is visited twice.
		/// </summary>
		private static void TraverseDFS(TreeNode node, Action<TreeNode> action)
		{
			Stack<TreeNode> stack = new Stack<TreeNode>();
			stack.Push(node);

			while (stack.Count > 0)
			{
				TreeNode current = stack.Pop();
				action(current);

				foreach (TreeNode child in current.GetChildren())
				{
					stack.Push(child);
				}
			}
		}
	}
}
