using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRopter.People;
using VRopter.Traffic;
using VRopter.Fire;

/// <summary>
/// Keys send a fire engine, ambulance or police car to the player's current position; with Shift held
/// the same keys recall the unit.
/// </summary>
public class EmergencyDispatch : MonoBehaviour
{
    private const byte Hospital = 209, Police = 210, Fire = 211;

    /// <summary>Every service runs no more than five units at once.</summary>
    private const int UnitsPerService = 5;

    /// <summary>How often a moving unit's route is checked for blockage.</summary>
    private const float RecheckSeconds = 1f;
    /// <summary>A car held up this long on a blocked route backs up before it is routed again.</summary>
    private const float ReverseWhenStuck = 3f;
    /// <summary>After this long a unit is removed where it stands.</summary>
    private const float GiveUpSeconds = 300f;
    /// <summary>A unit waits this long for its crew to walk back before leaving without them.</summary>
    private const float BoardingSeconds = 20f;

    /// <summary>The pylon over the scene turns this many degrees a second.</summary>
    public float pylonSpinDegrees = 90f;
    private const float PylonHeight = 10f;

    private const string FireSiren = "firesire.wav";
    private const string PoliceSiren = "policesi.wav";
    private const string AmbulanceSiren = "ambsrn11.wav";

    /// <summary>How far the search for a road tile spirals out from a point.</summary>
    public int playerSearchRadius = 4;
    /// <summary>A unit that has had nothing to do at the scene this long leaves.</summary>
    public float idleSeconds = 30f;

    private const int DuplicateTiles = 2;

    private readonly List<Unit> units = new();
    /// <summary>
    /// Count of live units booked against each (service, station centre); a station with any unit
    /// out is not offered again until that unit is removed.
    /// </summary>
    private readonly Dictionary<(byte, Vector2Int), int> outstanding = new();
    private XBLD xbld;
    private TrafficSystem traffic;
    private Transform cityRoot;
    private GameObject player;

    private enum Phase { Responding, OnScene, Boarding, Returning }

    public enum Service { Fire, Ambulance, Police }

    /// <summary>One responding unit: its service type, the car's tile and the scene's road tile.</summary>
    public struct ServiceRoute { public int type; public Vector2Int from, to; }

    /// <summary>Writes a <see cref="ServiceRoute"/> for every live unit responding to a call
    /// into a caller-owned list so the HUD allocates nothing.</summary>
    public void CollectRoutes(List<ServiceRoute> routes)
    {
        routes.Clear();
        foreach (var u in units)
            if (u.phase == Phase.Responding && u.car != null && u.car.alive)
                routes.Add(new ServiceRoute
                {
                    type = u.service == Fire ? 0 : u.service == Police ? 1 : 2,
                    from = new Vector2Int(Mathf.FloorToInt(u.car.position.x), Mathf.FloorToInt(u.car.position.y)),
                    to = u.scene
                });
    }

    public static EmergencyDispatch Instance { get; private set; }

    public void Init(XBLD xbld, TrafficSystem traffic)
    {
        Instance = this;
        this.xbld = xbld;
        this.traffic = traffic;
        cityRoot = xbld.Grid;
    }

    void Update()
    {
        if (traffic == null)
            return;

        if (UnityEngine.InputSystem.Keyboard.current != null && !VRopter.UI.OptionsMenu.IsOpen)
        {
            if (VRopter.World.OriginalInput.ShiftHeld)
            {
                if (VRopter.World.OriginalInput.Pressed(InputActionName.SendFireEngine))
                    Recall(Fire);
                else if (VRopter.World.OriginalInput.Pressed(InputActionName.SendAmbulance))
                    Recall(Hospital);
                else if (VRopter.World.OriginalInput.Pressed(InputActionName.SendPolice) || VRopter.World.OriginalInput.Pressed(InputActionName.PoliceChase))
                    Recall(Police);
            }
            else if (VRopter.World.OriginalInput.Pressed(InputActionName.SendPolice))
                Dispatch(Police, "CARPOLIC", PoliceSiren, new Color(0.25f, 0.45f, 1f));
            else if (VRopter.World.OriginalInput.Pressed(InputActionName.PoliceChase))
                Dispatch(Police, "CARPOLIC", PoliceSiren, new Color(0.25f, 0.45f, 1f), true);
            else if (VRopter.World.OriginalInput.Pressed(InputActionName.SendFireEngine))
                Dispatch(Fire, "CARFIRET", FireSiren, Color.red);
            else if (VRopter.World.OriginalInput.Pressed(InputActionName.SendAmbulance))
                Dispatch(Hospital, "CARAMBUL", AmbulanceSiren, Color.white);
        }

        var dt = Time.deltaTime;
        for (int i = units.Count - 1; i >= 0; i--)
            Tick(units[i], dt);

        foreach (var u in units)
            if (u.pylon != null)
                u.pylon.transform.Rotate(0f, pylonSpinDegrees * dt, 0f);
    }

