// Stand-in for Unity's Animator: only named bool parameters (Unity is not available here).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public bool GetBool(string name)
        {
            return bools.TryGetValue(name, out bool v) && v;
        }

        public void SetBool(string name, bool value)
        {
            bools[name] = value;
        }
    }
}
