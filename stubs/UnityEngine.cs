// Stand-in for Unity's UnityEngine assembly: only the base class that the plug-in and the game's
// classes derive from. A real install uses the game's own UnityEngine.dll.
namespace UnityEngine;

public class MonoBehaviour
{
}
