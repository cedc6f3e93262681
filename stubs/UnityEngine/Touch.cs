// Stand-in for the Unity engine (not a rebuild): Touch
namespace UnityEngine
{
    public struct Touch
    {
        public int fingerId, tapCount;
        public Vector2 position, deltaPosition;
        public float deltaTime;
        public TouchPhase phase;
    }
}
