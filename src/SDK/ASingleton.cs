/*
 * Gives each subclass type one static Instance, set by the first object to wake. A later object
 * destroys its GameObject before AwakeSpecific runs.
 */
using UnityEngine;

namespace Quarevo.SDK.Utilities
{
    /// <summary>
    /// One instance per type: a second one destroys itself in Awake.
    /// </summary>
    public abstract class ASingleton<T> : MonoBehaviour where T : ASingleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void AwakeSpecific()
        {
        }

        protected virtual void OnDestroySpecific()
        {
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = (T)this;
            AwakeSpecific();
        }

        private void OnDestroy()
        {
            // A duplicate destroyed from Awake also gets OnDestroy, and it must not clear the live
            // instance.
            if (Instance != this)
            {
                return;
            }
            Instance = null;
            OnDestroySpecific();
        }
    }
}
