/// <summary> A one-way link of the road graph to a neighbouring node or a tunnel's far mouth. </summary>
public class RoadEdge {
	public RoadNode to;
	public int cost;
	public bool isTunnel;
}
