/*
 * Runs a single three-car train that follows rail pieces read from the simulation's building map.
 * Tick acts as a state machine: while despawned it counts toward a respawn near the camera; once
 * placed it moves the locomotive toward the next tile, picks an exit leg at each tile (at random
 * on junctions, turning round in place at dead ends) and drags two trailing cars behind it by
 * couplers. Missions can request a crash or start a rescue, and both end in a timed derail that
 * spawns effects, raises a Crashed event and despawns. The routing helpers share tile, next,
 * heading, loco, dir and remaining, so they must run in order: set tile, choose a leg, then place
 * or aim the locomotive. SaveChunks and RestoreFromSave keep this state at fixed byte offsets in a
 * "TRAN" chunk.
 */
using System.Collections.Generic;
using UnityEngine;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.People;

namespace VRopter.World.Vehicles
{
  public static class Train
  {
    /// <summary>
    /// Mission event bound to the train, or -1 when none; Reset and the end of Derail put it back
    /// to -1.
    /// </summary>
    static int eventId = -1;
    const int Cars = 3;
    static readonly string[] Models = new[] { "TRAIN1", "TRAIN2", "TRAIN3" };
    /// <summary>
    /// Byte size of the saved chunk. Car records start at CarBase + i * CarStride, so car 2 starts
    /// at 361 and its 16-value matrix ends at 361 + 36 + 64 = 461, inside 473.
    /// </summary>
    const int TrainSize = 473;
    const int CarBase = 161;
    const int CarStride = 100;

    static bool spawned, crashRequested, derailing, rescue;
    static float cruise;
    static Vector3 dir = Vector3.right;
    const float RespawnDelay = 30;
    const float CarSpacing = 40, Coupling = 20, EdgeInset = 30;
    const float DerailSeconds = 2;
    /// <summary>
    /// Direction bits that make up headings and leg masks. Every direction test below masks with 16
    /// as well, so a heading that carries 16 passes each of those tests.
    /// </summary>
    const int N = 1, E = 2, S = 4, W = 8;

    static float respawn, derailTimer, rescueTimer;
    /// <summary>
    /// tile is the tile the locomotive is crossing; next is the tile it is heading into, and it
    /// equals tile when no leg was chosen.
    /// </summary>
    static Vector2Int tile, next;
    static int heading;
    /// <summary>
    /// loco is the locomotive position in sim space, and remaining is its distance left to the
    /// target set by AimAtNextTile.
    /// </summary>
    static Vector3 loco;
    static float remaining;
    /// <summary>
    /// While spinning, Move turns dir 10 degrees per call, counting in spin, and then switches
    /// heading to reverseHeading.
    /// </summary>
    static bool spinning;
    static int spin, reverseHeading;
    static HostCarrier carrier;

    /// <summary>
    /// Index 0 is the locomotive. The nodes are added to SimNodes only while the train is spawned.
    /// </summary>
    static readonly Vector3[] carPos = new Vector3[Cars];
    static readonly Vector3[] carDir = new Vector3[Cars];
    static readonly float[] carYaw = new float[Cars];
    static readonly SimNode[] nodes = { new SimNode(), new SimNode(), new SimNode() };

    /// <summary>
    /// Stays null until StartRescue or a rescue restore creates it, and is not cleared afterwards.
    /// </summary>
    public static HostCarrier Carrier => carrier;

    public static void Reset()
    {
      Despawn();
      // Starting at RespawnDelay means the first Tick with a positive dt goes past 30 and tries to
      // spawn at once.
      respawn = RespawnDelay;
      spinning = rescue = derailing = crashRequested = false;
      eventId = -1;
    }

    static void Despawn()
    {
      // Despawn leaves respawn alone, so each caller sets its own wait.
      spawned = false;
      foreach (SimNode node in nodes)
        SimNodes.Remove(node);
      // Nulling loop lets UpdateSound start a new sound the next time the train is near.
      if (loop != null)
        Object.Destroy(loop.gameObject);
      loop = null;
    }

    /// <summary>
    /// E steps to -x and W (and any other value) to +x; N and S step along y.
    /// </summary>
    static Vector2Int Step(int bit)
    {
      switch (bit)
      {
        case N: return new Vector2Int(0, 1);
        case E: return new Vector2Int(-1, 0);
        case S: return new Vector2Int(0, -1);
        default: return new Vector2Int(1, 0);
      }
    }

    /// <summary>
    /// Tile x becomes sim z and tile y becomes sim x, so N (0,1) maps to (1,0,0).
    /// </summary>
    static Vector3 Sim(Vector2Int step)
    {
      return new Vector3(step.y, 0, step.x);
    }

