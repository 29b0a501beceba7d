// Stand-in for UnityEngine.SceneManagement.Scene: a loaded scene, known by its name.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name, int buildIndex)
        {
            this.name = name;
            this.buildIndex = buildIndex;
        }

        public string name { get; }

        public int buildIndex { get; }

        public bool isLoaded => name != null;

        public bool IsValid() => name != null;

        /// <summary>
        /// Scenes are equal by name and build index here, where Unity compares scene handles.
        /// </summary>
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.name == rhs.name && lhs.buildIndex == rhs.buildIndex;

        public static bool operator !=(Scene lhs, Scene rhs) => !(lhs == rhs);

        public override bool Equals(object other) => other is Scene scene && scene == this;

        public override int GetHashCode() => (name ?? "").GetHashCode() ^ buildIndex;
    }
}
