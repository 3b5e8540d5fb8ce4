// Stand-in for Unity's coroutine scheduler and yield instructions: a started routine runs to its first
// yield at once, then one step per frame (or when its wait ends), and stops with its behaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction : Il2CppSystem.Object
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    /// <summary>
    /// In Unity a Coroutine is only an opaque handle to yield on or pass to StopCoroutine; here it
    /// also holds the routine's stack and does the stepping itself, and one static list holds the
    /// running coroutines of every behaviour.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> s_running = new();
        private readonly Stack<IEnumerator> _stack = new();
        private readonly MonoBehaviour _owner;
        private float _resumeAt = float.NegativeInfinity;
        private Coroutine _awaited;
        private int _stepFrame = -1;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal bool Done { get; private set; }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            s_running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal void Stop()
        {
            Done = true;
            s_running.Remove(this);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in s_running.ToArray())
                if (coroutine._owner == owner) coroutine.Stop();
        }

        /// <summary>One pass over the routines: each that is not waiting any more takes its next step.</summary>
        internal static void RunFrame()
        {
            foreach (Coroutine coroutine in s_running.ToArray())
            {
                if (coroutine.Done) continue;
                if (coroutine._owner == null || !coroutine._owner.gameObject.activeInHierarchy)
                {
                    coroutine.Stop();
                    continue;
                }
                if (coroutine._awaited != null && !coroutine._awaited.Done) continue;
                if (Time.time < coroutine._resumeAt) continue;
                if (coroutine._stepFrame == Time.frameCount) continue;
                coroutine.Step();
            }
        }

        /// <summary>Runs to the next yield; a routine that yielded waits at least until the next frame's pass.</summary>
        private void Step()
        {
            _stepFrame = Time.frameCount;
            _awaited = null;
            _resumeAt = float.NegativeInfinity;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception error)
                {
                    Debug.LogException(error, _owner);
                    Stop();
                    return;
                }
                if (Done) return;
                if (!more)
                {
                    _stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        return;
                    case WaitForSeconds wait:
                        _resumeAt = Time.time + wait.Seconds;
                        return;
                    case Coroutine other:
                        _awaited = other;
                        return;
                    case Il2CppSystem.Collections.IEnumerator native:
                        if (native.Managed == null) return;
                        _stack.Push(native.Managed);
                        continue;
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
            Stop();
        }
    }
}
