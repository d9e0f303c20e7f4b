using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRopter.World;

namespace VRopter.Traffic
{		
	// One of the drive-through cars: a law-abiding commuter, a police cruiser on the Call, or a fire truck.
	public class TrafficCar : VRopter.People.IMissionVehicle
	{
		public CarKind kind;
		public bool alive;
		public float respawnTimer;
		public int horn;
		public float halfLength, halfWidth;  // half the body's length and width, in tiles
		public float cruise, fastCruise, speed;
		
		// Where it is: on the surface roads or a highway, the tile (or highway block) it is on and its
		// headings there.
		public bool highway;
		public int lane;					// highway lane
		public Vector2Int tile;					// tile (or anchor block) it enters at
		// dIn: the heading on entering the current tile
		// dOut: the heading on leaving it (dOut == dIn except while turning)
		public int dIn, dOut;
		public int killedFrame = -1;
		
		
		
		// The path it is driving and how far along it.
		Segment segment;
		LanePath path;
		Vector2 origin;
		float s;

		// its model variant; -1 until one is chosen
		public int variant = -1;

		// Position and direction of travel in the plane.
		public Vector2 position, forward;
		// Surface height.
		public float height, heightFront, heightBack;
		public bool grounded;            // the axle heights above are valid
		
		
		public Vector3 worldPosition;    // placed position
		public int proxyFrame;
		public Quaternion rotation;            // rotation, from forward and ground plane
		public bool hasRotation;
		
		public float age;                // seconds since spawned
		public float blockedTime;           // s the car has been refused by the one ahead
		public float gateArrival = -1f;      // when it reached the junction's stop line, or -1
		public int ticket;
		public float gateCoin;
		// The junction it is waiting at.
		public Vector2Int gateJunction;
		// Parked at a junction's stop line, handed priority still pending.
		public bool atGate;
		public bool jammed;
		public float jamTimer;
		
		float scale = 1f;

		// Height held through a tunnel segment; NaN elsewhere.
		float fixedHeight = float.NaN;
		public bool burning;             // hit by the dropped car; burns out and despawns
		public float burnTimer;          // the burn
		public float flameTimer;         // time towards the next flame
		public int flameCycle;
		public bool rolled;
		public bool speeder, speederReleased, wasSpeeder;  // speed radar directive
		public float speederPayTimer = 0f;
		public float clearTimer;
		public bool halted;              // pulled over by the law as well as by a collision
		public bool haltedByPolice;
		public TrafficCar haltSpeeder;                 // the speeder this unit may book next
		public float stopTimer = 0f;     // seconds held at once
		public float haltGrace = 0f;
		public float speederStill;
		public Vector2Int speederSoundTile;  // which probe this car last had a sound for
		public int speederSoundDir = -1;  // the heading on that tile
		public float speederSoundGap = 0f;  // seconds since that probe
		// Lit by the cruiser's spotlight.
		public int spotlight;
		public bool despawnOffscreen;
		
		public bool criminal;            // the Call: it committed a crime and must be tagged
		// 0 not yet seen, 1 flee order committed, 2 committed make-off move, 3 holding, 4 surrendered, 5 leaving and waiting for player return, 6 arrested
		public int criminalState;
		public float criminalTimer;      // driving off, then the shot that brings it to a stop
		public float holdTimer;
		public bool stopRequest;
		public bool doneSignal;          // signalled itself done, and with what (cop 5, fire truck 6)
		public int doneValue;
		public int eventId = -1;
		
		public TrafficCar carBlocker;
		
		
		public string model;                // the model it is drawn as
		public SimNode node;                 // the shared scene node the set placed it as
		public SimNode objectBlocker;

		public float curbOffset;         // 0 mid-lane
		public bool yielding;            // letting others pass

		public float forcedYield;        // the script forced it aside, seconds left
		
		
		public List<RoadNode> route; // route across the road graph; null when wandering
		public int routeIndex; // the route node it is on
		public bool arrived;
		const float AxleSpread = 0.6f; // axle distance from the centre, as a share of half the length
		
		public float SegmentLength => path.Length * scale;
		public float Remaining => SegmentLength - s;
		public bool OnFixedHeight => !float.IsNaN(fixedHeight);