    // --- Dispatcher voices -----

    /// <summary>One line from the dispatcher: which call was taken, who answered, or why none can.</summary>
    private enum Voice { NoUnits, Dispatched, Unreachable, Recalled }

    /// <summary>Queues sound 512 plus the service's key for the voice; keys are listed in
    /// NoUnits, Dispatched, Unreachable, Recalled order.</summary>
    private static void StationVoice(byte service, Voice voice)
    {
        int[] keys = service switch
        {
            Fire => new[] { 95, 101, 104, 98 },
            Hospital => new[] { 96, 102, 105, 99 },
            _ => new[] { 94, 100, 103, 97 }
        };
        VRopter.Missions.MissionPresenter.QueueVoice(512 + keys[(int)voice], 500);
    }

    private static byte ByteFor(Service s) => s == Service.Ambulance ? Hospital : s == Service.Fire ? Fire : Police;

    /// <summary>Whether a unit of the service can be sent to a road within reach of the tile:
    /// the same verdicts <see cref="Dispatch"/> will bring.</summary>
    public bool CanServe(Service s, Vector2Int thing, int reach)
    {
        if (traffic == null) return false;
        var service = ByteFor(s);
        int active = 0;
        bool returning = false;
        foreach (var u in units)
            if (u.service == service)
            {
                active++;
                if (u.phase == Phase.Returning && u.car.alive)
                    returning = true;
            }
        // At the cap a returning unit can still be turned round, so the cap only refuses when no
        // unit of this service is on its way home.
        if (active >= UnitsPerService && !returning)
            return false;

        var road = SpiralToRoad(thing);
        if (road == null)
            return false;
        var scene = road.gridPosition;
        if (Mathf.Max(Mathf.Abs(scene.x - thing.x), Mathf.Abs(scene.y - thing.y)) > reach)
            return false;
        // A new call within two tiles (chessboard distance) of a scene this service is already
        // working or driving to is refused, so one incident draws one unit.
        foreach (var u in units)
            if (u.service == service && u.phase != Phase.Returning && u.phase != Phase.Boarding &&
                Mathf.Max(Mathf.Abs(u.scene.x - scene.x), Mathf.Abs(u.scene.y - scene.y)) <= DuplicateTiles)
                return false;

        // A returning unit can take the call without a free station, matching the candidates
        // Dispatch builds.
        if (returning)
            return true;
        foreach (var station in FindStations(service))
            if (Outstanding(service, station.centre) == 0)
                return true;
        return false;
    }

    /// <summary>
    /// Sends a unit of the service to a road near the given tile.
    /// </summary>
    public void DispatchTo(Service s, Vector2Int thing)
    {
        if (s == Service.Fire)
            Dispatch(Fire, "CARFIRET", FireSiren, Color.red, false, thing);
        else if (s == Service.Ambulance)
            Dispatch(Hospital, "CARAMBUL", AmbulanceSiren, Color.white, false, thing);
        else
            Dispatch(Police, "CARPOLIC", PoliceSiren, new Color(0.25f, 0.45f, 1f), false, thing);
    }

