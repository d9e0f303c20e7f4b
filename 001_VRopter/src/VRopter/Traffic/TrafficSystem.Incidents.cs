using System.Collections.Generic;
using UnityEngine;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.World;

namespace VRopter.Traffic
{
	// The trouble on the roads: speeders, criminals on the run and the police chase, burning and
	// rolled cars, jams a mission holds, what a car does when something touches it (fire, water,
	// a missile, falling wreckage, the megaphone), and the cars of a saved game. A mission makes
	// its own trouble by setting a car's fields (speeder, jammed, burning) and its eventId.
	public partial class TrafficSystem
	{
		// A car's height in sim units, as things touching it see it.
		const float CarHeight = 8f;
		// While fewer than MaxSpeeders are about, one tick in SpeederOdds makes a commuter a
		// speeder; while no criminal is about, one in CriminalOdds of the cars coming into the
		// band from outside it is a criminal. A speeder drives SpeederFactor faster. Halted, with
		// no police car near, a speeder or a criminal drives on after ReleaseSeconds.
		const int SpeederOdds = 1200, MaxSpeeders = 1, CriminalOdds = 300;
		const float SpeederFactor = 1.3f, ReleaseSeconds = 40f;
		// A criminal within ChaseRadius tiles of a chasing police car flees for FleeSeconds at
		// FleeFactor its pace; a fleeing car the police comes within CatchDistance tiles of stops.
		const int ChaseRadius = 3;
		const float FleeSeconds = 20f, FleeFactor = 1.4f, CatchDistance = 0.8f;
		// An arrested criminal is taken away, once out of sight, after HoldSeconds.
		const float HoldSeconds = 10f;
		// A car burns BurnSeconds; each hit of water takes DouseSeconds off; smoke rises every
		// FlameSeconds.
		const float BurnSeconds = 60f, DouseSeconds = 1.5f, FlameSeconds = 0.5f;
		// The node flag of something burning, as the emitters and the helicopter know it.
		const int Torching = 4096;
		// Interaction modes: falling wreckage, the megaphone, fire, water, a missile, the train;
		// and the megaphone's "stop criminal".
		const int Wreckage = 0, Megaphone = 2, Incendiary = 3, Water = 4, Missile = 7, TrainHit = 10;
		const int StopCriminal = 1;
		// A car restored or just placed is not taken away for being outside the band this soon, in
		// seconds, while the camera finds its place.
		const float CullGrace = 1f;

		int speeders, criminals;

		// The car's own trouble for a frame; false when it has burnt out and gone.
		bool Incidents(TrafficCar car, float dt)
		{
			if (car.burning && !Burn(car, dt)) return false;
			if (car.kind == CarKind.Emergency)
			{
				if (car.doneSignal) Book(car);
				return true;
			}
			if (car.speeder) Speeding(car, dt);
			if (car.criminal) Running(car, dt);
			return true;
		}

		// How much faster than its own pace a car drives: a speeder, a criminal in flight.
		static float Pace(TrafficCar car) =>
			car.speeder && !car.speederReleased && !car.halted ? SpeederFactor : Fleeing(car) ? FleeFactor : 1f;

		static bool Fleeing(TrafficCar car) => car.criminal && (car.criminalState == 1 || car.criminalState == 2);

		static bool RunsJunctions(TrafficCar car) => Pace(car) > 1f;

		// Pulled over, by the police or otherwise; a criminal holds there.
		static void Halt(TrafficCar car, bool byPolice)
		{
			car.haltedByPolice |= byPolice;
			if (car.halted) return;
			car.halted = true;
			if (car.criminal && car.criminalState < 3) (car.criminalState, car.holdTimer) = (3, 0f);
			if (car.speeder || car.criminal)
				Debug.Log($"Traffic: the {(car.speeder ? "speeder" : "criminal")} at {car.MissionTile} is stopped");
		}

