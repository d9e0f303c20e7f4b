using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VRopter.UI
{
	/// <summary>
	/// A single-message strip just above the overview. Shows the current message for a few
	/// seconds, then the next queued one.
	/// </summary>
	public class HudMessages
	{
		/// <summary>
		/// Statics are shared by every HudMessages instance. Show and Enqueue work before Build,
		/// but only one strip should render them.
		/// </summary>
		const float Duration = 4;
		const float FadeTime = .5f;
		static string pending;
		static float timer;
		static readonly Queue<string> queued = new Queue<string>();
		TextMeshProUGUI text;

		/// <summary>Sets the pending message and shows it right away, replacing the current one.</summary>
		public static void Show(string message)
		{
			// Show leaves the queue untouched, so queued messages still follow this one.
			pending = message;
			timer = Duration;
		}

		/// <summary>
		/// Queues a message to display after the current one finishes. If the pipeline is idle,
		/// shows immediately. Use this for sequential notifications so they don't overlap.
		/// </summary>
		public static void Enqueue(string message)
		{
			// Idle means the timer has run out and nothing is waiting. Otherwise the message waits
			// its turn behind the queue.
			if (timer <= 0 && queued.Count == 0) { Show(message); return; }
			queued.Enqueue(message);
		}

		public void Build(Transform canvas)
		{
			// Reset the static state so messages left from an earlier build are not shown.
			queued.Clear();
			timer = 0;
			GameObject node = new GameObject("Messages", typeof(RectTransform));
			node.layer = canvas.gameObject.layer;
			RectTransform rt = (RectTransform)node.transform;
			rt.SetParent(canvas, false);
			rt.anchorMin = new Vector2(.1f, .75f);
			rt.anchorMax = new Vector2(.9f, .85f);
			rt.offsetMin = rt.offsetMax = Vector2.zero;

			text = node.AddComponent<TextMeshProUGUI>();
			text.fontSize = 34;
			text.fontStyle = FontStyles.Bold;
			text.alignment = TextAlignmentOptions.Center;
			text.textWrappingMode = TextWrappingModes.Normal;
			text.raycastTarget = false;
			text.color = Color.white;
			text.outlineWidth = .2f;
			text.outlineColor = new Color32(0, 0, 0, 200);
			text.text = "";
		}

		public void Refresh()
		{
			timer -= Time.unscaledDeltaTime;
			// The next queued message starts on the frame the current one expires, so there is no
			// gap.
			if (timer <= 0 && queued.Count > 0) Show(queued.Dequeue());

			if (timer <= 0)
			{
				if (text.text.Length > 0) text.text = "";
				return;
			}

			if (text.text != pending) text.text = pending;

			// Fade out over the last half-second so a message doesn't clear instantly.
			Color c = text.color;
			// For example, 0.25 s left gives alpha 0.5. Above 0.5 s the alpha stays at 1.
			c.a = Mathf.Clamp01(timer / FadeTime);
			text.color = c;
		}
	}
}
