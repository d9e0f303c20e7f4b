/*
 * Keeps two static sets of enabled trees. Each enable adds the tree to All and to Pending, and
 * each disable removes it from both.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRopter2K.MAX
{
    public class PlacedTree : MonoBehaviour
    {
        public static readonly HashSet<PlacedTree> All = new HashSet<PlacedTree>();

        public static readonly HashSet<PlacedTree> Pending = new HashSet<PlacedTree>();

        private void OnEnable()
        {
            All.Add(this);
            Pending.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
            Pending.Remove(this);
        }
    }
}
