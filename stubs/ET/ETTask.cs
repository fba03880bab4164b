// Stand-in for the component framework's ETTask: an awaitable with its own async method builder.
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace ET
{
    public abstract class ETTaskBase : ICriticalNotifyCompletion
    {
        private Action continuation;
        private ExceptionDispatchInfo exception;
        internal IAsyncStateMachine StateMachine;
        public bool IsCompleted { get; private set; }

        protected void Complete(Exception e)
        {
            Action c;
            lock (this)
            {
                this.exception = e == null ? null : ExceptionDispatchInfo.Capture(e);
                this.IsCompleted = true;
                c = this.continuation;
                this.continuation = null;
            }
            c?.Invoke();
        }

        public void SetException(Exception e) => this.Complete(e);

        protected void ThrowIfFailed() => this.exception?.Throw();

        public void OnCompleted(Action c) => this.UnsafeOnCompleted(c);

        public void UnsafeOnCompleted(Action c)
        {
            lock (this)
            {
                if (!this.IsCompleted)
                {
                    this.continuation += c;
                    return;
                }
            }
            c();
        }

        /// <summary>Runs the task without awaiting it; an exception is logged.</summary>
        public async void Coroutine()
        {
            try
            {
                await new Awaitable(this);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        private readonly struct Awaitable
        {
            private readonly ETTaskBase task;
            public Awaitable(ETTaskBase task) => this.task = task;
            public ETTaskBase GetAwaiter() => this.task;
        }

        public void GetResult() => this.ThrowIfFailed();
    }

    [AsyncMethodBuilder(typeof(ETAsyncTaskMethodBuilder))]
    public class ETTask : ETTaskBase
    {
        /// <summary>
        /// Each read of this property builds a new completed task. ET returns one shared, already
        /// completed task.
        /// </summary>
        public static ETTask CompletedTask
        {
            get
            {
                ETTask t = new();
                t.SetResult();
                return t;
            }
        }

        public ETTask GetAwaiter() => this;

        public void SetResult() => this.Complete(null);
    }

    [AsyncMethodBuilder(typeof(ETAsyncTaskMethodBuilder<>))]
    public class ETTask<T> : ETTaskBase
    {
        private T value;

        public ETTask<T> GetAwaiter() => this;

        public new T GetResult()
        {
            this.ThrowIfFailed();
            return this.value;
        }

        public void SetResult(T result)
        {
            this.value = result;
            this.Complete(null);
        }
    }

    public static class ETTaskHelper
    {
        public static async ETTask WaitAll(params ETTask[] tasks)
        {
            foreach (ETTask task in tasks)
            {
                await task;
            }
        }

        public static async ETTask WaitAll<T>(List<ETTask<T>> tasks)
        {
            foreach (ETTask<T> task in tasks.ToArray())
            {
                await task;
            }
        }
    }

    internal static class BuilderHelper
    {
        // The state machine is boxed once, on its first await, and the box is kept on the task so
        // later awaits resume the same box.
        public static void Await<TAwaiter, TStateMachine>(ETTaskBase task, ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            task.StateMachine ??= stateMachine;
            awaiter.OnCompleted(task.StateMachine.MoveNext);
        }
    }

    public struct ETAsyncTaskMethodBuilder
    {
        public static ETAsyncTaskMethodBuilder Create() => new() { Task = new ETTask() };
        public ETTask Task { get; private set; }
        public void SetResult() => this.Task.SetResult();
        public void SetException(Exception e) => this.Task.SetException(e);
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => BuilderHelper.Await(this.Task, ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => BuilderHelper.Await(this.Task, ref awaiter, ref stateMachine);
    }

    public struct ETAsyncTaskMethodBuilder<T>
    {
        public static ETAsyncTaskMethodBuilder<T> Create() => new() { Task = new ETTask<T>() };
        public ETTask<T> Task { get; private set; }
        public void SetResult(T result) => this.Task.SetResult(result);
        public void SetException(Exception e) => this.Task.SetException(e);
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => BuilderHelper.Await(this.Task, ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => BuilderHelper.Await(this.Task, ref awaiter, ref stateMachine);
    }
}
