/*
 * Gathers the values the HUD reads each frame. Update stores the given controller and looks up the
 * scene's XBLD and XTER objects while either is missing. It then takes cash and points from the
 * active session, or else takes money from the loaded city and zeroes the points.
 */
using UnityEngine;
using VRopter.HelicopterControls;
using VRopter2K.SC2K;

namespace VRopter.UI
{
	/// <summary>Shared HUD state gathered from the active controller and the selected city.</summary>
	public sealed class HudContext
	{
		public HelicopterControl heli;
		public XBLD xbld;
		public XTER xter;
		public bool HasCash;
		public int Cash;
		public int Points, PointsNeeded;

		float findTimer;

		public void Update(HelicopterControl active)
		{
			heli = active;
			if (xbld == null || xter == null)
			{
				// Searches at most once per unscaled second until both objects are found.
				if ((findTimer -= Time.unscaledDeltaTime) <= 0)
				{
					findTimer = 1;
					xbld = Object.FindAnyObjectByType<XBLD>();
					xter = Object.FindAnyObjectByType<XTER>();
				}
			}

			if (Menus.Session.Active)
			{
				HasCash = true;
				Cash = Menus.Session.Cash;
				Points = Menus.Session.Score;
				PointsNeeded = Menus.Session.PointsNeeded;
				return;
			}

			City city = Cities.city;
			HasCash = city != null && city.misc != null;
			Cash = HasCash ? city.misc.money : 0;
			Points = 0; PointsNeeded = 0;
		}
	}
}
