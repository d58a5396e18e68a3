// Stand-in for one class of another card plug-in: the effect whose SetFont the director skips. Its
// SetFont changes the card's font, and is not inlined so that a patch takes hold.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CardsPlusPlugin.Cards.Cyberpunk
{
    public sealed class CyberCardEffect : MonoBehaviour
    {
        public string font = "default";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFont() { font = "cyberpunk"; }
    }
}