    private void Dispatch(byte service, string model, string siren, Color color, bool chase = false, Vector2Int? at = null)
    {
        if (player == null)
            player = GameObject.FindWithTag("Player");
        if (player == null)
        {
            Debug.LogWarning("Dispatch: no object tagged Player");
            return;
        }

        // Calls from the keys go to the player's tile; DispatchTo passes its own tile.
        var target = at ?? TargetTile();

        var candidates = new List<Candidate>();
        foreach (var station in FindStations(service))
            if (Outstanding(service, station.centre) == 0)
                candidates.Add(new Candidate { station = station, cost = OctileCost(station.centre, target), order = candidates.Count });

        foreach (var unit in units)
            if (unit.service == service && unit.phase == Phase.Returning && unit.car.alive)
                candidates.Add(new Candidate { unit = unit, cost = OctileCost(unit.car.MissionTile, target), order = candidates.Count });

        // With no candidate there is no point searching for a road; the dispatcher reports no
        // units.
        if (candidates.Count == 0)
        {
            StationVoice(service, Voice.NoUnits);
            return;
        }

        var road = SpiralToRoad(target);
        if (road == null)
        {
            Debug.LogWarning("Dispatch: no road near the player");
            StationVoice(service, Voice.Unreachable);
            return;
        }
        var scene = road.gridPosition;

        // Cheapest estimated travel first; ties fall back to the order the candidates were added.
        candidates.Sort((a, b) => a.cost != b.cost ? a.cost.CompareTo(b.cost) : a.order.CompareTo(b.order));

        int serving = 0;
        foreach (var unit in units)
            if (unit.service == service)
                serving++;

        foreach (var candidate in candidates)
        {
            if (candidate.unit != null)
            {
                // A returning unit that cannot reach the scene is passed over and the next
                // candidate is tried.
                if (Retarget(candidate.unit, scene, siren, chase))
                {
                    StationVoice(service, Voice.Dispatched);
                    return;
                }
                continue;
            }
            // New cars are only spawned under the per-service cap; returning units further down
            // the list may still be taken.
            if (serving >= UnitsPerService)
                continue;

            var station = candidate.station;
            // When the station road is itself the scene a one-node route is built, as the
            // pathfinder is not asked for a path from a tile to itself.
            var gates = station.road == scene
                ? new List<RoadNode> { traffic.Graph.GetNode(station.road) }
                : traffic.Pathfinder.FindPath(station.road, scene, traffic.CanEmergencyTraverse);
            if (gates == null || gates.Count == 0 || gates[0] == null)
                continue;

            var car = traffic.SpawnEmergency(model, gates);
            if (car == null)
            {
                Debug.LogWarning($"Dispatch: could not place {model} at the station");
                // A failed spawn ends the whole call without a voice line rather than trying
                // another station.
                return;
            }

            var unit = new Unit
            {
                car = car, service = service, chase = chase, siren = siren, color = color,
                home = gates[0].gridPosition, scene = gates[gates.Count - 1].gridPosition,
                station = station.centre, phase = Phase.Responding
            };
            unit.pylon = MakePylon(service, unit.scene);
            // The booking is made before the unit is listed so Remove can always undo it against
            // the same key.
            outstanding[(service, station.centre)] = Outstanding(service, station.centre) + 1;
            units.Add(unit);
            StationVoice(service, Voice.Dispatched);
            traffic.SetSiren(car, siren);
            return;
        }

        Debug.LogWarning("Dispatch: no route connects any station of that type to the target");
        StationVoice(service, Voice.Unreachable);
    }

    /// <summary>Turns a unit on its way home towards a new call; false when no route reaches it.</summary>
    private bool Retarget(Unit unit, Vector2Int target, string siren, bool chase)
    {
        var car = unit.car;
        // Routing starts from the car's next tile so the car does not turn back onto the tile it
        // is leaving.
        var next = car.NextTile(traffic.Network);
        var path = next == target
            ? new List<RoadNode> { traffic.Graph.GetNode(target) }
            : traffic.Pathfinder.FindPath(next, target, traffic.CanEmergencyTraverse);
        if (path == null || path.Count == 0 || path[0] == null)
            return false;

        car.SetRoute(path);
        unit.scene = target;
        unit.phase = Phase.Responding;
        unit.chase = chase;
        unit.target = null;
        unit.crewDeployed = false;
        // Clocks restart so the give-up timer counts from the new call, not from the old one.
        unit.age = unit.idle = unit.recheck = 0f;
        unit.spray.Reset();
        DestroyPylon(unit);
        unit.pylon = MakePylon(unit.service, target);
        traffic.SetSiren(car, siren);
        return true;
    }

    /// <summary>The suspect has moved on while its squad car is still rolling in; the pylon is
    /// moved to where the quarry was last seen, and the car follows.</summary>
    private void RetargetChase(Unit unit)
    {
        var thief = TargetTile();
        var fleeing = traffic.FindFleeingTarget(thief, 3);
        Vector2Int target;
        if (fleeing != null)
            target = fleeing.MissionTile;
        else
        {
            var road = SpiralToRoad(thief);
            if (road == null) return;
            target = road.gridPosition;
        }
        // Same tile as the current scene: no reroute, so the car is not sent a fresh path every
        // tick.
        if (target == unit.scene) return;

        unit.scene = target;
        MovePylon(unit, target);
        Reroute(unit);
    }

