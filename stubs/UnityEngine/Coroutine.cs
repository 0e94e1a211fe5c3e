// Stand-in for the Unity engine (not the real engine): coroutines and what they can wait on.
// A coroutine runs up to its first yield when started, then once a frame after the Update calls:
// `yield return null` waits a frame; WaitForSeconds (scaled time), WaitForSecondsRealtime,
// WaitUntil, a Coroutine or an AsyncOperation wait until they are over; a nested IEnumerator runs
// to its end first. An exception is logged through Debug.LogException and ends that coroutine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _routines = new Stack<IEnumerator>();
        private Func<bool> _resumeWhen;
        private int _steppedInFrame = -1;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routines.Push(routine);
        }

        internal bool Done { get; private set; }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            Running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        /// <summary>Steps, in start order, every coroutine whose wait is over and that did not run this frame.</summary>
        internal static void StepAll()
        {
            foreach (var coroutine in Running.ToArray())
            {
                if (coroutine.Done || coroutine._steppedInFrame == Time.frameCount) continue;
                bool ready;
                try
                {
                    ready = coroutine._resumeWhen?.Invoke() ?? true;
                }
                catch (Exception e)
                {
                    coroutine.Done = true;
                    Debug.LogException(e, coroutine._owner);
                    continue;
                }

                if (ready) coroutine.Step();
            }

            Running.RemoveAll(coroutine => coroutine.Done);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var coroutine in Running)
            {
                if (ReferenceEquals(coroutine._owner, owner)) coroutine.Done = true;
            }
        }

        internal void Stop(MonoBehaviour owner)
        {
            if (ReferenceEquals(owner, _owner)) Done = true;
        }

        private void Step()
        {
            _steppedInFrame = Time.frameCount;
            _resumeWhen = null;
            while (!Done)
            {
                var routine = _routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Done = true;
                    Debug.LogException(e, _owner);
                    return;
                }

                if (!moved)
                {
                    _routines.Pop();
                    if (_routines.Count == 0) Done = true;
                    continue;
                }

                switch (routine.Current)
                {
                    case IEnumerator nested:
                        _routines.Push(nested);
                        continue;
                    case Coroutine other:
                        _resumeWhen = () => other.Done;
                        return;
                    case AsyncOperation operation:
                        _resumeWhen = () => operation.isDone;
                        return;
                    case WaitForSeconds wait:
                        var due = Time.time + wait.Seconds;
                        _resumeWhen = () => Time.time >= due;
                        return;
                    case WaitForSecondsRealtime wait:
                        var realDue = Time.realtimeSinceStartup + wait.Seconds;
                        _resumeWhen = () => Time.realtimeSinceStartup >= realDue;
                        return;
                    case WaitUntil wait:
                        _resumeWhen = wait.Predicate;
                        return;
                    default:
                        return; // null or anything else: the next frame
                }
            }
        }
    }

    /// <summary>Waits the given number of seconds of scaled time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) => Seconds = seconds;

        internal float Seconds { get; }
    }

    /// <summary>Waits the given number of seconds of real time.</summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float time) => Seconds = time;

        internal float Seconds { get; }
    }

    /// <summary>Waits until the predicate holds; it is checked once a frame.</summary>
    public sealed class WaitUntil : YieldInstruction
    {
        public WaitUntil(Func<bool> predicate) => Predicate = predicate;

        internal Func<bool> Predicate { get; }
    }

    /// <summary>An operation that ends later, such as a scene loaded by SceneManager.LoadSceneAsync.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }

        public float progress { get; internal set; }

        /// <summary>While false, a scene load stops at progress 0.9 and does not finish.</summary>
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Raised when the operation is done; a handler added after that is called at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value?.Invoke(this);
                else _completed += value;
            }
            remove => _completed -= value;
        }

        internal void Complete()
        {
            isDone = true;
            progress = 1f;
            var handlers = _completed;
            _completed = null;
            UnityPlayer.Guard(() => handlers?.Invoke(this));
        }
    }
}
