// Stand-in for UnityEngine's coroutine types: Coroutine, YieldInstruction, WaitForSeconds, WaitForEndOfFrame, WaitUntil, WaitWhile.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new();
        internal object waitingFor;
        internal float until;
        internal int frame;
        internal bool atEnd, done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            this.owner = owner;
            this.root = root;
            stack.Push(root);
        }

        internal void Finish()
        {
            done = true;
            Engine.routines.Remove(this);
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract partial class CustomYieldInstruction
    {
        /// <summary>
        /// Unity's CustomYieldInstruction implements IEnumerator, with MoveNext returning
        /// keepWaiting. This one does not, so only the engine loop can wait on it.
        /// </summary>
        public abstract bool keepWaiting { get; }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
}