    static int Piece(int x, int y)
    {
      // Returns 0 for an empty tile. Otherwise it returns the building id, with bit 15 added when
      // the xbit map has bit 2 set, so 90 becomes 32858.
      int b = SimSpace.Building(x, y);
      if (b < 0)
        return 0;
      XBIT xb = SimSpace.Xbld.xbit;
      return xb != null && (xb.data[x, y] & 2) != 0 ? b | 1 << 15 : b;
    }

    static int Piece(Vector2Int t) => Piece(t.x, t.y);

    /// <summary>
    /// Open legs of each rail piece, or 0 for anything else. The extra 16 on some straights is
    /// ignored by Connects, which tests only N, S, E and W.
    /// </summary>
    static int Legs(int piece)
    {
      switch (piece)
      {
        case 44: case 60: case 62: case 70: case 71: case 78: return N | S;
        case 45: case 59: case 61: case 69: case 72: case 77: return E | W;
        case 46: case 48: case 32858: case 32859: return 16 | E | W;
        case 47: case 49: case 90: case 91: return 16 | N | S;
        case 50: return N | E;
        case 51: return E | S;
        case 52: return S | W;
        case 53: return N | W;
        case 54: return N | E | W;
        case 55: return N | E | S;
        case 56: return E | S | W;
        case 57: return N | S | W;
        case 58: return N | S | E | W;
        default: return 0;
      }
    }

    /// <summary>
    /// True when, for a direction in bit, cur has that leg and neighbour has the opposite one. For
    /// example, going N from 44 (N|S) joins 44 but not 50 (N|E), because 50 has no S leg.
    /// </summary>
    static bool Connects(int cur, int neighbour, int bit)
    {
      int a = Legs(cur), b = Legs(neighbour);
      return (bit & N) != 0 && (a & N) != 0 && (b & S) != 0 ||
             (bit & S) != 0 && (a & S) != 0 && (b & N) != 0 ||
             (bit & W) != 0 && (a & W) != 0 && (b & E) != 0 ||
             (bit & E) != 0 && (a & E) != 0 && (b & W) != 0;
    }

    /// <summary>
    /// Rail pieces are every piece a train can stand on; spawn pieces are the same set without
    /// 46–49 and 59–62.
    /// </summary>
    static bool IsRailPiece(int p)
    {
      return p >= 44 && p <= 62 || p >= 69 && p <= 72 || p == 77 || p == 78 ||
             p == 90 || p == 91 || p == 32858 || p == 32859;
    }

    static bool IsSpawnPiece(int p)
    {
      return p == 44 || p == 45 ||
             p >= 50 && p <= 58 ||
             p >= 69 && p <= 72 ||
             p == 77 || p == 78 || p == 90 || p == 91 ||
             p == 32858 || p == 32859;
    }

    static void Go(int h, int bit)
    {
      heading = h;
      next = tile + Step(bit);
    }

    /// <summary>
    /// Tries a random leg first. If the tile it leads to is not rail, it takes the other leg of a
    /// two-leg piece; for other pieces it draws again through FirstLeg.
    /// </summary>
    static void ChooseStartLeg(int piece)
    {
      // If FirstLeg has no case for the piece, heading stays 0 and next equals tile, which
      // PlaceNear rejects.
      heading = 0;
      next = tile;
      FirstLeg(piece);
      if (IsRailPiece(Piece(next)))
        return;

      next = tile;
      switch (piece)
      {
        // Each case flips the heading FirstLeg chose, for example 44 chosen N becomes S.
        case 44: if (heading == N) Go(S, S); else Go(N, N); break;
        case 45: if (heading == E) Go(W, W); else Go(E, E); break;
        case 46: if (heading == E) Go(16 | W, W); else Go(E, E); break;
        case 47: if (heading == S) Go(16 | N, N); else Go(S, S); break;
        case 48: if (heading == (16 | E)) Go(W, W); else Go(16 | E, E); break;
        case 49: if (heading == (16 | S)) Go(N, N); else Go(16 | S, S); break;
        case 50: if (heading == (E | S)) Go(N | W, N); else Go(E | S, E); break;
        case 51: if (heading == (S | W)) Go(N | E, E); else Go(S | W, S); break;
        case 52: if (heading == (E | S)) Go(N | W, W); else Go(E | S, S); break;
        case 53: if (heading == (S | W)) Go(N | E, N); else Go(S | W, W); break;
        case 59: if (heading == E) Go(16 | W, W); else Go(E, E); break;
        case 60: if (heading == S) Go(16 | N, N); else Go(S, S); break;
        case 61: if (heading == (16 | E)) Go(W, W); else Go(16 | E, E); break;
        case 62: if (heading == (16 | S)) Go(N, N); else Go(16 | S, S); break;
        default: FirstLeg(piece); break;
      }
    }

