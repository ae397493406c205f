/*
 * Defines two list-backed stacks whose top is the list's last element: SceneStack holds SceneNode
 * entries, and PanelStack holds EPanel entries with values. Both allow duplicates. Lookups that
 * search from the end act on the topmost match, and removal by scene or panel drops every match.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class SceneStack
	{
		private List<SceneNode> stack = new List<SceneNode>();

		public void Push(string scene, string subscene = null, object value = null)
		{
			stack.Add(new SceneNode(scene, subscene, value));
		}

		/// <summary>
		/// Only the topmost node with this scene is updated; if there is no such node, nothing is
		/// pushed.
		/// </summary>
		public void SetSubscene(string scene, string subscene, object value = null)
		{
			for (var i = stack.Count - 1; i >= 0; --i)
			{
				if (string.Compare(stack[i].Scene, scene) == 0)
				{
					stack[i].SubScene = subscene;
					stack[i].Value = value;
					return;
				}
			}
		}

		public void Remove(string scene)
		{
			while (true)
			{
				// The search restarts from the bottom after each removal until no node has this
				// scene, so every copy is removed.
				var index = stack.FindIndex(ii => string.Compare(ii.Scene, scene) == 0);
				if (index < 0)
				{
					break;
				}
				stack.RemoveAt(index);
			}
		}

		public bool IsEmpty()
		{
			return stack.Count == 0;
		}

		public SceneNode Pop()
		{
			if (stack.Count <= 0)
			{
				return null;
			}
			var lastNode = stack[stack.Count - 1];
			stack.RemoveAt(stack.Count - 1);
			return lastNode;
		}

		public void Log()
		{
		}
	}

	public class PanelStack
	{
		private struct Node
		{
			public EPanel Panel;
			public object Value;

			public Node(EPanel panel, object Value)
			{
				Panel = panel;
				this.Value = Value;
			}
		}

		private List<Node> stack = new List<Node>();

		public bool Empty { get { return stack.Count <= 0; } }
		/// <summary>
		/// An empty stack reads index -1 and throws, so callers must check Empty first.
		/// </summary>
		public EPanel Top { get { return stack[stack.Count - 1].Panel; } }

		/// <summary>
		/// Searches from the bottom and returns EPanel.None when no panel matches.
		/// </summary>
		public EPanel GetBottommost(System.Predicate<EPanel> pred)
		{
			var index = stack.FindIndex(node => pred(node.Panel));
			return (index >= 0) ? stack[index].Panel : EPanel.None;
		}

		public EPanel GetTopmost(System.Predicate<EPanel> pred)
		{
			var index = stack.FindLastIndex(node => pred(node.Panel));
			return (index >= 0) ? stack[index].Panel : EPanel.None;
		}

		public bool Contains(EPanel panel)
		{
			var index = stack.FindIndex(ii => (ii.Panel == panel));
			return (index >= 0);
		}

		public object GetValue(EPanel panel)
		{
			var index = stack.FindLastIndex(ii => (ii.Panel == panel));
			return (index >= 0) ? stack[index].Value : null;
		}

		public bool SetValue(EPanel panel, object value)
		{
			var index = stack.FindLastIndex(ii => (ii.Panel == panel));
			if (index >= 0)
			{
				// Node is a struct, so the whole list element is replaced; setting a field through
				// the indexer would change only a copy.
				stack[index] = new Node(stack[index].Panel, value);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Inserts the panel directly under the bottommost beforePanel entry, or pushes it on top
		/// if beforePanel is absent.
		/// </summary>
		public void InsertBefore(EPanel beforePanel, EPanel panel, object value = null)
		{
			var index = stack.FindIndex(ii => (ii.Panel == beforePanel));
			if (index >= 0)
			{
				stack.Insert(index, new Node(panel, value));
			}
			else
			{
				stack.Add(new Node(panel, value));
			}
		}

		public void Add(EPanel panel, object value = null)
		{
			stack.Add(new Node(panel, value));
		}

		public bool Remove(EPanel panel)
		{
			return (stack.RemoveAll(ii => (ii.Panel == panel)) > 0);
		}

		public void Clear()
		{
			stack.Clear();
		}
	}
}