    private void Tick(Unit unit, float dt)
    {
        var car = unit.car;
        unit.age += dt;
        // A destroyed car or a unit out longer than GiveUpSeconds is dropped in any phase, freeing
        // its station booking.
        if (!car.alive || unit.age > GiveUpSeconds)
        {
            Remove(unit);
            return;
        }

        switch (unit.phase)
        {
            case Phase.Responding:
            case Phase.Returning:
                // Arrival alone is not enough: the car must also have stopped before the crew gets
                // out.
                if (car.arrived && car.speed <= 0f)
                {
                    // Home reached: the unit and its car are removed, which releases the station.
                    if (unit.phase == Phase.Returning)
                    {
                        Remove(unit);
                        return;
                    }
                    unit.phase = Phase.OnScene;
                    unit.age = 0f;
                    unit.idle = 0f;
                    unit.spray.Reset();
                    traffic.SetSiren(car, null);       // a unit idling on its spot stops crying
                    if (unit.service == Police)
                        AcquirePoliceTarget(unit);

                    if (DeployCrew(unit))
                    {
                        // DeployCrew returns true with no crew when there is no pedestrian system,
                        // so crewDeployed stays false and a scene with no crew is not ended for
                        // lack of one.
                        unit.crewDeployed = unit.crew.Count > 0;
                        return;
                    }
                    // No crew could be placed: the unit goes home.
                    DestroyPylon(unit);
                    unit.phase = Phase.Returning;
                    unit.age = 0f;
                    Reroute(unit);
                    return;
                }
                // Clearing people and police actions run at the traffic engine's tick rate, not
                // every frame.
                if (TrafficSystem.OriginalTick(ref unit.tick, dt))
                {
                    traffic.ClearPeopleAhead(car);
                    if (unit.service == Police && unit.phase == Phase.Responding)
                    {
                        traffic.ClearPathNeighbours(car);
                        if (unit.chase)
                        {
                            traffic.PoliceChase(car, TargetTile());
                            RetargetChase(unit);
                        }
                    }
                }

                // The rest of the city still moves; if the route has been blocked,
                // pick it up again from the car's next tile.
                unit.recheck -= dt;
                if (unit.recheck <= 0f)
                {
                    unit.recheck = RecheckSeconds;
                    if (car.route == null || RouteBlocked(car))
                        Reroute(unit);
                }
                break;

            case Phase.OnScene:
                if (unit.service == Fire)
                    unit.spray.Tick(dt, car, traffic);

                if (unit.service == Police && (unit.target == null || !unit.target.alive))
                    AcquirePoliceTarget(unit);

                if (SceneFinished(unit, dt))
                {
                    BeginLeaving(unit);
                    return;
                }
                break;

            case Phase.Boarding:
                unit.timer -= dt;
                // Crew who died while walking back no longer hold the car.
                unit.crew.RemoveAll(p => p == null || !p.Alive);
                if (unit.crew.Count == 0 || unit.timer <= 0f)
                    GoHome(unit);
                break;
        }
    }

    /// <summary>
    /// Whether a unit's work at the scene is over: it has had nothing to do for <see cref="idleSeconds"/>,
    /// the fire engine while not spraying, other units while their crew stands still. A deployed crew
    /// that is all gone ends the work at once.
    /// </summary>
    private bool SceneFinished(Unit unit, float dt)
    {
        bool occupied;
        if (unit.service == Fire)
        {
            occupied = unit.spray.Active;
        }
        else
        {
            unit.crew.RemoveAll(p => p == null || !p.Alive);
            if (unit.crewDeployed && unit.crew.Count == 0)
                return true;

            // The crew counts as busy while any of them has changed tile since the last check.
            int signature = 17;
            // Any tile change by any crew member gives a different value; a collision can at worst
            // make a moving crew look idle for one frame.
            foreach (var p in unit.crew)
                signature = signature * 31 + p.TileX * 4099 + p.TileY;
            // The first check after arrival compares against zero or an older value and counts as
            // busy; with no crew the unit is always idle.
            occupied = unit.crew.Count > 0 && signature != unit.crewSignature;
            unit.crewSignature = signature;
        }
        // Idle time only accumulates over unbroken stretches of doing nothing; any activity resets
        // it.
        unit.idle = occupied ? 0f : unit.idle + dt;
        return unit.idle >= idleSeconds;
    }