    static void FirstLeg(int piece)
    {
      // Only two-leg pieces use this coin flip; junctions draw their own numbers below.
      bool preferred = piece >= 44 && piece <= 53 || piece >= 59 && piece <= 62
        ? (MsvcRand.Next() & 1) != 0 : false;
      int xTile = OriginalSpace.Tile(tile.x), yTile = OriginalSpace.Tile(tile.y);
      switch (piece)
      {
        case 44: if (preferred) Go(N, N); else Go(S, S); return;
        case 45: if (preferred) Go(W, W); else Go(E, E); return;
        case 46: if (preferred) Go(16 | W, W); else Go(E, E); return;
        case 47: if (preferred) Go(16 | N, N); else Go(S, S); return;
        case 48: if (preferred) Go(W, W); else Go(16 | E, E); return;
        case 49: if (preferred) Go(N, N); else Go(16 | S, S); return;
        case 50: if (preferred) Go(N | W, N); else Go(E | S, E); return;
        case 51: if (preferred) Go(N | E, E); else Go(S | W, S); return;
        case 52: if (preferred) Go(N | W, W); else Go(E | S, S); return;
        case 53: if (preferred) Go(N | E, N); else Go(S | W, W); return;
        case 54: Pick3(N, E, W); return;
        case 55: Pick3(N, S, E); return;
        case 56: Pick3(S, E, W); return;
        case 57: Pick3(N, S, W); return;
        // A four-way crossing picks one of four legs from the low two random bits.
        case 58: switch (MsvcRand.Next() & 3) { case 0: Go(N, N); break;
            case 1: Go(S, S); break; case 2: Go(W, W); break; default: Go(E, E); break; } return;
        case 59: if (preferred) Go(16 | W, W); else Go(E, E); return;
        case 60: if (preferred) Go(16 | N, N); else Go(S, S); return;
        case 61: if (preferred) Go(W, W); else Go(16 | E, E); return;
        case 62: if (preferred) Go(N, N); else Go(16 | S, S); return;
        // These pieces do not draw a random number: the parity of the converted tile coordinate
        // fixes the direction.
        case 69: case 72: case 77: case 32858: case 32859:
          if ((yTile & 1) == 0) Go(W, W); else Go(E, E); return;
        case 70: case 71: case 78: case 90: case 91:
          if ((xTile & 1) == 0) Go(S, S); else Go(N, N); return;
      }
    }

    static void Pick3(int a, int b, int c)
    {
      // The heading becomes the single chosen bit.
      int bit = (MsvcRand.Next() % 3) switch { 0 => a, 1 => b, _ => c };
      Go(bit, bit);
    }

    /// <summary>
    /// Returns a mask of usable exits relative to heading: 1 = straight, 2 = first side, 4 = second
    /// side, which match the rows of Turns. For example, heading N with rail connecting north and
    /// west gives 1|2 = 3.
    /// </summary>
    static int ChooseExitLeg()
    {
      int cur = Piece(tile);

      // Leg reports result only when the current piece and that neighbour join in that direction.
      int Leg(int neighbour, int bit, int result)
        => Connects(cur, neighbour, bit) ? result : 0;

      int north = Piece(tile + Step(N));
      int south = Piece(tile + Step(S));
      int west = Piece(tile + Step(W));
      int east = Piece(tile + Step(E));

      int fixedHeading = heading;
      // On a curve that meets a matching curve, heading is rewritten to the combination that
      // follows the curve out, before the exits are tested.
      if ((fixedHeading & (16 | N)) != 0 && (fixedHeading & (16 | E)) != 0)
      {
        if (cur == 52)
        {
          if (west == 51) heading = E | S;
          else if (south == 53) heading = N | W;
        }
      }
      else if ((fixedHeading & (16 | N)) != 0 && (fixedHeading & (16 | W)) != 0)
      {
        if (cur == 51)
        {
          if (east == 52) heading = S | W;
          else if (south == 50) heading = N | E;
        }
      }
      else if ((fixedHeading & (16 | S)) != 0 && (fixedHeading & (16 | E)) != 0)
      {
        if (cur == 53)
        {
          if (west == 50) heading = N | E;
          else if (north == 52) heading = S | W;
        }
      }
      else if ((fixedHeading & (16 | S)) != 0 && (fixedHeading & (16 | W)) != 0 &&
          cur == 50)
      {
        if (east == 53) heading = N | W;
        else if (north == 51) heading = E | S;
      }
      // Reads heading again because the block above may have changed it.
      fixedHeading = heading;
      bool northward = (fixedHeading & (16 | N)) != 0;
      bool southward = (fixedHeading & (16 | S)) != 0;

      // Curved headings test only the two legs of the curve; the bit values still match Take's
      // Turns rows, for example N|E gives Turns[2,0] = E for bit 4.
      if (northward && (fixedHeading & (16 | E)) != 0)
        return Leg(north, N, 1) | Leg(east, E, 4);
      if (northward && (fixedHeading & (16 | W)) != 0)
        return Leg(north, N, 1) | Leg(west, W, 2);
      if (southward && (fixedHeading & (16 | E)) != 0)
        return Leg(south, S, 1) | Leg(east, E, 2);
      if (southward && (fixedHeading & (16 | W)) != 0)
        return Leg(south, S, 1) | Leg(west, W, 4);
      // Straight headings test straight ahead and both sides.
      if (northward)
        return Leg(north, N, 1) | Leg(west, W, 2) | Leg(east, E, 4);
      if (southward)
        return Leg(south, S, 1) | Leg(east, E, 2) | Leg(west, W, 4);
      if ((fixedHeading & (16 | E)) != 0)
        return Leg(east, E, 1) | Leg(north, N, 2) | Leg(south, S, 4);
      if ((fixedHeading & (16 | W)) != 0)
        return Leg(west, W, 1) | Leg(south, S, 2) | Leg(north, N, 4);
      // 0 means no connected exit, which ApplyExitChoice treats as a dead end.
      return 0;
    }