		// Now and then an ordinary car on the surface roads, the first from a random slot on,
		// turns speeder.
		void RollSpeeder()
		{
			if (!TrafficSettings.Speeders || speeders >= MaxSpeeders || Random.Range(0, SpeederOdds) != 0) return;
			for (int n = 0, i = Random.Range(0, cars.Count); n < cars.Count; n++, i = (i + 1) % cars.Count)
				if (cars[i].alive && cars[i].kind == CarKind.Commuter && !cars[i].Special && !cars[i].highway)
				{
					cars[i].speeder = true;
					Debug.Log($"Traffic: a speeder at {cars[i].MissionTile}");
					return;
				}
		}

		// A new car from outside the band, on the surface roads, is a criminal now and then.
		void RollCriminal(TrafficCar car)
		{
			if (car.highway || criminals > 0 || Random.Range(0, CriminalOdds) != 0) return;
			car.criminal = true;
			criminals++;
			MissionVehicles.Register(MissionVehicles.Criminal, car);
			Debug.Log($"Traffic: a criminal at {car.MissionTile}");
		}

		// A speeder let go, or left halted with no police near, drives on as an ordinary car and
		// goes once out of sight.
		void Speeding(TrafficCar car, float dt)
		{
			if (!car.speederReleased)
			{
				car.speederStill = car.halted ? car.speederStill + dt : 0f;
				if (car.speederStill > ReleaseSeconds && !PoliceNear(car, ChaseRadius)) car.speederReleased = true;
				return;
			}
			car.speeder = false;
			car.wasSpeeder = true;
			car.halted = car.haltedByPolice = false;
			car.despawnOffscreen = true;
			Debug.Log($"Traffic: the speeder at {car.MissionTile} drives on");
		}

		bool PoliceNear(TrafficCar car, int radius)
		{
			foreach (var unit in cars)
				if (unit.alive && unit.model == TrafficModels.PoliceCar && Ring(unit.MissionTile, car.MissionTile) <= radius)
					return true;
			return false;
		}

		// A criminal runs until its time is up (the shot that stops it). Stopped and left alone
		// with no police car near for ReleaseSeconds, it leaves; arrested, it is taken away a
		// while later; either goes once out of sight.
		void Running(TrafficCar car, float dt)
		{
			if (Fleeing(car))
			{
				if ((car.criminalTimer -= dt) <= 0f) Halt(car, false);
			}
			else if (car.criminalState == 3)
			{
				car.holdTimer = PoliceNear(car, ChaseRadius) ? 0f : car.holdTimer + dt;
				if (car.holdTimer < ReleaseSeconds) return;
				car.criminalState = 5;
				car.halted = car.haltedByPolice = false;
				car.despawnOffscreen = true;
				Debug.Log($"Traffic: the criminal at {car.MissionTile} gets away");
			}
			else if (car.criminalState == 6 && (car.holdTimer -= dt) <= 0f)
				car.despawnOffscreen = true;
		}

		// A unit's crew is done (SignalDone): the police book the car they stopped, a speeder to
		// drive on, a criminal under arrest.
		void Book(TrafficCar unit)
		{
			unit.doneSignal = false;
			var target = unit.haltSpeeder ?? FindFleeingTarget(unit.MissionTile, ChaseRadius);
			unit.haltSpeeder = null;
			if (unit.model != TrafficModels.PoliceCar || target == null || !target.alive) return;
			if (target.speeder) target.speederReleased = true;
			else if (target.criminal && target.criminalState < 6)
			{
				Halt(target, true);
				target.criminalState = 6;
				target.holdTimer = HoldSeconds;
				Debug.Log($"Traffic: the criminal at {target.MissionTile} is arrested");
			}
		}

		// Smoke rises from a burning car until it has burnt out and goes.
		bool Burn(TrafficCar car, float dt)
		{
			car.node.flags |= Torching;
			car.burnTimer += dt;
			if ((car.flameTimer -= dt) <= 0f)
			{
				car.flameTimer = FlameSeconds;
				car.flameCycle++;
				WorldFx.SpawnPuff(car.node.position + Vector3.up * CarHeight, Part.Smoke);
			}
			if (car.burnTimer < BurnSeconds) return true;
			Debug.Log($"Traffic: the car fire at {car.MissionTile} is out");
			Kill(car);
			return false;
		}

