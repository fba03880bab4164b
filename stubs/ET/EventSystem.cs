// Stand-in for the component framework's systems, events and invokes, found by scanning assemblies.
using System.Reflection;

namespace ET
{
    public class BaseAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FriendOfAttribute : Attribute
    {
        public FriendOfAttribute(Type type)
        {
        }
    }

    public class ObjectSystemAttribute : Attribute
    {
    }

    public class EventAttribute : BaseAttribute
    {
        public SceneType SceneType { get; }

        public EventAttribute(SceneType sceneType) => this.SceneType = sceneType;
    }

    public class InvokeAttribute : BaseAttribute
    {
        public long Type { get; }

        public InvokeAttribute(long type) => this.Type = type;
    }

    public static class EventType
    {
        public struct EntryEvent2
        {
        }
    }

    public interface ISystem
    {
        Type Type { get; }
    }

    public interface IAwakeSystem : ISystem
    {
        void Run(Entity e);
    }

    public interface IAwakeSystem<A> : ISystem
    {
        void Run(Entity e, A a);
    }

    public interface IAwakeSystem<A, B> : ISystem
    {
        void Run(Entity e, A a, B b);
    }

    public interface IAwakeSystem<A, B, C> : ISystem
    {
        void Run(Entity e, A a, B b, C c);
    }

    public interface IUpdateSystem : ISystem
    {
        void Run(Entity e);
    }

    public interface IDestroySystem : ISystem
    {
        void Run(Entity e);
    }

    public abstract class AwakeSystem<T> : IAwakeSystem where T : Entity
    {
        public Type Type => typeof(T);
        public void Run(Entity e) => this.Awake((T)e);
        protected abstract void Awake(T self);
    }

    public abstract class AwakeSystem<T, A> : IAwakeSystem<A> where T : Entity
    {
        public Type Type => typeof(T);
        public void Run(Entity e, A a) => this.Awake((T)e, a);
        protected abstract void Awake(T self, A a);
    }

    public abstract class AwakeSystem<T, A, B> : IAwakeSystem<A, B> where T : Entity
    {
        public Type Type => typeof(T);
        public void Run(Entity e, A a, B b) => this.Awake((T)e, a, b);
        protected abstract void Awake(T self, A a, B b);
    }

    public abstract class AwakeSystem<T, A, B, C> : IAwakeSystem<A, B, C> where T : Entity
    {
        public Type Type => typeof(T);
        public void Run(Entity e, A a, B b, C c) => this.Awake((T)e, a, b, c);
        protected abstract void Awake(T self, A a, B b, C c);
    }

    public abstract class UpdateSystem<T> : IUpdateSystem where T : Entity
    {
        public Type Type => typeof(T);
        public void Run(Entity e) => this.Update((T)e);
        protected abstract void Update(T self);
    }

    public abstract class DestroySystem<T> : IDestroySystem where T : Entity
    {
        public Type Type => typeof(T);
        public void Run(Entity e) => this.Destroy((T)e);
        protected abstract void Destroy(T self);
    }

    public interface IEvent
    {
        Type Type { get; }
        ETTask Handle(object a);
    }

    public abstract class BEvent<A> : IEvent
    {
        public Type Type => typeof(A);
        public ETTask Handle(object a) => this.OnEvent((A)a);
        protected abstract ETTask OnEvent(A a);
    }

    public interface ITimer
    {
        void Handle(object arg);
    }

    public abstract class ATimer<T> : ITimer where T : class
    {
        public void Handle(object arg) => this.Run(arg as T);
        protected abstract void Run(T t);
    }

    public abstract class ARobotCase
    {
        public ETTask Handle(RobotCase robotCase) => this.Run(robotCase);
        protected abstract ETTask Run(RobotCase robotCase);
    }

    public class EventSystem
    {
        public static EventSystem Instance { get; } = new();
        private readonly Dictionary<Type, List<ISystem>> systems = new();
        private readonly Dictionary<Type, List<IEvent>> events = new();
        private readonly Dictionary<long, object> invokes = new();
        private readonly Dictionary<Type, List<Type>> types = new();
        private readonly List<Entity> updates = new();
        public List<Type> AllTypes { get; } = new();
        public Assembly[] Assemblies { get; private set; } = Array.Empty<Assembly>();