		// How far to the middle of the tile its route ends on; infinite until it has arrived.
		public float DistanceToStop => arrived ? Mathf.Max(0f, (SegmentLength * 0.5f) - s) : float.PositiveInfinity;
		
		public Vector2Int NextTile(TrafficNetwork net)
		{
			if (highway)
			{
				return tile + Vector2Int.RoundToInt(TrafficNetwork.DirVec(dOut));
			}

			if (InTunnel)
			{
				return tile + Vector2Int.RoundToInt(TrafficNetwork.DirVec(dOut)) * net.ExitSpan(tile.x, tile.y, dOut);
			}
			
			
			int span = net.HasExit(tile.x, tile.y, dOut) ? net.ExitSpan(tile.x, tile.y, dOut) : 1;
			return tile + Vector2Int.RoundToInt(TrafficNetwork.DirVec(dOut)) * span;
		}

		// Heading d out of the tile, having come in heading entry (d when not given).
		public bool PlaceSurface(TrafficNetwork net, Vector2Int t, int d, int entry = -1)
		{
			this.highway = false;
			
			if (!net.HasExit(t.x, t.y, d))
			{
				return false;
			}
 
			tile = t;
			dIn = entry < 0 ? d : entry; 
			dOut = d;
			SetTileSegment(net, dIn, d);  s = SegmentLength * 0.5f; 
			ResetDriving();
			return true;
		}
		
		public bool PlaceHighway(TrafficNetwork net, Vector2Int block, int d, int laneIndex, int entry = -1)
		{ 
			highway = true;
			
			lane = laneIndex;
			if ((net.BlockExitMask(block.x, block.y) & (1 << d)) == 0)
			{
				return false;
			}
			
			tile = block; 
			dIn = entry < 0 ? d : entry; 
			dOut = d; 
			SetBlockSegment(net, dIn, d); 
			s = SegmentLength * 0.5f; 
			ResetDriving();  
			return true;
		}

		void ResetDriving()
		{ 
			fixedHeight = float.NaN; 
			blockedTime = 0f; 
			gateArrival = -1f;
			ticket = kind == CarKind.Emergency ? 1 : 0; 
			jammed = false;
			jamTimer = 0f; 
			hasRotation = false; 
			grounded = false; 
			age = 0f; 
			curbOffset = 0f;
			yielding = false; 
			forcedYield = 0f; 
			route = null; 
			arrived = false; 
			speed = 0f; 
		}

		void SetTileSegment(TrafficNetwork net, int entry, int exit)
		{
			segment = Segment.Tile;  
			path = net.TileShape(tile.x, tile.y, entry, exit);
			origin = new Vector2(tile.x + 0.5f, tile.y + 0.5f);  
			scale = 1f;
			fixedHeight = float.NaN;
		}

		void SetBlockSegment(TrafficNetwork net, int entry, int exit)
		{
			segment = Segment.Tile;  
			path = net.highwayShapes[lane][entry, exit];
			origin = new Vector2(tile.x * 2 + 1f, tile.y * 2 + 1f);
			scale = 2f; 
			fixedHeight = float.NaN;
		}

		public bool Advance(TrafficNetwork net, float distance)
		{ 
			s += distance; 
			int n = 0;
			while (s >= SegmentLength && n++ < 8 && !(arrived && s <= SegmentLength * 0.5f))
			{
				s -= SegmentLength; 
				if (!EndSegment(net))
				{
					return false;
				}
			}

			// An arrived car never passes the middle of its final segment, where DistanceToStop
			// reaches zero.
			if (arrived) s = Mathf.Min(s, SegmentLength * 0.5f);
			
			return true; 
		}

