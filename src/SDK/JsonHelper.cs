using System;
using UnityEngine;

namespace Quarevo.SDK
{
    /// <summary>
    /// JsonUtility takes no top-level array, so arrays go through a wrapper object.
    /// </summary>
    public static class JsonHelper
    {
        [Serializable]
        private class Wrapper<T>
        {
            public T[] Items;
        }

        public static string ToJson<T>(T[] array, bool prettyPrint)
        {
            return JsonUtility.ToJson(new Wrapper<T> { Items = array }, prettyPrint);
        }

        public static T[] FromJson<T>(string json)
        {
            return JsonUtility.FromJson<Wrapper<T>>(json)?.Items;
        }
    }
}
