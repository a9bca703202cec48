/*
 * Empty Unity component with no behaviour, usable as a marker on objects.
 */
using UnityEngine;

namespace PeldeBex.TeamStash
{
    internal sealed class StashViewMarker : MonoBehaviour { }
}
