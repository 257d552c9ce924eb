// Stand-in for the modding API (RumbleModdingAPI): the native button template, which the Gym stand-in sets.
using UnityEngine;

namespace RumbleModdingAPI
{
    public class RMAPI
    {
        public class Create
        {
            public static GameObject newButtonGameObject;
        }
    }
}
