using System.Collections.Generic;
using UnityEngine;

/// <summary> One graph node. The same 128x128 node layout on every rebuild, so a route found
/// against an older graph stays meaningful against a newer one. </summary>
public class RoadNode {
	/// <summary>
	/// Edges are one-way. A surface link exists both ways only when each side joins toward the
	/// other.
	/// </summary>
	public Vector2Int gridPosition;
	/// <summary> True ALTM height; the pair key for tunnel portals. </summary>
	public float height;
	public bool isTunnelEntrance;
	public List<RoadEdge> edges = new List<RoadEdge>(4);

	// Search state, stamped per search rather than cleared.
	internal int gCost, hCost;
	internal RoadNode parent;
	/// <summary>
	/// heapIndex must always match the node's slot in the pathfinder's heap, so Push and Swap
	/// rewrite it.
	/// </summary>
	internal int openStamp, closedStamp, heapIndex;

	internal int FCost => gCost + hCost;
}

/// <summary> The traffic map: an explicit graph built from XBLD + ALTM, rebuilt on first use
/// after being marked dirty. </summary>
public class RoadGraph {
	public const int Size = 128;
	public const int StepCost = 10;

	/// <summary> Direction indices into DirX/DirY; opposite directions differ in the low bit. </summary>
	public const int N = 0, S = 1, E = 2, W = 3;

	/// <summary>
	/// With these tables N steps +x and E steps +y. Opposite relies only on N/S and E/W sharing all
	/// bits but the lowest.
	/// </summary>
	public static readonly int[] DirX = { 1, -1, 0, 0 };
	public static readonly int[] DirY = { 0, 0, 1, -1 };

	/// <summary>
	/// Flips the low bit: N(0) and S(1), E(2) and W(3).
	/// </summary>
	public static int Opposite(int dir) => dir ^ 1;

	public int Version { get; private set; }

	readonly XBLD xbld;
	readonly ALTM altm;
	RoadNode[,] nodes;
	bool dirty = true;

	public RoadGraph(XBLD xbld, ALTM altm) {
		this.xbld = xbld;
		this.altm = altm;
	}

	public void MarkDirty() => dirty = true;

	/// <summary> Null outside the grid or off the network. Rebuilds on first use after invalidation. </summary>
	public RoadNode GetNode(int x, int y) {
		// Out-of-range lookups return before the dirty check, so they never trigger a rebuild.
		if (x < 0 || x >= Size || y < 0 || y >= Size) return null;
		if (dirty) Rebuild();
		return nodes[x, y];
	}

	public RoadNode GetNode(Vector2Int pos) => GetNode(pos.x, pos.y);

	public void Rebuild() {
		// These are fresh node objects, so the old edges and search stamps are dropped. Routes
		// carry over only through grid positions.
		nodes = new RoadNode[Size, Size];
		// Pass 1: nodes where the byte says walkable.
		for (int x = 0; x < Size; x++) {
			for (int y = 0; y < Size; y++) {
				byte b = xbld.bytes[x, y];
				if (!IsWalkable(b)) continue;
				nodes[x, y] = new RoadNode {
					gridPosition = new Vector2Int(x, y),
					height = altm.trueHeight[x, y],
					isTunnelEntrance = IsTunnelByte(b),
				};
			}
		}
		// Pass 2: edges on kind tables, not a joinability predicate.
		for (int x = 0; x < Size; x++) {
			for (int y = 0; y < Size; y++) {
				// Neighbour lookups below need pass 1 to have finished for the whole grid.
				RoadNode node = nodes[x, y];
				if (node == null) continue;
				byte b = xbld.bytes[x, y];
				if (node.isTunnelEntrance) {
					int bore = BoreDirection(b);
					// A mouth joins the surface on the side opposite its bore; N and E bores
					// also pair with their partner mouth, wiring both directions.
					ConnectSurface(node, Opposite(bore));
					// Only N and E bores pair, and PairTunnel adds both edges, so each tunnel is
					// linked exactly once. Pairing from S and W as well would duplicate the edges.
					if (bore == N || bore == E) PairTunnel(node, b, bore);
				} else {
					for (int d = 0; d < 4; d++) {
						if (ConnectsToward(b, d)) ConnectSurface(node, d);
					}
				}
			}
		}
		dirty = false;
		Version++;
	}

	void ConnectSurface(RoadNode node, int dir) {
		int nx = node.gridPosition.x + DirX[dir], ny = node.gridPosition.y + DirY[dir];
		if (nx < 0 || nx >= Size || ny < 0 || ny >= Size) return;
		RoadNode other = nodes[nx, ny];
		if (other == null) return;
		byte b = xbld.bytes[nx, ny];
		// The neighbour must join back toward us. Without that check a one-sided piece would gain
		// an edge into it.
		int toUs = Opposite(dir);
		// A tunnel mouth joins only on its surface side.
		bool joins = other.isTunnelEntrance
			? Opposite(BoreDirection(b)) == toUs
			: ConnectsToward(b, toUs);
		if (!joins) return;
		node.edges.Add(new RoadEdge { to = other, cost = StepCost, isTunnel = false });
	}

