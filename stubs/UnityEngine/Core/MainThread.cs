// Stand-in for the Unity engine (not the engine): the main thread's SynchronizationContext, so async continuations run between Update and LateUpdate as in the engine.
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine.StandIn
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback call, object state)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state) => d(state);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs what was posted before this call; what those post in turn waits for the next frame.</summary>
        internal void Drain()
        {
            for (int n = m_Queue.Count; n > 0 && m_Queue.TryDequeue(out var item); n--)
            {
                try { item.call(item.state); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }
    }

    public static partial class Engine
    {
        private static readonly MainThreadContext s_Context = new MainThreadContext();

        /// <summary>Makes the calling thread the main thread and runs what async code posted to it.</summary>
        private static void DrainMainThread()
        {
            if (SynchronizationContext.Current != s_Context) SynchronizationContext.SetSynchronizationContext(s_Context);
            s_Context.Drain();
        }
    }
}