        /// <summary>Scans the assemblies for systems, [Event] handlers, [Invoke] handlers and types marked by attributes.</summary>
        public void Add(params Assembly[] assemblies)
        {
            this.Assemblies = this.Assemblies.Concat(assemblies).ToArray();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && !t.IsInterface && !t.ContainsGenericParameters))
            {
                this.AllTypes.Add(type);
                foreach (BaseAttribute attr in type.GetCustomAttributes<BaseAttribute>(false))
                {
                    this.types.AddToList(attr.GetType(), type);
                    if (attr is InvokeAttribute invoke)
                    {
                        this.invokes[invoke.Type] = Activator.CreateInstance(type, true);
                    }
                }
                if (typeof(ISystem).IsAssignableFrom(type))
                {
                    ISystem system = (ISystem)Activator.CreateInstance(type, true);
                    this.systems.AddToList(system.Type, system);
                }
                if (typeof(IEvent).IsAssignableFrom(type) && type.GetCustomAttribute<EventAttribute>() != null)
                {
                    IEvent e = (IEvent)Activator.CreateInstance(type, true);
                    this.events.AddToList(e.Type, e);
                }
            }
        }

        public List<Type> GetTypes(Type attributeType) => this.types.GetValueOrDefault(attributeType) ?? new List<Type>();

        private IEnumerable<T> Get<T>(Entity e) => (this.systems.GetValueOrDefault(e.GetType()) ?? new List<ISystem>()).OfType<T>();

        public void Awake(Entity e)
        {
            foreach (IAwakeSystem s in this.Get<IAwakeSystem>(e))
            {
                s.Run(e);
            }
        }

        public void Awake<A>(Entity e, A a)
        {
            foreach (IAwakeSystem<A> s in this.Get<IAwakeSystem<A>>(e))
            {
                s.Run(e, a);
            }
        }

        public void Awake<A, B>(Entity e, A a, B b)
        {
            foreach (IAwakeSystem<A, B> s in this.Get<IAwakeSystem<A, B>>(e))
            {
                s.Run(e, a, b);
            }
        }

        public void Awake<A, B, C>(Entity e, A a, B b, C c)
        {
            foreach (IAwakeSystem<A, B, C> s in this.Get<IAwakeSystem<A, B, C>>(e))
            {
                s.Run(e, a, b, c);
            }
        }

        public void Destroy(Entity e)
        {
            foreach (IDestroySystem s in this.Get<IDestroySystem>(e))
            {
                try
                {
                    s.Run(e);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        internal void RegisterUpdate(Entity e)
        {
            if (this.Get<IUpdateSystem>(e).Any())
            {
                lock (this.updates)
                {
                    this.updates.Add(e);
                }
            }
        }

        /// <summary>Runs the Update systems once; an exception from one is logged and the others still run.</summary>
        public void Update()
        {
            Entity[] entities;
            lock (this.updates)
            {
                this.updates.RemoveAll(e => e.IsDisposed);
                entities = this.updates.ToArray();
            }
            foreach (Entity e in entities)
            {
                foreach (IUpdateSystem s in this.Get<IUpdateSystem>(e))
                {
                    if (e.IsDisposed)
                    {
                        break;
                    }
                    try
                    {
                        s.Run(e);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
            }
        }

        public void Publish<T>(T a) => this.PublishAsync(a).Coroutine();

        /// <summary>
        /// The [Event] attribute's scene type is never checked here, so every handler for the type
        /// runs. ET's Publish takes a scene and skips handlers registered for another scene type.
        /// </summary>
        public async ETTask PublishAsync<T>(T a)
        {
            foreach (IEvent e in this.events.GetValueOrDefault(typeof(T)) ?? new List<IEvent>())
            {
                await e.Handle(a);
            }
        }

        public object GetInvoke(long type) => this.invokes.GetValueOrDefault(type);
    }
}