		void Ignite(TrafficCar car, int eventId)
		{
			if (car.kind == CarKind.Emergency || car.burning) return;
			car.burning = true;
			car.burnTimer = car.flameTimer = 0f;
			car.speed = 0f;
			if (eventId >= 0) car.eventId = eventId;
			Debug.Log($"Traffic: a car burning at {car.MissionTile}");
		}

		// What touches a car through its node: fire or burning wreckage sets it burning, a missile
		// or the train rolls it over burning, water puts a fire out bit by bit, and the megaphone's
		// "stop criminal" pulls a speeder or a criminal over.
		void Touched(TrafficCar car, SimNode source, int mode, int eventId, int param)
		{
			if (!car.alive || car.kind == CarKind.Emergency) return;
			switch (mode)
			{
				case Wreckage:
					if (source != null && (source.flags & Torching) != 0) Ignite(car, eventId);
					break;
				case Incendiary:
					Ignite(car, eventId);
					break;
				case Missile:
				case TrainHit:
				case Interaction.Destroyed:
					car.rolled = true;
					Ignite(car, eventId);
					break;
				case Water:
					if (car.burning) car.burnTimer += DouseSeconds;
					break;
				case Megaphone:
					if (param == StopCriminal && (car.speeder && !car.speederReleased || car.criminal && car.criminalState < 3))
						Halt(car, false);
					break;
			}
		}

		// A police unit on a chase closes in on the fleeing car near the spot it was sent to, or
		// near itself. A criminal the police comes within ChaseRadius of takes flight, about
		// turning first if the police is ahead of it; the car is stopped once the police is within
		// CatchDistance.
		public void PoliceChase(TrafficCar car, Vector2Int tile)
		{
			if (car == null) return;
			var quarry = FindFleeingTarget(tile, ChaseRadius) ?? FindFleeingTarget(car.MissionTile, ChaseRadius);
			if (quarry == null || quarry.halted) return;
			car.haltSpeeder = quarry;
			if (Ring(quarry.MissionTile, car.MissionTile) > ChaseRadius) return;
			if (quarry.criminal && quarry.criminalState == 0)
			{
				quarry.criminalState = 1;
				quarry.criminalTimer = FleeSeconds;
				Debug.Log($"Traffic: the criminal at {quarry.MissionTile} flees");
			}
			else if (quarry.criminal && quarry.criminalState == 1)
			{
				if (Vector2.Dot(car.position - quarry.position, quarry.forward) > 0f) quarry.TryReverse(Network);
				quarry.criminalState = 2;
			}
			if ((quarry.position - car.position).sqrMagnitude < CatchDistance * CatchDistance) PoliceStopOrder(quarry);
		}

		// The target stops at once and stays halted.
		public void PoliceStopOrder(TrafficCar target)
		{
			if (target != null) target.stopRequest = true;
		}

		// --- saved games ---

		const string ChunkTag = "AUTO";
		const int RecordSize = 72;

		// One chunk a commuter on the roads (little-endian): s16 tile x and y as files count tiles
		// (127 - t; a highway car's block), u8 heading out, u8 highway lane, u8 criminal state, u8
		// heading in, s32 flags @8 (highway, speeder, let go, was a speeder, criminal, burning,
		// rolled, jammed, halted, by the police, to go out of sight), s32 event @12, the position
		// @16 in the original's 16.16 axes, 16.16 speed, cruise, burn, jam, flight and halted
		// times @28..48, s16 paint band @52 and the model's name @54.
		public static void SaveChunks(List<WorldSave.Chunk> chunks)
		{
			var traffic = Instance;
			if (traffic == null || !traffic.ready) return;
			foreach (var car in traffic.cars)
				if (car.alive && car.kind == CarKind.Commuter && car.variant >= 0)
					WorldSave.Add(chunks, ChunkTag, traffic.Write(car));
		}

