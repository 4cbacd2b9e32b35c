// Stand-in for Unity's SceneManagement.Scene (engine stand-in; see README): only whether an object is in the scene.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid)
        {
            _valid = valid;
        }

        public bool IsValid() => _valid;
    }
}