    private void BeginLeaving(Unit unit)
    {
        DestroyPylon(unit);

        // The living crew walk back to the car; with none left the unit goes home at once.
        unit.crew.RemoveAll(p => p == null || !p.Alive);
        if (unit.crew.Count == 0)
        {
            GoHome(unit);
            return;
        }
        foreach (var p in unit.crew)
            p.OrderReturnToVehicle();

        unit.phase = Phase.Boarding;
        unit.timer = BoardingSeconds;
    }

    private void GoHome(Unit unit)
    {
        // The chase, if any, is over: a chased speeder is released.
        if (unit.service == Police && unit.target != null && unit.target.alive && unit.target.speeder)
            unit.target.speederReleased = true;
        RetireCrew(unit);
        DestroyPylon(unit);
        traffic.SetSiren(unit.car, null);
        unit.phase = Phase.Returning;
        unit.age = 0f;
        Reroute(unit);
    }

    /// <summary>
    /// Where the unit is heading: home when returning, otherwise the scene.
    /// </summary>
    private Vector2Int Goal(Unit unit) =>
        unit.phase == Phase.Returning ? unit.home : unit.scene;

    private bool RouteBlocked(TrafficCar car)
    {
        // A negative route index is treated as the start of the route.
        for (int i = Mathf.Max(0, car.routeIndex); i + 1 < car.route.Count; i++)
            if (!traffic.CanEmergencyTraverse(car.route[i], car.route[i + 1]))
                return true;
        return false;
    }

    private void Reroute(Unit unit)
    {
        var car = unit.car;

        // A car held up too long on a blocked route backs up before it is routed again.
        if (car.blockedTime > ReverseWhenStuck && car.route != null && RouteBlocked(car))
            traffic.ReverseCar(car);

        var start = car.NextTile(traffic.Network);
        var end = Goal(unit);
        var path = start == end
            ? new List<RoadNode> { traffic.Graph.GetNode(end) }
            : traffic.Pathfinder.FindPath(start, end, traffic.CanEmergencyTraverse);
        // With no path the old route is kept and the next recheck, one second later, tries again;
        // a car that arrived lets it go, so the end of its old route is not taken for the goal.
        if (path == null || path.Count == 0 || path[0] == null)
        {
            if (car.arrived) car.SetRoute(null);
            return;                                  // try again next check
        }

        car.SetRoute(path);
    }

    /// <summary>
    /// The tile a call is sent to: where the player is standing, unless the player is on board the
    /// helicopter, in which case the tile under its tools' spot point.
    /// </summary>
    private Vector2Int TargetTile()
    {
        var heli = VRopter.Missions.MissionWorld.Helicopter;
        if (heli != null && heli.PlayerOnBoard && heli.Tools != null)
        {
            var spot = heli.Tools.SpotPoint;
            return new Vector2Int(VRopter.World.SimSpace.TileX(spot), VRopter.World.SimSpace.TileY(spot));
        }
        if (player == null)
            player = GameObject.FindWithTag("Player");
        // With no player the call goes to tile (0, 0).
        return player != null ? WorldToGrid(player.transform.position) : default;
    }

    /// <summary>
    /// Places one crew member of the service beside the car: paramedics for the ambulance, fire
    /// officers for the fire engine, officers for the police.
    /// </summary>
    /// <returns>False when no spot around the car took a crew member.</returns>
    private bool DeployCrew(Unit unit)
    {
        AudioPlayer.Play3DAt("dorcls.wav", unit.car.worldPosition, 12f, 1000f, SoundCategory.Effects);
        var ai = PedestrianSystem.Instance;
        // Without pedestrians the unit still stays on scene, with an empty crew.
        if (ai == null)
            return true;

        int personModel = unit.service == Hospital
            ? 12                                        // paramedic
            : unit.service == Fire
                ? 13                                    // fire officer
                : 14;                                   // officer
        // The police ask for a different count when their target is a live speeder.
        int wanted = unit.service == Hospital ? 5
            : unit.service == Fire ? 9
            : (unit.target != null && unit.target.alive && unit.target.speeder ? 14 : 8);

        // Spots lie on rings around the car, ten degrees apart, starting on the kerb side;
        // the nearest ring is tried first and the first spot that takes a person wins.
        var centre = unit.car.SimPosition;
        const float RingSpacing = 8f;
        const float SpotDegrees = 10f;                // thirty-six spots, a full circle
        // The car's forward vector is read with its axes swapped into world x and z.
        float forwardX = unit.car.forward.y;
        float forwardZ = unit.car.forward.x;
        float sideAngle = VRopter.World.OriginalLanguage.DrivesOnRight ? 90f : 270f;

        // Four rings at 8, 16, 24 and 32 units out, each with 36 spots ten degrees apart, 144
        // spots in all.
        for (float outwards = RingSpacing; outwards <= RingSpacing * 4f; outwards += RingSpacing)
        for (int i = 0; i < 36; i++)
        {
            float angle = (sideAngle + i * SpotDegrees) * Mathf.Deg2Rad;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            Vector3 point = centre + new Vector3(forwardX * cos - forwardZ * sin, 0f, forwardX * sin + forwardZ * cos) * outwards;
            // Positions are passed divided by 64, the pedestrian system's scale.
            var person = ai.SpawnCrewAt(personModel, wanted, point / 64f, centre.y / 64f);
            if (person == null)
                continue;
            person.OwnerVehicle = unit.car;
            unit.crew.Add(person);
            // Only one crew member is ever placed per arrival.
            return true;
        }
        return false;
    }

