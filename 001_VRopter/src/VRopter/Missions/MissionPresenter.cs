using System.Collections.Generic;
using UnityEngine;
using VRopter.UI;

namespace VRopter.Missions {
/// <summary>What the missions tell the player: the status line and the dispatcher's voice.</summary>
public static class MissionPresenter {
	/// <summary>Voice ids from 512 up are the dispatcher's lines, english/dis000.wav onward.</summary>
	const int VoiceBase = 512;

	sealed class Voice { public int id; public float wait; }
	static readonly Queue<Voice> voices = new Queue<Voice>();
	/// <summary>Seconds the line now playing still runs.</summary>
	static float speaking;

	/// <summary>Shows a string of the bank on the status line; an id the bank lacks shows nothing.</summary>
	public static void Status(int stringId) {
		string text = GameStrings.Get(stringId, "");
		if (text.Length > 0) HudMessages.Show(text);
	}

	/// <summary>
	/// Tells the player a line of the missions: on the ticker and in the log, and on the status
	/// line too when it matters (an event opened or ended).
	/// </summary>
	public static void Tell(string line, bool status) {
		HudTicker.Add(line);
		Debug.Log("Missions: " + line);
		if (status) HudMessages.Enqueue(line);
	}

	/// <summary>
	/// Queues a voice line to start delayMs after the one before it has finished, so lines never
	/// talk over each other.
	/// </summary>
	public static void QueueVoice(int id, int delayMs) {
		if (id < VoiceBase) return;
		voices.Enqueue(new Voice { id = id, wait = delayMs / 1000f });
	}

	public static void Reset() { voices.Clear(); speaking = 0f; }

	internal static void Tick(float dt) {
		if (speaking > 0f) { speaking -= dt; return; }
		if (voices.Count == 0) return;
		var next = voices.Peek();
		next.wait -= dt;
		if (next.wait > 0f) return;
		voices.Dequeue();
		string file = $"english/dis{next.id - VoiceBase:000}.wav";
		var clip = AudioPlayer.GetClip(file);
		AudioPlayer.Play2D(file);
		speaking = clip != null ? clip.length : 0f;
	}
}
}