    static void ApplyExitChoice(int legs)
    {
      switch (legs)
      {
        // Several set bits are resolved at random, for example 5 takes straight or the second side
        // with equal chance.
        case 0: ReverseAtDeadEnd(); break;
        case 1: Take(0); break;
        case 2: Take(1); break;
        case 3: Take((MsvcRand.Next() & 1) == 0 ? 0 : 1); break;
        case 4: Take(2); break;
        case 5: Take((MsvcRand.Next() & 1) == 0 ? 0 : 2); break;
        case 6: Take((MsvcRand.Next() & 1) == 0 ? 2 : 1); break;
        case 7: Take(MsvcRand.Next() % 3); break;
      }
    }

    /// <summary>
    /// Rows are straight, first side and second side; columns are the incoming direction N, S, E,
    /// W.
    /// </summary>
    static readonly int[,] Turns = { { N, S, E, W }, { W, E, N, S }, { E, W, S, N } };

    /// <summary>
    /// Sets only next. heading is updated afterwards by AimAtNextTile, so Take must be followed by
    /// AimAtNextTile.
    /// </summary>
    static void Take(int turn)
    {
      // The first direction found in the order N, S, E, W picks the column; -1 leaves next
      // unchanged.
      int h = heading, from = (h & (16 | N)) != 0 ? 0 : (h & (16 | S)) != 0 ? 1 : (h & (16 | E)) != 0 ? 2 :
        (h & (16 | W)) != 0 ? 3 : -1;
      if (from >= 0)
        next = tile + Step(Turns[turn, from]);
    }

    /// <summary>
    /// Starts a 180-degree turn in place and stores the opposite heading. Curved headings reverse
    /// to the opposite curve, for example N|E becomes S|W.
    /// </summary>
    static void ReverseAtDeadEnd()
    {
      int h = heading;
      // With no heading there is nothing to reverse, so spinning stays false.
      if (h == 0)
        return;
      spinning = true;
      spin = 0;
      bool northward = (h & (16 | N)) != 0;
      bool southward = (h & (16 | S)) != 0;
      if (northward && (h & (16 | E)) != 0) reverseHeading = S | W;
      else if (northward && (h & (16 | W)) != 0) reverseHeading = E | S;
      else if (southward && (h & (16 | E)) != 0) reverseHeading = N | W;
      else if (southward && (h & (16 | W)) != 0) reverseHeading = N | E;
      else if (northward) reverseHeading = S;
      else if (southward) reverseHeading = N;
      else if ((h & (16 | E)) != 0) reverseHeading = W;
      else if ((h & (16 | W)) != 0) reverseHeading = E;
    }

    static Vector3 OnRail(Vector3 c)
    {
      // Lifts the point onto the top surface found at its position.
      c.y = AmbientVehicles.TopSurface(c, SimSpace.SurfaceHeight(c, out _));
      return c;
    }

    static void PlaceLocoOnTile()
    {
      Vector3 position = SimSpace.TileCentre(tile.x, tile.y, 0);
      int h = heading;
      // The entry edge lies opposite the heading, so heading N places the locomotive 30 units from
      // the centre toward S.
      int side = (h & (16 | N)) != 0 ? S :
        (h & (16 | S)) != 0 ? N : (h & (16 | E)) != 0 ? W : (h & (16 | W)) != 0 ? E : 0;
      if (side != 0)
        position += Sim(Step(side)) * EdgeInset;
      loco = OnRail(position);
    }

