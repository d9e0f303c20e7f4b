using UnityEngine;

namespace VRopter.People
{
    // The voice clips of people, by voice event: chat lines, shouts, footsteps and songs. Spoken
    // events have clips in the language folder of the sound folder, english/pv_EE_NN.wav for clip
    // NN of event EE (as the megaphone's english/mg_MM_NN.wav); the footsteps and the song are
    // one loop each in the sound folder itself.
    public static class PeopleVoices
    {
        // Footsteps and the Elvis song loop; every other event plays once.
        public static bool IsLooping(int voiceEvent)
            => voiceEvent == PeopleRules.Heels || voiceEvent == PeopleRules.Boots
            || voiceEvent == PeopleRules.Shoes || voiceEvent == PeopleRules.ElvisSong;

        // The spoken events and their clip counts: the chat lines 1 to 4, 6, 7, 10, 11 and 18; 5 a
        // call for help, 8 walking into a wall, 9 a fright, 12 a moan, 13 a scream, 14 a riot
        // shout, 15 thanks, 16 a cough, 29 dying, 32 falling, 39 a kiss, 42 a stumble, 57 a
        // throw and 60 leaving the helicopter.
        static readonly (int voiceEvent, int clips)[] Spoken =
        {
            (1, 2), (2, 2), (3, 2), (4, 2), (5, 3), (6, 2), (7, 2), (8, 2), (9, 3), (10, 2), (11, 2), (12, 2),
            (13, 2), (14, 3), (15, 2), (16, 2), (18, 2), (29, 2), (32, 2), (39, 1), (42, 2), (57, 2), (60, 2),
        };

        // One of the event's clips, picked at random; null when the event has none.
        public static AudioClip Pick(int voiceEvent, PeopleRandom rng)
        {
            switch (voiceEvent)
            {
                case PeopleRules.Heels: return AudioPlayer.GetClip("heels.wav");
                case PeopleRules.Boots: return AudioPlayer.GetClip("boots.wav");
                case PeopleRules.Shoes: return AudioPlayer.GetClip("shoes.wav");
                case PeopleRules.ElvisSong: return AudioPlayer.GetClip("elvis.wav");
            }
            foreach (var (spoken, clips) in Spoken)
                if (spoken == voiceEvent)
                    return AudioPlayer.GetClip($"english/pv_{voiceEvent:00}_{rng.Next(clips) + 1:00}.wav");
            return null;
        }
    }
}