    /// <summary>Takes the nearest fleeing car within three tiles as the police unit's target.</summary>
    private void AcquirePoliceTarget(Unit unit)
    {
        var pos = unit.car.SimPosition;
        var where = new Vector2Int(VRopter.World.SimSpace.TileX(pos), VRopter.World.SimSpace.TileY(pos));
        var target = traffic.FindFleeingTarget(where, 3);
        if (target == null)
            return;

        unit.target = target;

        // Close enough, the target is ordered to stop.
        var tile = target.MissionTile;
        int dx = Mathf.Abs(tile.x - where.x), dy = Mathf.Abs(tile.y - where.y);
        // Same octile-style estimate as OctileCost: e.g. dx 4, dy 2 gives 4 + 1 = 5, so a car two
        // tiles straight ahead (distance 2) is ordered to stop but one at 3 is not.
        int dist = dy < dx ? (dy >> 1) + dx : dy + (dx >> 1);
        if (dist < 3)
            traffic.PoliceStopOrder(target);
    }

    private void RetireCrew(Unit unit)
    {
        foreach (var person in unit.crew)
            if (person != null && person.Alive)
                person.Remove();
        unit.crew.Clear();
    }

    /// <summary>
    /// Recalls the unit of the keyed service whose car is nearest the target tile; the search stops at
    /// the first car found.
    /// </summary>
    private void Recall(byte service)
    {
        var target = TargetTile();

        var near = new Spiral(2);
        int x = target.x, y = target.y;
        do
        {
            // Empty tiles are skipped; the do-while then moves to the next tile of the spiral, up
            // to radius 2.
            var car = traffic.FirstCarAt(new Vector2Int(x, y));
            if (car == null)
                continue;

            var unit = units.Find(w => w.car == car);
            // The first car found ends the search, even if it belongs to another service or to
            // ordinary traffic.
            if (unit == null || unit.service != service)
                return;                              // the nearest car is not one of this service's units

            StationVoice(service, Voice.Recalled);
            RecallUnit(unit);
            return;
        } while (near.Next(ref x, ref y));
    }

    private void RecallUnit(Unit u)
    {
        if (u.phase == Phase.Returning || u.phase == Phase.Boarding)
            return;                                      // already going home

        if (u.phase == Phase.OnScene)
        {
            BeginLeaving(u);
            return;
        }

        // Still on the way: turn round at once.
        RetireCrew(u);
        DestroyPylon(u);
        u.phase = Phase.Returning;
        u.age = 0f;
        traffic.SetSiren(u.car, null);
        Reroute(u);
    }

    private void Remove(Unit unit)
    {
        // Clamped at zero so a stray extra removal cannot make a station look booked below zero.
        outstanding[(unit.service, unit.station)] = Mathf.Max(0, Outstanding(unit.service, unit.station) - 1);
        RetireCrew(unit);
        DestroyPylon(unit);
        traffic.RemoveEmergency(unit.car);
        units.Remove(unit);
    }

    // --- The pylon over a scene -----------------------------------

    private GameObject MakePylon(byte service, Vector2Int tile)
    {
        string name = service == Fire ? "FICON" : service == Police ? "PICON" : "AICON";
        if (!VRopter2K.MAX.MAX.objectsDict.TryGetValue(name, out var model) || model.mesh == null)
        {
            Debug.LogWarning($"Dispatch: pylon model {name} missing");
            return null;
        }

        var pylon = new GameObject(name);
        pylon.AddComponent<MeshFilter>().sharedMesh = model.mesh;
        pylon.AddComponent<MeshRenderer>().sharedMaterials = model.materials;
        pylon.transform.SetParent(transform, false);
        // World position is set after parenting, so the pylon stands at the tile whatever the
        // dispatcher's transform.
        pylon.transform.position = PylonPosition(tile);
        return pylon;
    }

