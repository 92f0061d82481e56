// Stand-in for the outside script PimDeWitte.UnityMainThreadDispatcher, written from its callers:
// other threads enqueue actions, which run on the main thread in its Update.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PimDeWitte.UnityMainThreadDispatcher
{
    public class UnityMainThreadDispatcher : MonoBehaviour
    {
        private static UnityMainThreadDispatcher instance;
        private readonly Queue<Action> actions = new();

        public static UnityMainThreadDispatcher Instance() => instance;

        public void Enqueue(Action action)
        {
            lock (actions) actions.Enqueue(action);
        }

        private void Awake()
        {
            instance = this;
        }

        private void Update()
        {
            while (true)
            {
                Action action;
                lock (actions)
                {
                    if (actions.Count == 0) return;
                    action = actions.Dequeue();
                }
                action();
            }
        }
    }
}