	/// <summary> Walks along the bore to the first partner mouth at the same height and links the
	/// two both ways, costed by the distance walked. </summary>
	void PairTunnel(RoadNode entrance, byte b, int bore) {
		byte want = PartnerByte(b);
		int x = entrance.gridPosition.x, y = entrance.gridPosition.y;
		int steps = 0;
		// Stops at the first partner byte at a matching height and walks past partners at other
		// heights. Leaving the grid links nothing.
		do {
			x += DirX[bore];
			y += DirY[bore];
			steps++;
			if (x < 0 || x >= Size || y < 0 || y >= Size) return;
		} while (xbld.bytes[x, y] != want || !Mathf.Approximately(altm.trueHeight[x, y], entrance.height));
		RoadNode other = nodes[x, y];
		if (other == null) return;
		// The cost equals the cells walked times StepCost: a partner 5 cells along gives 50. That
		// matches the Manhattan heuristic along a straight bore.
		int cost = StepCost * steps;
		entrance.edges.Add(new RoadEdge { to = other, cost = cost, isTunnel = true });
		other.edges.Add(new RoadEdge { to = entrance, cost = cost, isTunnel = true });
	}

	/// <summary>
	/// 69 and 70 are walkable without being road or bridge. ConnectsToward keeps them to one axis.
	/// </summary>
	bool IsWalkable(byte b) => xbld.IsRoad(b) || xbld.IsBridge(b) || IsTunnelByte(b) || b == 69 || b == 70;
	public static bool IsTunnelByte(byte b) => b >= 63 && b <= 66;

	/// <summary> Bore direction of a tunnel byte, -1 otherwise. </summary>
	static int BoreDirection(byte b) => b switch {
		63 => N,
		64 => E,
		65 => S,
		66 => W,
		_ => -1,
	};

	/// <summary> The cave mouth each mouth tunnels to. </summary>
	static byte PartnerByte(byte b) => b switch {
		63 => 65,
		64 => 66,
		65 => 63,
		66 => 64,
		_ => 0,
	};

	/// <summary> Which directions each byte's piece joins toward; unlisted bytes join all four. </summary>
	static bool ConnectsToward(byte b, int dir) {
		// Any byte not listed here joins in all four directions.
		switch (b) {
			case 29: case 32: case 34: case 67: case 69:
				return dir == E || dir == W;
			case 30: case 31: case 33: case 68: case 70:
				return dir == N || dir == S;
			case 35:
				return dir == S || dir == E;
			case 36:
				return dir == S || dir == W;
			case 37:
				return dir == N || dir == W;
			case 38:
				return dir == N || dir == E;
			default:
				return true;
		}
	}
}

/// <summary> Best-first search over RoadGraph with a Manhattan heuristic; object stamps stand in
/// for the open and closed sets. </summary>
public class RoadPathfinder {
	readonly RoadGraph graph;
	/// <summary>
	/// Incremented per search. A node counts as open or closed only when its stamp equals this, so
	/// nothing is reset between searches. New nodes hold 0, which never matches after the first
	/// increment.
	/// </summary>
	int searchStamp;
	readonly List<RoadNode> heap = new List<RoadNode>();

	public RoadPathfinder(RoadGraph graph) {
		this.graph = graph;
	}

	/// <summary> Grid path from start to goal, or null if unreachable. canTraverse(from,to) lets the
	/// caller forbid steps, e.g. pedestrians off the drivable network. </summary>
	public List<RoadNode> FindPath(Vector2Int start, Vector2Int goal, System.Func<RoadNode, RoadNode, bool> canTraverse = null) {
		RoadNode goalNode = graph.GetNode(goal);
		if (goalNode == null) return null;
		return Search(start, isGoal: n => n == goalNode, heuristic: n => Heuristic(n.gridPosition, goal), canTraverse);
	}

	/// <summary> Grid path to the nearest of many goals (e.g. any Hydra), or null. </summary>
	public List<RoadNode> FindPathToNearest(Vector2Int start, HashSet<Vector2Int> goals, System.Func<RoadNode, RoadNode, bool> canTraverse = null) {
		if (goals == null || goals.Count == 0) return null;
		// A zero heuristic makes this a uniform-cost search, so the first goal popped is the
		// cheapest of all goals.
		return Search(start, isGoal: n => goals.Contains(n.gridPosition), heuristic: n => 0, canTraverse);
	}