		bool EndSegment(TrafficNetwork net)
		{
			// Each segment starts with fresh junction state. An emergency vehicle always carries
			// ticket 1, as it does in ResetDriving.
			ticket = kind == CarKind.Emergency ? 1 : 0; 
			gateArrival = -1f;// any ticket, or a stop seen from elsewhere, is history
			
			if (highway)
			{
				Vector2Int b = tile + Vector2Int.RoundToInt(TrafficNetwork.DirVec(dOut));
				return EnterBlock(net, b, dOut);
			}

			// An exit spanning more than one tile is driven as one straight tunnel segment in
			// world tiles, with origin zero and scale one, at a height fixed from the entry tile.
			if (!InTunnel && net.HasExit(tile.x, tile.y, dOut) && net.ExitSpan(tile.x, tile.y, dOut) > 1)
			{
				int span = net.ExitSpan(tile.x, tile.y, dOut);
				
				Vector2 dir = TrafficNetwork.DirVec(dOut);
				// The straight cuts the corner, measured on the lane driven along.
				Vector2 start = new Vector2(tile.x + 0.5f, tile.y + 0.5f) + net.Right(dOut) * TrafficNetwork.SurfaceLane;
				
				segment = TrafficCar.Segment.Tunnel;
				
				path = LanePath.Line(start + dir * 0.5f,
			        start + dir * (span - 0.5f));
				origin = Vector2.zero;
				scale = 1f;
				fixedHeight = net.ExpectedHeight(tile.x, tile.y);
				return true;
			}

			// NextTile is read before the exit check. On a tunnel segment, the check is skipped
			// because the tunnel's end tile was already reached through its span.
			Vector2Int next = NextTile(net);

			if (!InTunnel && !net.HasExit(tile.x, tile.y, dOut))
			{
				return false;
			}
			return EnterTile(net, next, dOut);
		}
		
		

		bool EnterTile(TrafficNetwork net, Vector2Int tile, int heading)
		{
			if (!TrafficNetwork.InCity(tile.x, tile.y) || net.ExitMask(tile.x, tile.y) == 0)
			{
				return false;
			}
			
			if (route != null) 
			{
				routeIndex++;
				// The route is kept only while the next node lies on the tile entered. Once it
				// runs out or the car strays, it falls back to wandering.
				while (route != null && routeIndex >= route.Count
				                     || route != null && route[routeIndex].gridPosition != tile)
				{
					route = null;  // the car has left its route
				}
			}

			int exit = route != null ? RouteExit(net, tile, heading) : ChooseExit(net, tile, heading);
			
			if (exit < 0)
			{
				return false;
			}

			this.tile = tile; 
			dIn = heading; 
			dOut = exit;
			SetTileSegment(net, heading, exit);  
			return true;
		}

		bool EnterBlock(TrafficNetwork net, Vector2Int tile, int heading)
		{
			
			//no way out of this block
			if (net.BlockExitMask(tile.x, tile.y) == 0)
			{
				return false; 
			}
			
			//two-way highway, so can go in 3 directions. 
			int backward = RoadGraph.Opposite(heading); 
			int exits = net.BlockExitMask(tile.x, tile.y); 
			
			int choices = exits & ~(1 << backward); 
			
			int exit;
			if (choices == 0) exit = backward;
			else {
				// This picks the pick-th set bit of choices in order. With choices = 0b1010 and
				// pick 1, the exit is 3.
				int pick = Random.Range(0, TrafficNetwork.CountBits(choices)); exit = -1;
				for (int d = 0; d < 4; d++)
					if ((choices & (1 << d)) != 0 && pick-- == 0) { exit = d; break; }
			}

			this.tile = tile; 
			dIn = heading; 
			dOut = exit; 
			SetBlockSegment(net, heading, exit);
			return true;
		}

