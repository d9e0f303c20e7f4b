using UnityEngine;

namespace VRopter.People
{
    // The voice clips of people, by voice event: chat lines, shouts, footsteps and songs.
    public static class PeopleVoices
    {
        // Footsteps and the Elvis song loop; every other event plays once.
        public static bool IsLooping(int voiceEvent)
            => voiceEvent == PeopleRules.Heels || voiceEvent == PeopleRules.Boots
            || voiceEvent == PeopleRules.Shoes || voiceEvent == PeopleRules.ElvisSong;

        // One of the event's clips, picked at random; null when the event has none.
        public static AudioClip Pick(int voiceEvent, PeopleRandom rng)
        {
            // TODO(people): the people's voice clips from the game's sound folder, by event.
            return null;
        }
    }
}