    static void AimAtNextTile()
    {
      // Differences are negated so the signs line up with Step: next = tile + Step(W) gives dx =
      // -1, which picks W.
      int dx = -(next.x - tile.x), dy = -(next.y - tile.y);
      int ax = Mathf.Abs(dx), ay = Mathf.Abs(dy), p = Piece(tile);
      int preserve = 0;
      if (dx < 0 && ay < ax)
      {
        preserve = W;
        // Leaving a curve changes heading to the matching combination, for example piece 53 going
        // west gives S|W.
        heading = p == 53 ? S | W : p == 52 ? N | W : W;
      }
      else if (dx > 0 && ax > ay)
      {
        preserve = E;
        heading = p == 51 ? N | E : p == 50 ? E | S : E;
      }
      else if (dy > 0 && ay > ax)
      {
        preserve = S;
        heading = p == 52 ? E | S : p == 51 ? S | W : S;
      }
      else if (dy < 0 && ax < ay)
      {
        preserve = N;
        heading = p == 53 ? N | E : p == 50 ? N | W : N;
      }

      Vector3 target = SimSpace.TileCentre(next.x, next.y, 0);
      // Aims 30 units short of the next tile's centre, at its entry edge, which matches EdgeInset
      // in PlaceLocoOnTile.
      if (preserve != 0) target -= Sim(Step(preserve)) * 30;
      target = OnRail(target);
      Vector3 offset = target - loco;
      remaining = offset.magnitude;
      // dir is kept when the target is reached already, so a zero offset never divides.
      if (remaining > .0001f) dir = offset / remaining;
    }

    static bool PlaceNear(int cx, int cy, int legs)
    {
      // Searches tiles spiralling out from (cx, cy); the lambda returns true to accept a tile.
      return AmbientVehicles.SquareSpiral(cx, cy, legs, (x, y) =>
      {
        int p = Piece(x, y);
        if (!IsSpawnPiece(p))
          return false;
        tile = new Vector2Int(x, y);
        ChooseStartLeg(p);
        if (heading == 0 || next == tile)
          return false;

        // Looks six legs ahead and rejects the tile if any step finds no exit. This walk changes
        // tile, next and heading, and Place sets them again afterwards.
        for (int leg = 0; leg < 6; leg++)
        {
          tile = next;
          int choice = ChooseExitLeg();
          if (choice == 0)
            return false;
          ApplyExitChoice(choice);
        }

        // Rejects tiles that already hold a sim node.
        if (SimNodes.OnTile(x, y).Count > 0)
          return false;
        Place(x, y, p);
        return true;
      });
    }

    static void Place(int x, int y, int piece)
    {
      tile = new Vector2Int(x, y);
      spinning = false;
      ChooseStartLeg(piece);
      // (0..7 + 86) * 4 / 5 gives a cruise speed from 68.8 to 74.4.
      cruise = ((MsvcRand.Next() & 7) + 86) * 4f / 5f;
      spawned = true;
      respawn = 0;
      for (int i = 0; i < Cars; i++)
      {
        // The same node settings are repeated in RestoreFromSave and must stay the same there.
        nodes[i].flags = 129;
        nodes[i].radius = 18; nodes[i].height = 12; nodes[i].owner = typeof(Train);
        SimNodes.Add(nodes[i]);
      }
      // Order matters: AimAtNextTile reads loco, and LayoutCars reads the dir it sets.
      PlaceLocoOnTile();
      AimAtNextTile();
      LayoutCars();
    }

    static void RespawnNearCamera()
    {
      Vector2Int p = AmbientVehicles.SpawnPoint(MsvcRand.Next() & 15, 3);
      // A failed search resets the timer, so the next attempt comes after another RespawnDelay.
      if (!PlaceNear(p.x, p.y, 6))
        respawn = 0;
    }

    public static void Tick(float dt)
    {
      if (!spawned)
      {
        respawn += dt;
        if (respawn > RespawnDelay) RespawnNearCamera();
        return;
      }
      // While derailing, only the derail animation runs: no movement, sound update or despawn.
      if (derailing)
      {
        Derail(dt);
        return;
      }
      // A rescue train is kept however far away it gets.
      if (!rescue && AmbientVehicles.TooFarFromCamera(tile))
      {
        Despawn();
        return;
      }
      // A requested crash waits until the middle car is in view. That frame still moves the train;
      // Derail takes over on the next Tick.
      if (crashRequested && AmbientVehicles.InView(carPos[1]))
        StartDerail();
      if (rescue)

      {
        rescueTimer -= dt;
        if (rescueTimer < 0)
        {
          StartDerail();
          return;
        }
      }

      Move(dt);
      UpdateSound();
    }

    static void Move(float dt)
    {
      if (spinning)
      {
        // Turns 10 degrees per call regardless of dt: 18 turns up to spin 180, and the call that
        // reaches 190 finishes the turn.
        spin += 10;
        if (spin <= 180)
        {
          dir = Quaternion.Euler(0, 10, 0) * dir;
          DragCars();
          return;
        }
        heading = reverseHeading;
        spinning = false;
        // The reversed heading picks a new exit at once, and if that is also a dead end the spin
        // starts again.
        ApplyExitChoice(ChooseExitLeg());
        if (!spinning) AimAtNextTile();
      }
      if (Blocked()) return;
      // Limited to remaining so the locomotive stops exactly on the target instead of
      // overshooting.
      float step = Mathf.Min(cruise * dt, remaining);
      loco += dir * step;
      remaining -= step;
      DragCars();
      if (remaining > .0001f) return;
      tile = next;
      // During a rescue every tile entered is reported to the mission.
      if (rescue)
        MissionSystem.RaiseCoords(MissionEvent.WaveEnter, eventId, tile.x, tile.y);
      ApplyExitChoice(ChooseExitLeg());
      // Cars are dragged again after re-aiming so they follow the new dir in the same tick.
      if (!spinning) { AimAtNextTile(); DragCars(); }
    }

