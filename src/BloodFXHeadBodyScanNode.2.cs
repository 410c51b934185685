/*
 * Keeps a head's scan header in step with the name of the player whose slot its tag carries. It
 * polls each frame and rewrites the header only when that name changes.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // Puts the victim's name into the head's scan node header once it is known.
    internal sealed class BloodFXHeadBodyScanNode : MonoBehaviour
    {
        private static readonly Func<PlayerControllerB, string> UsernameOf = (player) => player.playerUsername;

        private BloodFXHeadBody _head;
        private ScanNodeProperties _properties;
        private string _appliedName;

        private void Awake()
        {
            // Looked up once; a node without these components stays idle.
            _head = GetComponentInParent<BloodFXHeadBody>();
            _properties = GetComponent<ScanNodeProperties>();
        }

        private void Update()
        {
            if (_head == null || _properties == null || !_head.HasTag)
            {
                return;
            }
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }

            // If the name later becomes null, the header falls back to "Head".
            string name = BloodFXHeadBodyScan.NameAt(_head.Tag.Slot, round.allPlayerScripts, UsernameOf);
            if (!BloodFXHeadBodyScan.NeedsRefresh(_appliedName, name))
            {
                return;
            }
            _appliedName = name;
            _properties.headerText = BloodFXHeadBodyScan.Header(name);
        }
    }
}
