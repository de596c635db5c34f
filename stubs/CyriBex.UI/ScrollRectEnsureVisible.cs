// Stands in for the game's ScrollRectEnsureVisible (global namespace), the component an inventory
// grid keeps to scroll its selected cell into view; the plug-in only holds and swaps it.
using UnityEngine;

public class ScrollRectEnsureVisible : MonoBehaviour { }