    static bool Blocked()
    {
      // Probes one node radius (18) ahead of the locomotive on the current and next tiles,
      // skipping the train's own nodes and nodes with flag 32.
      Vector3 ahead = loco + dir * nodes[0].radius;
      for (int side = 0; side < 2; side++)
      {
        if (side == 1 && next == tile) break;
        Vector2Int t = side == 0 ? tile : next;
        List<SimNode> cell = SimNodes.OnTile(t.x, t.y);
        for (int i = cell.Count - 1; i >= 0; i--)
        {
          SimNode other = cell[i];
          if (System.Array.IndexOf(nodes, other) >= 0 ||
              (other.flags & 32) != 0)
            continue;
          Vector3 d = ahead - other.position;
          float reach = other.radius + 5;
          // Uses a per-axis box of the other node's radius plus 5 instead of a true distance.
          if (Mathf.Abs(d.x) > reach || Mathf.Abs(d.y) > reach || Mathf.Abs(d.z) > reach)
            continue;
          // A normal train stops for any hit, while a rescue train calls Interact for each hit and
          // keeps moving.
          if (!rescue)
            return true;
          SimNodes.Interact(10, nodes[0], other, eventId, 0);
        }
      }
      return false;
    }

    static void LayoutCars()
    {
      carPos[0] = loco; carDir[0] = dir;
      for (int i = 1; i < Cars; i++)
      {
        // Sets the cars 40 apart on a straight line behind the locomotive.
        carPos[i] = carPos[i - 1] - dir * CarSpacing;
        carDir[i] = dir;
      }
      SyncCars();
    }

    static void DragCars()
    {
      carPos[0] = loco; carDir[0] = dir;
      for (int i = 1; i < Cars; i++)
      {
        // Each car hangs 20 units behind the coupler point of the car in front, so cars in a
        // straight line stay 40 apart, as in LayoutCars.
        Vector3 coupler = carPos[i - 1] - carDir[i - 1] * Coupling;
        Vector3 d = coupler - carPos[i];
        // The direction is kept when the car sits on the coupler, which avoids normalising a zero
        // vector.
        if (d.sqrMagnitude > 1e-6f) carDir[i] = d.normalized;
        carPos[i] = coupler - carDir[i] * Coupling;
      }
      SyncCars();
    }

    static void SyncCars()
    {
      for (int i = 0; i < Cars; i++)
      {
        nodes[i].position = carPos[i];
        Vector2 planar = new(carDir[i].x, carDir[i].z);
        if (planar.sqrMagnitude > 1e-6f)
          carYaw[i] = Mathf.Atan2(carDir[i].x, carDir[i].z) *
            Mathf.Rad2Deg;
      }
    }

    public static bool RequestCrash(int id)
    {
      // Refused while a crash is pending or running; the derail itself starts later in Tick.
      if (crashRequested || derailing) return false;
      crashRequested = true;
      eventId = id;
      return true;
    }

    public static bool StartRescue(int id, float timer)
    {
      if (crashRequested || derailing || rescue) return false;
      // A train not yet spawned is placed near a random tile with coordinates from 0 to 127 first;
      // failing that, the rescue is refused.
      if (!spawned && !PlaceNear(MsvcRand.Next() & 127, MsvcRand.Next() & 127, 20))
        return false;

      // The carrier reads the locomotive position and the spawned flag through delegates, so it
      // follows the train after respawns.
      carrier = new HostCarrier(() => carPos[0], () => spawned, 24);
      PedestrianSystem people = PedestrianSystem.Instance;
      int bound = 0;
      // Counts only passengers that spawned, and reports that count through MapPickup.
      for (int i = MsvcRand.Next(3) + 1; i > 0 && people != null; i--)
        if (people.SpawnMission(-1, 19, tile.x, tile.y, id, carrier) != null)
          bound++;
      MissionSystem.RaiseCoords(MissionEvent.WaveEnter, id, tile.x, tile.y);
      MissionSystem.Raise(MissionEvent.MapPickup, id, bound, false);
      rescue = true;
      rescueTimer = timer;
      eventId = id;
      return true;
    }

    static void StartDerail()
    {
      derailing = true;
      // Clears the pending crash so Tick does not start the derail again.
      spinning = false;
      crashRequested = false;
      derailTimer = DerailSeconds;
    }