    /// <summary>
    /// Centre of the tile, <see cref="PylonHeight"/> above the ground.
    /// </summary>
    private static Vector3 PylonPosition(Vector2Int tile)
    {
        var sim = VRopter.World.SimSpace.TileCentre(tile.x, tile.y);
        sim.y = VRopter.World.SimSpace.GroundHeight(sim) + PylonHeight;
        return VRopter.World.SimSpace.ToWorld(sim);
    }

    private void MovePylon(Unit unit, Vector2Int tile)
    {
        if (unit.pylon == null)
        {
            unit.pylon = MakePylon(unit.service, tile);
            return;
        }
        unit.pylon.transform.position = PylonPosition(tile);
    }

    private static void DestroyPylon(Unit unit)
    {
        if (unit.pylon != null)
            Destroy(unit.pylon);
        unit.pylon = null;
    }

    /// <summary>The nearest road tile around a point, spiralling one ring at a time.</summary>
    private RoadNode SpiralToRoad(Vector2Int around)
    {
        var network = traffic.Network;
        // The network is refreshed once so every tile in the spiral reads the same state.
        network.Refresh();                  // once per call, not per tile

        var spiral = new Spiral(playerSearchRadius);
        int x = around.x, y = around.y;
        do
        {
            if (x < 0 || y < 0 || x >= 128 || y >= 128)
                continue;
            // A road tile counts only if it has an exit in the network; isolated road pieces
            // cannot be routed to.
            if (IsOriginalRoadTile(xbld.bytes[x, y]) && network.ExitMask(x, y) != 0)
                return traffic.Graph.GetNode(x, y);
        } while (spiral.Next(ref x, ref y));

        return null;
    }

    /// <summary>Serving units for one service and station site.</summary>
    private int Outstanding(byte service, Vector2Int centre) =>
        outstanding.TryGetValue((service, centre), out var n) ? n : 0;

    /// <summary>
    /// Travel-cost estimate between two tiles: the longer axis distance plus half the shorter.
    /// </summary>
    private static int OctileCost(Vector2Int a, Vector2Int b)
    {
        int dx = Mathf.Abs(a.x - b.x), dy = Mathf.Abs(a.y - b.y);
        // Shifting by one halves the shorter axis rounding down: a to b of (3, 5) gives 5 + 1 = 6.
        return dx < dy ? dy + (dx >> 1) : dx + (dy >> 1);
    }

    /// <summary>
    /// Finds every 3x3 service building and a road tile two to four tiles out from its centre.
    /// A service building with no such road contributes no station at all.
    /// </summary>
    private List<Station> FindStations(byte buildingByte)
    {
        const int N = 128;
        var visited = new bool[N, N];
        var stations = new List<Station>();

        for (int y = 0; y < N; y++)
        for (int x = 0; x < N; x++)
        {
            // Only the top-left tile of a building that the row-major scan meets first starts a
            // station; the 3x3 block marked visited keeps its other tiles from starting another.
            if (visited[x, y] || xbld.bytes[x, y] != buildingByte)
                continue;

            // Flood out the rest of the 3x3 block, which fills x..x+2, y..y+2.
            for (int dy = 0; dy < 3; dy++)
            for (int dx = 0; dx < 3; dx++)
                if (x + dx < N && y + dy < N)
                    visited[x + dx, y + dy] = true;

            // The centre is one tile in from the top-left tile found, which assumes the block runs
            // right and down from it.
            var centre = new Vector2Int(x + 1, y + 1);
            if (TryFindStationRoad(centre, out var road))
                stations.Add(new Station { centre = centre, road = road });
        }
        return stations;
    }