		byte[] Write(TrafficCar car)
		{
			var w = new ChunkWriter(RecordSize);
			w.Short(0, OriginalSpace.Tile(car.tile.x));
			w.Short(2, OriginalSpace.Tile(car.tile.y));
			w.Byte(4, car.dOut);
			w.Byte(5, car.lane);
			w.Byte(6, car.criminalState);
			w.Byte(7, car.dIn);
			w.Int(8, Bits(car.highway, car.speeder, car.speederReleased, car.wasSpeeder, car.criminal, car.burning,
				car.rolled, car.jammed, car.halted, car.haltedByPolice, car.despawnOffscreen));
			w.Int(12, car.eventId);
			var sim = new Vector3(car.position.y, car.height, car.position.x) * SimSpace.UnitsPerTile;
			OriginalSpace.FromSim(sim, out int x, out int y, out int z);
			w.Int(16, x);
			w.Int(20, y);
			w.Int(24, z);
			w.Fixed(28, car.speed);
			w.Fixed(32, car.cruise);
			w.Fixed(36, car.burnTimer);
			w.Fixed(40, car.jamTimer);
			w.Fixed(44, car.criminalTimer);
			w.Fixed(48, car.speederStill);
			var variant = models[car.variant];
			w.Short(52, variant.paint);
			w.Text(54, variant.name, RecordSize - 54);
			return w.Data;
		}

		static int Bits(params bool[] bits)
		{
			int flags = 0;
			for (int i = 0; i < bits.Length; i++)
				if (bits[i]) flags |= 1 << i;
			return flags;
		}

		// The saved commuters back on their lanes where they were, with their trouble.
		void Restore(List<byte[]> saved)
		{
			if (saved == null) return;
			foreach (var data in saved)
			{
				var car = Read(new ChunkReader(data));
				if (car == null) continue;
				Enlist(car);
				cars.Add(car);
				commuters++;
				if (car.criminal) MissionVehicles.Register(MissionVehicles.Criminal, car);
			}
		}

		TrafficCar Read(ChunkReader r)
		{
			int variant = models.Painted(r.Text(54, RecordSize - 54), r.Short(52));
			if (variant < 0) return null;
			var car = NewCar(CarKind.Commuter, variant, null);
			int flags = r.Int(8);
			bool Bit(int i) => (flags & (1 << i)) != 0;
			var tile = new Vector2Int(OriginalSpace.Tile(r.Short(0)), OriginalSpace.Tile(r.Short(2)));
			var sim = OriginalSpace.ToSim(r.Int(16), r.Int(20), r.Int(24));
			var at = new Vector2(sim.z, sim.x) / SimSpace.UnitsPerTile;
			// On its tile's lane from the way it came in to the way it leaves, where it was along it.
			int dOut = r.Byte(4) & 3, dIn = r.Byte(7) & 3;
			if (!(Bit(0) ? car.PlaceHighway(Network, tile, dOut, r.Byte(5) % TrafficNetwork.HighwayLanes.Length, dIn)
			             : car.PlaceSurface(Network, tile, dOut, dIn)))
				return null;
			car.SnapProgress(Network, at);
			(car.speeder, car.speederReleased, car.wasSpeeder, car.criminal, car.burning) = (Bit(1), Bit(2), Bit(3), Bit(4), Bit(5));
			(car.rolled, car.jammed, car.halted, car.haltedByPolice, car.despawnOffscreen) = (Bit(6), Bit(7), Bit(8), Bit(9), Bit(10));
			car.criminalState = r.Byte(6);
			car.eventId = r.Int(12);
			car.speed = r.Fixed(28);
			car.cruise = r.Fixed(32);
			car.fastCruise = car.cruise * FastFactor;
			car.burnTimer = r.Fixed(36);
			car.jamTimer = r.Fixed(40);
			car.criminalTimer = r.Fixed(44);
			car.speederStill = r.Fixed(48);
			return car;
		}
	}
}
