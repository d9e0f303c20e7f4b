/*
 * Builds and updates a cockpit dashboard overlay. Build lays out the dashboard art and four flap
 * pages under the given parent, then adds water lamps, tear gas canister icons, press-and-hold
 * action areas and a hidden megaphone menu. Refresh must only run after Build; it shows or hides
 * each flap by the session's equipment bits and rewrites gauge sprites only when their counts
 * change. Pressing an action area marks its input action held until release, and picking a
 * megaphone order broadcasts that order's index through the active helicopter's tools.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRopter.HelicopterControls;
using VRopter.World;

namespace VRopter.UI
{
	/// <summary>
	/// The dashboard, four flap pages toggled by equipment bits, water dispenser lamps and
	/// tear gas canister counter.
	/// </summary>
	public class FlapPanel
	{
		public const int Width = 146;
		public const int Height = 292;
		private const int Left = 348 + 146;

		/// <summary>
		/// Flap i is visible when the equipment mask shares a bit with entry i, so the first flap
		/// answers to either of two bits.
		/// </summary>
		static readonly int[] FlapMasks = { 1 | 16, 2, 4, 8 };
		/// <summary>
		/// Each entry's index is what Broadcast receives, and the menu labels them F6 to F10.
		/// </summary>
		static readonly string[] Messages = { "Report Traffic", "Stop Criminal", "Evacuate", "Disperse", "Greet" };

		private readonly Image[] flaps = new Image[4];
		private readonly Sprite[] waterFrames = new Sprite[3];
		private readonly Image[] waterLamps = new Image[11];
		private readonly Image[] canisters = new Image[10];
		private Sprite canisterFull, canisterEmpty;
		private RectTransform megaphoneMenu;

		public void Build(Transform parent)
		{
			HudUi.Page(OriginalArt.Load("dash1"), parent, 0, 0);
			HudUi.Page(OriginalArt.Load("dash2"), parent, 29 + 33, 0);
			HudUi.Page(OriginalArt.Load("dash3"), parent, 29 + 7, 29 + 33);

			// Flap pages hang from x=8 under the dashboard, 66 apart.
			for (int i = 0; i < flaps.Length; i++)
				flaps[i] = HudUi.Page(OriginalArt.Load("flap" + i), parent, 8, 24 + 66 * i);

			// watergge.png (5x10 per frame): a horizontal counter for 0.."water capacity".
			ArtPage water = OriginalArt.Load("watergge");
			// RefreshGauges uses frame 0 for lamps below the level, frame 1 for the lamp at the
			// level and frame 2 for lamps above it; every lamp starts on frame 2.
			for (int i = 0; i < 3; i++) waterFrames[i] = water.Sprite(i * 5, 0, 5, 10);
			for (int i = 0; i < waterLamps.Length; i++)
				waterLamps[i] = HudUi.Image("Water" + i, flaps[0].transform, waterFrames[2],
					16 + 5 * i, 43, 5, 10);

			ArtPage flapButton = OriginalArt.Load("flapbtn1");
			canisterFull = flapButton.Sprite(34, 0, 4, 4);
			canisterEmpty = flapButton.Sprite(34, 4, 4, 4);
			// The canisters sit in two rows of five, 12 apart across and 13 down, so canister 7
			// lands at (42, 25).
			for (int i = 0; i < canisters.Length; i++)
				canisters[i] = HudUi.Image("Canister" + i, flaps[3].transform, canisterFull,
					18 + 12 * (i % 5), 12 + 13 * (i / 5), 4, 4);

			Transform waterFlap = flaps[0].transform;
			Hold(waterFlap, 102, 10, 17, 14, (int)OriginalInput.Action.BucketStow);
			Hold(waterFlap, 102, 24, 17, 15, (int)OriginalInput.Action.BucketRelease);
			Hold(waterFlap, 77, 4, 21, 22, (int)OriginalInput.Action.BucketLeak);
			Hold(waterFlap, 10, 14, 22, 22, (int)OriginalInput.Action.WaterCannon);
			Transform harnessFlap = flaps[2].transform;
			Hold(harnessFlap, 80, 10, 19, 15, (int)OriginalInput.Action.HarnessStow);
			Hold(harnessFlap, 80, 25, 19, 16, (int)OriginalInput.Action.HarnessRelease);
			Transform weaponFlap = flaps[3].transform;
			Hold(weaponFlap, 77, 9, 25, 31, (int)OriginalInput.Action.Fire);

			// The megaphone is a five-order menu rather than a single message button.
			HudUi.Area("Megaphone", flaps[1].transform, 77, 9, 25, 31).down = delegate
			{
				megaphoneMenu.gameObject.SetActive(!megaphoneMenu.gameObject.activeSelf);
			};
			BuildMegaphoneMenu(parent);
		}

		private static void Hold(Transform flap, float x, float y, float w, float h, int action)
		{
			PointerArea area = HudUi.Area("Action" + action, flap, x, y, w, h);
			area.down = delegate (Vector2 p, PointerEventData.InputButton b) { OriginalInput.SetHeld(action, true); };
			area.up = delegate (Vector2 p, PointerEventData.InputButton b) { OriginalInput.SetHeld(action, false); };
		}

		private void BuildMegaphoneMenu(Transform parent)
		{
			megaphoneMenu = HudUi.Node("MegaphoneMenu", parent, -112, 94, 110, 74);
			HudUi.Rect("Back", megaphoneMenu, new Color(0, 0, 0, 0.75f), 0, 0, 110, 74);
			for (int i = 0; i < Messages.Length; i++)
			{
				// Copied so each delegate keeps its own index rather than the loop variable shared
				// by all iterations.
				int message = i;
				HudUi.Text("Msg" + i, megaphoneMenu, 4, 2 + 14 * i, 104, 14, 11,
					Color.white, TextAlignmentOptions.Left).text
					= string.Format("F{0} {1}", 6 + i, Messages[i]);
				HudUi.Area("MsgHit" + i, megaphoneMenu, 0, 2 + 14 * i, 110, 14).down = delegate
				{
					HelicopterFleet fleet = HelicopterFleet.Instance;
					// With no active helicopter or no tools the order is dropped, but the menu
					// still closes.
					if (fleet != null && fleet.Active != null && fleet.Active.Tools != null)
						fleet.Active.Tools.Broadcast(message);
					megaphoneMenu.gameObject.SetActive(false);
				};
			}
			megaphoneMenu.gameObject.SetActive(false);
		}

		public void Refresh(HudContext context)
		{
			// -1 has every bit set, so all four flaps show.
			int mask = HudSettings.ShowAllFlaps ? -1 : Menus.Session.Equipment;
			for (int i = 0; i < flaps.Length; i++)
			{
				bool visible = (mask & FlapMasks[i]) != 0;
				if (flaps[i].gameObject.activeSelf != visible) flaps[i].gameObject.SetActive(visible);
			}
			RefreshGauges(context.heli);
		}

		/// <summary>
		/// -1 never equals a computed count, so the first Refresh always writes every sprite.
		/// </summary>
		private int shownWater = -1, shownRounds = -1;
		private void RefreshGauges(HelicopterControl heli)
		{
			int lit = 0;
			if (heli != null && heli.Tools != null && heli.type != null && heli.type.maxLoad > 0)
				lit = heli.Tools.waterLoad * 11 / heli.type.maxLoad;
			if (lit != shownWater)
			{
				shownWater = lit;
				for (int i = 0; i < waterLamps.Length; i++)
					waterLamps[i].sprite = waterFrames[i < lit ? 0 : i == lit ? 1 : 2];
			}

			int fired = Mathf.Clamp(Menus.Session.TearGasRounds, 0, 10);
			if (fired != shownRounds)
			{
				shownRounds = fired;
				// With TearGasRounds at 3, full is 7: slots 0–6 get canisterEmpty and slots 7–9
				// get canisterFull.
				int full = 10 - fired;
				for (int i = 0; i < canisters.Length; i++)
					canisters[i].sprite = i < full ? canisterEmpty : canisterFull;
			}
		}
	}
}
