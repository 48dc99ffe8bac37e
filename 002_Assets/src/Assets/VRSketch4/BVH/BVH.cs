using System;
using System.Collections.Generic;

namespace BVH
{
	// A dynamic bounding volume hierarchy: a binary tree of BVHNodes whose leaves are the
	// objects added (BVHNodeBase with their 'bbox' set).  Objects can be added and removed
	// at any time; queries walk the tree with a caller's delegate.
	public class BVH
	{
		// Returns the distance of 'node' (for an inner BVHNode: a lower bound of the distance
		// of everything inside), or +infinity to reject it.  'current_distance_max' is the
		// best distance found so far.
		public delegate float DistanceToNode(BVHNodeBase node, float current_distance_max);

		// Returns true to walk inside an inner BVHNode; the result is ignored for objects.
		public delegate bool SelectNode(BVHNodeBase node);

		// Same, but returning null stops the whole walk.
		public delegate bool? SelectNodeInterruptible(BVHNodeBase node);

		BVHNodeBase root;

		public BBox? GetBounds()
		{
			return root == null ? (BBox?)null : root.bbox;
		}

		public void AddObject(BVHNodeBase obj)
		{
			obj.bvh_parent = null;
			if (root == null)
			{
				root = obj;
				return;
			}
			// walk down to the sibling that makes the tree grow least
			BVHNodeBase sibling = root;
			while (sibling is BVHNode node)
			{
				float combined = BBox.Union(node.bbox, obj.bbox).Cost();
				float cost_here = 2 * combined;
				float inherited = 2 * (combined - node.bbox.Cost());
				float cost_left = _DescendCost(node.left, obj.bbox) + inherited;
				float cost_right = _DescendCost(node.right, obj.bbox) + inherited;
				if (cost_here <= cost_left && cost_here <= cost_right)
					break;
				sibling = cost_left <= cost_right ? node.left : node.right;
			}
			BVHNode old_parent = sibling.bvh_parent;
			var new_parent = new BVHNode(sibling, obj);
			_Replace(old_parent, sibling, new_parent);
			_Refit(old_parent);
		}

		static float _DescendCost(BVHNodeBase child, BBox bbox)
		{
			float cost = BBox.Union(child.bbox, bbox).Cost();
			if (child is BVHNode)
				cost -= child.bbox.Cost();
			return cost;
		}

		// puts 'new_child' where 'old_child' was below 'parent' (or at the root)
		void _Replace(BVHNode parent, BVHNodeBase old_child, BVHNodeBase new_child)
		{
			new_child.bvh_parent = parent;
			if (parent == null)
				root = new_child;
			else if (parent.left == old_child)
				parent.left = new_child;
			else
				parent.right = new_child;
		}

		static void _Refit(BVHNode node)
		{
			for (; node != null; node = node.bvh_parent)
				node.bbox = BBox.Union(node.left.bbox, node.right.bbox);
		}

		// removes an object added before (does nothing if it is not in this tree)
		public void RemoveObject(BVHNodeBase obj)
		{
			BVHNode parent = obj.bvh_parent;
			if (parent == null)
			{
				if (root == obj)
					root = null;
				return;
			}
			if (parent.left != obj && parent.right != obj)
				return;
			BVHNodeBase sibling = parent.left == obj ? parent.right : parent.left;
			BVHNode grand_parent = parent.bvh_parent;
			_Replace(grand_parent, parent, sibling);
			_Refit(grand_parent);
			obj.bvh_parent = null;
		}

		// Returns the object with the smallest distance below 'distance_max' according to
		// 'locator', or null.  Inner nodes are opened nearest first, and only while their
		// distance is below the best found so far.
		public BVHNodeBase Locate(float distance_max, DistanceToNode locator)
		{
			float best = distance_max;
			BVHNodeBase result = null;
			var queue = new PriorityQueue<BVHNode, float>();

			void Visit(BVHNodeBase node)
			{
				float distance = locator(node, best);
				if (!(distance < best))
					return;
				if (node is BVHNode inner)
					queue.Enqueue(inner, distance);
				else
				{
					best = distance;
					result = node;
				}
			}

			if (root != null)
				Visit(root);
			while (queue.TryDequeue(out BVHNode node, out float distance) && distance < best)
			{
				Visit(node.left);
				Visit(node.right);
			}
			return result;
		}

		public void LocateSelect(SelectNode selector)
		{
			LocateSelect(node => (bool?)selector(node));
		}

		public void LocateSelect(SelectNodeInterruptible selector)
		{
			if (root == null)
				return;
			var stack = new Stack<BVHNodeBase>();
			stack.Push(root);
			while (stack.Count > 0)
			{
				BVHNodeBase node = stack.Pop();
				bool? answer = selector(node);
				if (answer == null)
					return;
				if (answer.Value && node is BVHNode inner)
				{
					stack.Push(inner.right);
					stack.Push(inner.left);
				}
			}
		}


		// Adds many objects at once: each batch is made into a balanced subtree (split in
		// the middle of its longest side) which is then inserted as a whole.
		public class ObjectsAdder
		{
			readonly BVH tree;

			public ObjectsAdder(BVH tree)
			{
				this.tree = tree;
			}

			// adds 'get_object(i)' for i in 0..count-1, skipping nulls
			public void AddObjects(int count, Func<int, BVHNodeBase> get_object)
			{
				var objects = new List<BVHNodeBase>(count);
				for (int i = 0; i < count; i++)
				{
					var obj = get_object(i);
					if (obj != null)
						objects.Add(obj);
				}
				if (objects.Count > 0)
					tree.AddObject(_Build(objects, 0, objects.Count));
			}

			static BVHNodeBase _Build(List<BVHNodeBase> objects, int start, int end)
			{
				if (end - start == 1)
				{
					objects[start].bvh_parent = null;
					return objects[start];
				}
				var builder = new BBoxBuilder();
				for (int i = start; i < end; i++)
				{
					var b = objects[i].bbox;
					builder.Add((b.min + b.max) * 0.5f);
				}
				BBox centers = builder.GetBBox();
				UnityEngine.Vector3 size = centers.max - centers.min;
				int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
				objects.Sort(start, end - start, Comparer<BVHNodeBase>.Create(
					(a, b) => (a.bbox.min[axis] + a.bbox.max[axis]).CompareTo(b.bbox.min[axis] + b.bbox.max[axis])));
				int middle = (start + end) / 2;
				return new BVHNode(_Build(objects, start, middle), _Build(objects, middle, end));
			}
		}
	}
}