		/// <summary>
		/// Returns -1 only when the tile has no exit at all.
		/// </summary>
		int ChooseExit(TrafficNetwork net, Vector2Int tile, int heading)
		{
			// Weighted by probability: mostly straight on, seldom into a dead end, and back only
			// when there is no other way.
			int mask = net.ExitMask(tile.x, tile.y); 
			
			//Not allowed to reverse. 
			int backward = RoadGraph.Opposite(heading);
			int choices = mask & ~(1 << backward);

			// Only way out is back. 
			if (choices == 0) {
				if ((mask & (1 << backward)) == 0) { return -1;}
				return backward;
			}
			
			// Can't stop so have to leave
			if (TrafficNetwork.CountBits(choices) == 1) { return LowestBit(choices);}

			int allChoices = choices; 
			
			// Each dead-end exit is dropped with a 75% chance. If all of them drop, the full set
			// comes back so a way out remains.
			for (int d = 0; d < 4; d++)
			{
				if ((allChoices & (1 << d)) == 0) continue;
				
				// Dead ends are mostly avoided.
				if (net.IsDeadEnd(tile.x, tile.y, d) && Random.value < 0.75f)
				{
					choices &= ~(1 << d);
				}
			}


			if (choices == 0)
			{
				choices = allChoices; //edge case 
			}
			
			
			int right = net.rightOf[heading];
			int left = net.LeftOf(heading);
			
			bool straightOpen = (choices & (1 << heading)) != 0;
			bool rightOpen = (choices & (1 << right)) != 0;
			bool leftOpen = (choices & (1 << left)) != 0;

			float f = Random.value; 
			
			// With all three open, the split is 75% straight, 12.5% left and 12.5% right. With
			// straight and one side open, it is 75% straight and 25% to that side.
			if (straightOpen && leftOpen && rightOpen)
			{
				if (f < 0.75f)  return heading;
				if (f < 0.875f) return left;
				return right;
			}

			if (straightOpen && (leftOpen || rightOpen))
			{
				if (f < 0.75f)  return heading; 
				if (!leftOpen)
				{
					return right;
				}
				return left;
			}

			if (leftOpen && rightOpen)
			{
				if (f < 0.5f)  return left;
				return right;
			}
			
			// Reached only when one exit is left after dead-end pruning, or when the exits are not
			// straight, left or right of the heading.
			return LowestBit(choices);
		}

		int RouteExit(TrafficNetwork net, Vector2Int tile, int heading)
		{
			// A car other than an emergency vehicle drops its route for its last step and wanders on;
			// an emergency vehicle arrives there.
			if (kind != CarKind.Emergency && routeIndex + 1 >= route.Count)
			{
				route = null;  
				return ChooseExit(net, tile, heading);
			}
			// The guard is still needed because emergency vehicles reach here on their last node.
			if (routeIndex + 1 < route.Count)
			{
				Vector2Int step = route[routeIndex + 1].gridPosition - tile;
				int exit = TrafficNetwork.DirFromVector(new Vector2(step.x, step.y));
				if (net.HasExit(tile.x, tile.y, exit)) return exit;
				route = null; 
				return ChooseExit(net, tile, heading);
			}

			// The last route node of an emergency vehicle: it carries straight on where it can and
			// then halts halfway, as Advance sets.
			arrived = true;
			if (net.HasExit(tile.x, tile.y, heading)) return heading; 
			return ChooseExit(net, tile, heading);
		}

		static int LowestBit(int mask)
		{
			for (int d = 0; d < 4; d++) if ((mask & (1 << d)) != 0) return d;
			return -1;
		}
		
		public bool TryReverse(TrafficNetwork net)
		{
			// Reversing is possible only on a straight surface tile, while no turn is under way.
			if (highway || segment != Segment.Tile || dIn != dOut) return false;
			if (TrafficNetwork.IsCurveOrJunctionByte(net.TileByte(tile.x, tile.y))) return false; // not on curves or junctions
			
			int heading = RoadGraph.Opposite(dIn);
			if (!net.HasExit(tile.x, tile.y, heading)) return false;
			
			Vector2 dir = TrafficNetwork.DirVec(dIn);
			Vector2 right = net.Right(dIn);
			Vector2 mid = new Vector2(tile.x + 0.5f, tile.y + 0.5f);
			// The U-turn is centred at the car's projection on the tile axis, no more than 0.3
			// tiles behind the middle. This keeps the half circle of radius 0.125 inside the tile.
			float along = Mathf.Max(Vector2.Dot(position - mid, dir), -0.3f);
			Vector2 around = mid + dir * along;
			const int steps = 12;   // a half circle in fifteen-degree steps
			Vector2[] turn = new Vector2[steps + 2];
			for (int i = 0; i <= steps; i++)
			{
				float a = Mathf.PI * i / steps;
				turn[i] = around + dir * (TrafficNetwork.SurfaceLane * Mathf.Sin(a))
				                 + right * (TrafficNetwork.SurfaceLane * Mathf.Cos(a));
			}
			// The extra point carries the turn to the tile's far edge on the opposite lane, so the
			// next EndSegment leaves heading the new way.
			turn[steps + 1] = mid - dir * 0.5f - right * TrafficNetwork.SurfaceLane;  // out along the opposite lane
			
			
			segment = Segment.Custom; path = LanePath.FromPoints(turn); origin = Vector2.zero;
			scale = 1f; s = 0f; dOut = heading; blockedTime = 0f; gateArrival = -1f;
			route = null;   // a reversal gives up any route
			return true;
		}

