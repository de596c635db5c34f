/*
 * Each frame runs Handbacks, then Tick and Custody at most once per LedgerPoll (0.2 s) of unscaled
 * time.
 */
using UnityEngine;
using BepInEx;

namespace CyriBex.Inventory
{
    public class ShareTicker : MonoBehaviour
    {
        private float _next;
        private void Update()
        {
            ChestShare.Handbacks();
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + (float)ChestShareRules.LedgerPoll;
            ChestShare.Tick();
            ChestShare.Custody();
        }
    }
}