    static void Derail(float dt)
    {
      derailTimer -= dt;
      Vector3 flat = new Vector3(dir.x, 0, dir.z).normalized;
      for (int i = 0; i < Cars; i++)
      {
        // Cars slide along the horizontal direction at half cruise speed while each yaw turns a
        // fixed amount per tick: 10, 8 and 5 degrees for cars 0, 1 and 2.
        carPos[i] += flat * cruise * .5f * dt;
        carYaw[i] += i == 1 ? 8 : i == 0 ? 10 : 5;
        nodes[i].position = carPos[i];
      }
      // Spawns a puff only in the first 0.05 s of each 0.2 s of the timer, for example at a timer
      // of 2.0 (40 % 4 = 0) but not at 1.9 (38 % 4 = 2).
      if ((int)(derailTimer * 20) % 4 == 0)
        WorldFx.SpawnPuff(carPos[MsvcRand.Next(Cars)], 4);
      if (derailTimer > 0) return;

      for (int i = 0; i < Cars; i++)
      {
        WorldFx.SpawnColumn(carPos[i], 4, eventId);
        for (int child = 0; child < 3; child++)
        {
          // Each car throws three debris pieces tilted 65 degrees or more upward, each in a random
          // compass direction.
          float angle = 65 + MsvcRand.Next(200) / 10f;
          float turn = MsvcRand.Next(3600) / 10f;
          Vector3 spread = Quaternion.Euler(0, turn, 0) *
            (Quaternion.Euler(-angle, 0, 0) * Vector3.forward);
          Emitters.Spawn(Emitters.Debris, carPos[i] + Vector3.up * 8,
            spread, 2, null, 50 + MsvcRand.Next(50),
            eventId);
        }
      }
      AudioPlayer.Play3DAt("crsh2.wav", SimSpace.ToWorld(carPos[0]),
        40, 2000, SoundCategory.Vehicles);
      AmbientVehicles.RemovePeople(eventId);
      // The id is kept in e because eventId is cleared before the Crashed event is raised.
      int e = eventId; derailing = rescue = false;
      eventId = -1;
      Despawn();
      // With respawn at 0, a new train waits the full RespawnDelay.
      respawn = 0;
      MissionSystem.Raise(MissionEvent.Crashed, e, 0, false);
    }

    static AudioSource loop;
    static GameObject anchor;

    static void UpdateSound()
    {
      // Distance is in sim units; with no main camera it counts as 9999, so no sound starts.
      float d = Camera.main != null
        ? Vector3.Distance(SimSpace.ToWorld(loco), Camera.main.transform.position) / SimSpace.WorldPerUnit
        : 9999;
      if (d < 1920 && loop == null)
      {
        if (anchor == null) anchor = new GameObject("TrainSound");
        loop = AudioPlayer.Play3DLoop("train1.wav", anchor, 30, 600, SoundCategory.Vehicles);
      }
      if (anchor != null) anchor.transform.position = SimSpace.ToWorld(loco);
      // Volume falls linearly, for example 0.5 at 960 units, and is clamped to 0 beyond 1920
      // instead of stopping the loop.
      if (loop != null)
        loop.volume = Mathf.Clamp01(1 - d / 1920);
    }

    public static void Draw()
    {
      if (!spawned) return;
      // Model scale is four sim units' worth of world size.
      float scale = SimSpace.WorldPerUnit * 64 / 16;
      for (int i = 0; i < Cars; i++)
      {
        Vector3 forward = SimSpace.DirectionToWorld(AmbientVehicles.Dir(carYaw[i]));
        FxDraw.Model(Models[i], SimSpace.ToWorld(carPos[i]), Quaternion.LookRotation(forward), scale);
      }
    }

    static int CarTileX(int car) => OriginalSpace.Tile(SimSpace.TileX(carPos[car]));
    static int CarTileY(int car) => OriginalSpace.Tile(SimSpace.TileY(carPos[car]));