	/// <summary> Search outward from 'around' for a traversable cell, choosing nearest for determinism. </summary>
	public RoadNode FindNearestWalkable(Vector2Int around, int maxRadius) {
		// Scans square rings of growing radius, centre first. A negative maxRadius returns null.
		for (int r = 0; r <= maxRadius; r++) {
			RoadNode best = null;
			int bestD = int.MaxValue;
			for (int dx = -r; dx <= r; dx++) {
				for (int dy = -r; dy <= r; dy++) {
					if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != r) continue;
					RoadNode n = graph.GetNode(around.x + dx, around.y + dy);
					// Within a ring, the smallest squared distance wins. Ties keep the first cell
					// in dx-then-dy order.
					if (n != null && dx * dx + dy * dy < bestD) {
						bestD = dx * dx + dy * dy;
						best = n;
					}
				}
			}
			if (best != null) return best;
		}
		return null;
	}

	List<RoadNode> Search(Vector2Int start, System.Func<RoadNode, bool> isGoal,
		System.Func<RoadNode, int> heuristic, System.Func<RoadNode, RoadNode, bool> canTraverse) {
		RoadNode startNode = graph.GetNode(start);
		if (startNode == null) return null;

		searchStamp++;
		heap.Clear();
		startNode.gCost = 0;
		startNode.hCost = heuristic(startNode);
		startNode.parent = null;
		startNode.openStamp = searchStamp;
		Push(startNode);

		while (heap.Count > 0) {
			RoadNode current = Pop();
			// The goal is tested on pop, not on push, so a cheaper route to it can no longer
			// appear.
			current.closedStamp = searchStamp;
			if (isGoal(current)) return Retrace(current);

			foreach (RoadEdge e in current.edges) {
				RoadNode neighbour = e.to;
				// Closed nodes are never reopened.
				if (neighbour.closedStamp == searchStamp) continue;
				if (canTraverse != null && !canTraverse(current, neighbour)) continue;

				int costThrough = current.gCost + e.cost;
				bool isOpen = neighbour.openStamp == searchStamp;
				// An open node is updated only on a strictly cheaper route.
				if (isOpen && costThrough >= neighbour.gCost) continue;

				neighbour.gCost = costThrough;
				neighbour.parent = current;
				if (isOpen) {
					// A lower gCost can only lower F, so sifting up is enough.
					SiftUp(neighbour.heapIndex);
				} else {
					neighbour.hCost = heuristic(neighbour);
					neighbour.openStamp = searchStamp;
					Push(neighbour);
				}
			}
		}
		return null; // queue exhausted: no route
	}

	// Manhattan distance scaled by the step cost.
	static int Heuristic(Vector2Int a, Vector2Int b) {
		// Never overestimates. Surface steps cost StepCost per cell, and tunnel edges cost
		// StepCost per cell walked in a straight line.
		return RoadGraph.StepCost * (Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y));
	}

	static List<RoadNode> Retrace(RoadNode end) {
		List<RoadNode> path = new List<RoadNode>();
		// The start node's parent was set to null, which ends this walk.
		for (RoadNode n = end; n != null; n = n.parent) path.Add(n);
		path.Reverse();
		return path;
	}

	// Open-set order: lower F wins, H breaks ties toward the goal.
	static bool Better(RoadNode a, RoadNode b) {
		return a.FCost < b.FCost || (a.FCost == b.FCost && a.hCost < b.hCost);
	}

	// Binary min-heap keyed on heapIndex, so priority changes sift in O(log n).
	void Push(RoadNode node) {
		heap.Add(node);
		node.heapIndex = heap.Count - 1;
		SiftUp(node.heapIndex);
	}

	RoadNode Pop() {
		RoadNode top = heap[0];
		RoadNode last = heap[heap.Count - 1];
		heap.RemoveAt(heap.Count - 1);
		// If the heap held one node it is now empty, and there is nothing to move to the root.
		if (heap.Count > 0) {
			heap[0] = last;
			last.heapIndex = 0;
			SiftDown(0);
		}
		return top;
	}

	void SiftUp(int i) {
		while (i > 0) {
			int parent = (i - 1) / 2;
			if (!Better(heap[i], heap[parent])) break;
			Swap(i, parent);
			i = parent;
		}
	}

	void SiftDown(int i) {
		while (true) {
			int first = 2 * i + 1;
			if (first >= heap.Count) return;
			int best = first;
			int second = first + 1;
			if (second < heap.Count && Better(heap[second], heap[best])) best = second;
			if (!Better(heap[best], heap[i])) return;
			Swap(i, best);
			i = best;
		}
	}

	void Swap(int a, int b) {
		RoadNode tmp = heap[a];
		heap[a] = heap[b];
		heap[b] = tmp;
		// Both indices are rewritten after the swap so heapIndex stays in step with the list.
		heap[a].heapIndex = a;
		heap[b].heapIndex = b;
	}
}
