using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VRopter.UI
{
	/// <summary>
	/// Top-left stack of up to three lines of recent incidents, giving a
	/// glanceable feed without opening the town report.
	/// </summary>
	public class HudTicker
	{
		public const int MaxLines = 3;
		const float Lifetime = 5f;
		static readonly string[] lines = new string[MaxLines];
		static int count;
		static float clock;
		static bool dirty;

		readonly TextMeshProUGUI[] texts = new TextMeshProUGUI[MaxLines];
		RectTransform group;

		/// <summary>Pushes a line; the oldest drops off if the feed is full.</summary>
		public static void Add(string line)
		{
			if (string.IsNullOrEmpty(line)) return;
			// The lifetime clock restarts only when the feed starts or when a full feed shifts.
			// Adding a second or third line keeps the running clock, so the oldest line still
			// expires on time.
			if (count == 0) { lines[0] = line; count = 1; clock = 0; }
			else if (count < MaxLines) lines[count++] = line;
			else
			{
				for (int i = 1; i < MaxLines; i++) lines[i - 1] = lines[i];
				lines[MaxLines - 1] = line;
				clock = 0;
			}
			dirty = true;
		}

		public static void Clear()
		{
			// Only count governs what shows; old strings stay in the array but are never
			// displayed.
			count = 0;
			dirty = true;
		}

		public void Build(Transform canvas)
		{
			Clear();
			GameObject node = new GameObject("Ticker", typeof(RectTransform));
			node.layer = canvas.gameObject.layer;
			group = (RectTransform)node.transform;
			group.SetParent(canvas, false);
			group.anchorMin = group.anchorMax = group.pivot = new Vector2(0, 1);
			group.anchoredPosition = Vector2.zero;
			group.sizeDelta = new Vector2(640, 100);
			for (int i = 0; i < MaxLines; i++)
			{
				texts[i] = HudUi.Text("Line" + i, group, 20, 20 + 20 * i, 600, 20, 16,
					Color.white, TextAlignmentOptions.TopLeft);
				texts[i].outlineWidth = .25f;
				texts[i].outlineColor = new Color32(0, 0, 0, 220);
			}
			ApplyScale();
			// HudSettings holds this handler, so Destroy must remove it or the static event keeps
			// this instance alive.
			HudSettings.Changed += ApplyScale;
		}

		public void Destroy()
		{
			HudSettings.Changed -= ApplyScale;
		}

		private void ApplyScale()
		{
			float s = HudSettings.PageScale;
			group.localScale = new Vector3(s, s, 1);
		}

		public void Refresh()
		{
			if (count > 0)
			{
				clock += Time.unscaledDeltaTime;
				// One line expires per Lifetime, oldest first. A full feed of three lines empties
				// after about 15 seconds with no new input.
				if (clock > Lifetime)
				{
					// Drop the oldest line (shift up) — like a tape rolling off.
					for (int i = 1; i < count; i++) lines[i - 1] = lines[i];
					count--;
					clock = 0;
					dirty = true;
				}
			}
			// The labels are rewritten only after a change, not every frame.
			if (!dirty) return;
			dirty = false;
			for (int i = 0; i < MaxLines; i++)
				texts[i].text = i < count ? lines[i] : "";
		}
	}
}