    public static void SaveChunks(List<WorldSave.Chunk> chunks)
    {
      // Every field is written at a fixed byte offset that RestoreFromSave reads back, so offsets
      // must change in both methods together.
      var w = new ChunkWriter(TrainSize);
      w.Byte(4, 1);
      w.Byte(5, spawned ? 1 : 0);
      w.Byte(8, spinning ? 1 : 0);
      w.Byte(10, crashRequested ? 1 : 0);
      w.Byte(11, derailing ? 1 : 0);
      w.Byte(12, rescue ? 1 : 0);
      w.Int(17, heading);
      OriginalSpace.FromSim(dir, out int hdx, out int hdy, out int hdz);
      w.Int(21, hdx); w.Int(25, hdy); w.Int(29, hdz);
      // Fixed writes real values; Int writes integers, and tile coordinates are converted through
      // OriginalSpace.Tile.
      w.Fixed(33, remaining);
      w.Int(41, reverseHeading);
      w.Fixed(49, cruise);
      if (spawned)
      {
        w.Int(53, OriginalSpace.Tile(tile.x)); w.Int(57, OriginalSpace.Tile(tile.y));
        w.Int(61, CarTileX(1)); w.Int(65, CarTileY(1));
        w.Int(69, CarTileX(2)); w.Int(73, CarTileY(2));
        w.Int(77, OriginalSpace.Tile(next.x)); w.Int(81, OriginalSpace.Tile(next.y));
        w.Int(85, OriginalSpace.Tile(next.x)); w.Int(89, OriginalSpace.Tile(next.y));

        // From offset 117, four 8-byte records hold the neighbouring tiles in the order N, S, E,
        // W.
        const int T = 117;
        int i = 0;
        foreach (int b in new[] { N, S, E, W })
        {
          Vector2Int p = tile + Step(b);
          w.Int(T + i * 8, OriginalSpace.Tile(p.x));
          w.Int(T + i * 8 + 4, OriginalSpace.Tile(p.y));
          i++;
        }
      }
      else
        foreach (int off in new[] { 53, 57, 61, 65, 69, 73, 77, 81, 85, 89 })
          w.Int(off, -1);
      w.Fixed(93, respawn); w.Fixed(97, derailTimer); w.Int(101, spin);
      w.Int(105, eventId); w.Fixed(113, rescueTimer);
      for (int i = 0; i < Cars; i++)
      {
        // Each car record holds the value 129 at +12, its position at +24..+32 and a 4x4 attitude
        // matrix from +36, built from the yaw scaled by 10.
        int definition = CarBase + i * CarStride;
        w.Short(definition + 12, 129);
        OriginalSpace.FromSim(carPos[i], out int x, out int y, out int z);
        w.Int(definition + 24, x); w.Int(definition + 28, y); w.Int(definition + 32, z);
        float[] matrix = OriginalFrame.AttitudeMatrix(carYaw[i] * 10, 0, 0);
        for (int m = 0; m < 16; m++)
          w.Fixed(definition + 36 + m * 4, matrix[m]);
      }
      WorldSave.Add(chunks, "TRAN", w.Data);
    }

    public static void RestoreFromSave()
    {
      // Only the first saved chunk is used; nothing happens when none exists.
      List<byte[]> saved = WorldSave.Take("TRAN");
      if (saved == null || saved.Count == 0) return;
      var r = new ChunkReader(saved[0]);
      // Despawn first so the nodes are not added to SimNodes twice.
      Despawn();
      // Flags and timers are restored before the spawned check, so a despawned train keeps its
      // respawn countdown.
      spawned = r.Byte(5) != 0; crashRequested = r.Byte(10) != 0;
      derailing = r.Byte(11) != 0; rescue = r.Byte(12) != 0;
      cruise = r.Fixed(49);
      respawn = r.Fixed(93); derailTimer = r.Fixed(97); eventId = r.Int(105);
      rescueTimer = r.Fixed(113);
      if (!spawned) return;
      spinning = r.Byte(8) != 0; heading = r.Int(17);
      dir = OriginalSpace.ToSim(r.Int(21), r.Int(25), r.Int(29));
      // A zero saved direction falls back to +x so later normalising and aiming work.
      if (dir.sqrMagnitude < 1e-6f) dir = Vector3.right;
      remaining = r.Fixed(33); reverseHeading = r.Int(41); spin = r.Int(101);
      for (int i = 0; i < Cars; i++)
      {
        int definition = CarBase + i * CarStride;
        carPos[i] = OriginalSpace.ToSim(r.Int(definition + 24),
          r.Int(definition + 28), r.Int(definition + 32));
        nodes[i].flags = 129;
        nodes[i].radius = 18; nodes[i].height = 12; nodes[i].owner = typeof(Train);
        nodes[i].position = carPos[i];
        SimNodes.Add(nodes[i]);
      }
      for (int i = 0; i < Cars; i++)
      {
        // Car directions are rebuilt from the gaps between cars because only positions are saved.
        Vector3 ahead = i == 0 ? dir : carPos[i - 1] - carPos[i];
        carDir[i] = ahead.sqrMagnitude > 1e-6f ? ahead.normalized : dir;
      }
      SyncCars();
      tile = new Vector2Int(OriginalSpace.Tile(r.Int(53)), OriginalSpace.Tile(r.Int(57)));
      // next is read from 85/89, the second of the two slots where it is saved.
      next = new Vector2Int(OriginalSpace.Tile(r.Int(85)), OriginalSpace.Tile(r.Int(89)));
      // loco must be set before AimAtNextTile, which measures from it.
      loco = carPos[0];
      // Otherwise the saved dir and remaining are used as they are.
      if (heading == 0 && !spinning) AimAtNextTile();
      if (rescue)
        carrier = new HostCarrier(() => carPos[0], () => spawned, 24);
    }
  }
}