    private bool TryFindStationRoad(Vector2Int centre, out Vector2Int road)
    {
        var network = traffic.Network;

        // At each distance the four sides are tried in turn, starting at a side picked by the
        // centre's position: north, east, south, west.
        int rotation = (centre.x + centre.y) & 3;
        for (int ring = 2; ring <= 4; ring++)
        for (int step = 0; step < 4; step++)
        {
            int ox = rotation switch { 1 => ring, 3 => -ring, _ => 0 };
            int oy = rotation switch { 0 => -ring, 2 => ring, _ => 0 };
            int x = centre.x + ox;
            int y = centre.y + oy;

            if (x >= 0 && y >= 0 && x < 128 && y < 128 &&
                IsOriginalRoadTile(xbld.bytes[x, y]) && network.ExitMask(x, y) != 0)
            {
                road = new Vector2Int(x, y);
                return true;
            }

            // After trying one side the next one clockwise is tried; four steps cover all sides at
            // this distance before moving one ring further out.
            rotation = (rotation + 1) & 3;
        }

        road = default;
        return false;
    }

    /// <summary>
    /// Whether a tile byte is one of the road tiles.
    /// </summary>
    private static bool IsOriginalRoadTile(byte b) =>
        (b >= 29 && b <= 43) || (b >= 63 && b <= 70) || (b >= 81 && b <= 89);

    private Vector2Int WorldToGrid(Vector3 world)
    {
        var local = cityRoot.InverseTransformPoint(world);
        return new Vector2Int(
            Mathf.Clamp(Mathf.FloorToInt(local.z), 0, 127),
            Mathf.Clamp(Mathf.FloorToInt(local.x), 0, 127));
    }

    // --- Save chunks ---

    /// <summary>
    /// Writes an empty four-byte chunk per fire, police and hospital station, tagged FSTN, PSTN
    /// and HSTN, in block order.
    /// </summary>
    public static void SaveChunks(List<VRopter.Menus.WorldSave.Chunk> chunks)
    {
        var instance = Instance;
        if (instance == null || instance.xbld == null) return;
        instance.WriteStations(chunks, Fire, "FSTN");
        instance.WriteStations(chunks, Police, "PSTN");
        instance.WriteStations(chunks, Hospital, "HSTN");
    }

    private void WriteStations(List<VRopter.Menus.WorldSave.Chunk> chunks, byte building, string tag)
    {
        var stations = FindStations(building);
        // Only the number of stations is written: one zero-filled four-byte chunk each.
        for (int i = 0; i < stations.Count; i++)
            VRopter.Menus.WorldSave.Add(chunks, tag, new byte[4]);
    }

    // --- Types -----------------------------------------------------

    private struct Spiral
    {
        int dir, count, len;
        readonly int limit;

        public Spiral(int radius) { dir = count = 0; len = 1; limit = radius * 2; }

        public bool Next(ref int x, ref int y)
        {
            while (true)
            {
                // Once the next leg would be longer than twice the radius the spiral is finished;
                // the walk on the current leg is not checked again, so the last leg can still run
                // to its end.
                if (limit < len)
                    return false;

                if (len <= count)
                {
                    dir = (dir + 1) & 3;
                    // The spiral steps 1,1,2,2,3,3... tiles per leg, growing after every second
                    // turn, so it visits each ring around the start in order; a radius of 4 stops
                    // once a leg would exceed 8 tiles.
                    count = 0;
                    if (dir == 0 || dir == 2) len++;
                }
                switch (dir)
                {
                    case 0: y--; break;
                    case 1: x++; break;
                    case 2: y++; break;
                    default: x--; break;
                }
                count++;
                // Steps that land off the 128x128 grid are walked through without being returned,
                // so callers only see in-grid tiles, but the start tile itself is never checked
                // here.
                if (x >= 0 && y >= 0 && x < 128 && y < 128)
                    return true;
            }
        }
    }

    private struct Candidate
    {
        public int cost;
        public int order;
        public Station station;
        public Unit unit;           // non-null when the candidate is a unit returning rather than a station
    }

    private class Unit
    {
        public TrafficCar car;
        public byte service;
        public string siren;
        public Color color;
        public Vector2Int home;
        public Vector2Int scene;
        public Vector2Int station;          // the site this unit's number is booked against
        public GameObject pylon;
        public Phase phase;
        public bool chase;
        public TrafficCar target;    // the fleeing car a police unit is working on
        public float timer;
        public float recheck;
        public float age;
        public float tick;                  // the traffic engine's tick accumulator
        public float idle;                  // seconds stopped at the scene, doing nothing
        public int crewSignature;           // hash of the crew's tiles at the last check
        public bool crewDeployed;           // crew was committed to man the scene at some point
        public readonly List<Person> crew = new();
        public readonly FireTruckSpray spray = new();
    }

    private struct Station
    {
        public Vector2Int centre;
        public Vector2Int road;
    }
}