		// A route's car from its start. -1 (the default) when the route begins at the tile the car
		// enters next, so entering it moves the index onto node 0.
		public void SetRoute(List<RoadNode> newRoute, int startIndex = -1) { route = newRoute; routeIndex = startIndex; arrived = false; }
		

		public void Evaluate(TrafficNetwork net)
		{
			Vector2 planar;
			Vector2 direction;
			// Paths are stored in unit tiles. s is divided by scale, and the result is multiplied
			// back, so a highway block with scale 2 covers two tiles.
			path.Evaluate(s / scale, out planar, out direction);
			position = origin + planar * scale;
			forward = direction;
			if (curbOffset != 0f) position += net.RightOf(direction) * curbOffset;
			if (OnFixedHeight) { heightFront = heightBack = fixedHeight; grounded = true; }
			else if (!grounded)
			{
				heightFront = net.SurfaceHeight(FrontAxle);
				heightBack = net.SurfaceHeight(BackAxle);
				// The ground is sampled once for each placement and then held until grounded is
				// cleared.
				grounded = true;     // one ground search a segment
			}
			height = (heightFront + heightBack) * 0.5f;
			
		}
		

		public Vector2 FrontAxle => position + forward * (halfLength * AxleSpread);
		public Vector2 BackAxle => position - forward * (halfLength * AxleSpread);

		// Yielding, forced aside, a speeder that has been halted, or a criminal halted, holding or arrested.
		public bool PulledOver => yielding || forcedYield > 0f || (speeder && halted) || (criminal && (halted || criminalState == 3 || criminalState == 6));
		// On a tunnel segment.
		public bool InTunnel => segment == Segment.Tunnel;
		// Still convinced it is going somewhere rather than burning or stalled.
		public bool Free => !burning && !jammed;
		// Halted and at rest.
		public bool Stopped => halted && speed <= 0f;
		// Lit by at least one spotlight.
		public bool Spotlit => spotlight > 0;
		public bool Special => kind == CarKind.Emergency || criminal || speeder
		                                                  || burning || jammed;
		public bool Spawned => alive;
		public Vector3 SimPosition => SimSpace.FromWorld(worldPosition);
		// Heard from the script as finished with, and with what: the cop's code 5, the fire truck's 6.
		public void SignalDone(int message) { doneSignal = true; doneValue = message; }

		// The tile under the centre of the car.
		public Vector2Int MissionTile => new Vector2Int(
			Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y));

		public void ClearMissionState()
		{ 
			eventId = -1;
			burning = rolled = speeder = speederReleased = wasSpeeder = halted = haltedByPolice = despawnOffscreen = stopRequest = doneSignal = false;
			burnTimer = flameTimer = stopTimer = speederPayTimer = haltGrace = 0f; 
			spotlight = 0; haltSpeeder = null; speederStill = speederSoundGap = curbOffset = 0f; 
			speederSoundDir = -1; jammed = false;
		}
		
		// The sample of the current segment nearest a point.
		internal void SnapProgress(TrafficNetwork net, Vector2 target)
		{ 
			// This is a coarse search over 17 evenly spaced samples, ends included. The last
			// Evaluate leaves position at the chosen sample.
			int samples = 16;
			float best = float.PositiveInfinity, where = s;
			for (int k = 0; k <= samples; k++)
			{
				s = SegmentLength * k / samples; 
				Evaluate(net);
				float d = (position - target).sqrMagnitude;
				if (d < best) { best = d; where = s; }
			}
			s = where;
			Evaluate(net);
		}
		
		public bool blockedByHeli;

		public object heliBlocker;                                    // the helicopter holding it that step; null otherwise

		enum Segment { Tile, Tunnel, Custom }
	}
}
