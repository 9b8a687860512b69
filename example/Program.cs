using System;
using System.Collections.Generic;
using ValviRex.Core.Collections;

namespace Example
{
	internal static class Program
	{
		private static void Main()
		{
			Core();
		}

		private sealed class Node : TreeNode
		{
			private readonly Node[] _children;

			public Node(string name, params Node[] children)
			{
				Name = name;
				_children = children;
			}

			public override IEnumerable<TreeNode> GetChildren() => _children;
		}

		private static void Core()
		{
			Console.WriteLine("== 001_Core");
			foreach (RollingOrder order in new[] { RollingOrder.NewestFirst, RollingOrder.NewestLast })
			{
				RollingList<int> list = new RollingList<int>(3, order);
				for (int i = 1; i <= 5; i++)
				{
					list.Add(i);
				}

				Console.WriteLine($"RollingList(3, {order}) after 1..5: {string.Join(", ", list)}");
			}

			Node tree = new Node("root", new Node("a", new Node("a1")), new Node("b", new Node("b1")));
			foreach (TraversalAlgorithm algorithm in new[] { TraversalAlgorithm.BFS, TraversalAlgorithm.DFS })
			{
				List<string> names = new List<string>();
				tree.Traverse(node => names.Add(node.Name), algorithm);
				Console.WriteLine($"Traverse {algorithm}: {string.Join(" ", names)}");
			}
		}
	}
}
