/*
 * Runs actions handed in from any thread on Unity's main thread: callers enqueue into CallQueue,
 * and each Update drains the concurrent queue in order, skipping null entries.
 */
using UnityEngine;
using System;
using System.Collections.Concurrent;

namespace UR {
    public class MainThreadManager : MonoBehaviour
    {
        public static MainThreadManager Instance;
        public ConcurrentQueue<Action> CallQueue { get { return callQueue; } }
        private ConcurrentQueue<Action> callQueue = new ConcurrentQueue<Action>();

        public MainThreadManager()
        {
            Instance = this;
        }

        public void Update()
        {
            if (callQueue.Count > 0)
            {
                Action act;
                // Loops until the queue is empty, so actions enqueued during the drain also run
                // this frame.
                while (callQueue.TryDequeue(out act))
                {
                    if (act != null)
                        act();
                }
            }
        }
    }
}
