// Stand-in for the component framework's entity tree: Entity, Scene, Root, EntitySceneFactory, IdGenerater.
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace ET
{
    public abstract class Entity : IDisposable
    {
        public long Id { get; set; }
        [JsonIgnore] public long InstanceId { get; set; }
        [JsonIgnore] public Entity Parent { get; private set; }
        [JsonIgnore] public Dictionary<long, Entity> Children { get; } = new();
        [JsonIgnore] public Dictionary<Type, Entity> Components { get; } = new();
        [JsonIgnore] public bool IsDisposed => this.InstanceId == 0;
        private bool isComponent;
        private bool disposing;

        internal void Attach(Entity parent, bool asComponent)
        {
            this.Parent = parent;
            this.isComponent = asComponent;
            if (asComponent)
            {
                parent.Components.Add(this.GetType(), this);
            }
            else
            {
                parent.Children.Add(this.Id, this);
            }
            Root.Instance.Register(this);
        }

        private T Create<T>(long id, bool asComponent) where T : Entity, new()
        {
            T entity = new() { Id = id, InstanceId = IdGenerater.Instance.GenerateInstanceId() };
            entity.Attach(this, asComponent);
            return entity;
        }

        /// <summary>
        /// This stub ignores isFromPool here and in every AddComponent and AddChild overload, so
        /// each entity is newly allocated. ET takes the entity from its object pool when the flag
        /// is set.
        /// </summary>
        public T AddComponent<T>(bool isFromPool = false) where T : Entity, new()
        {
            T c = this.Create<T>(this.Id, true);
            EventSystem.Instance.Awake(c);
            return c;
        }

        public T AddComponent<T, A>(A a, bool isFromPool = false) where T : Entity, new()
        {
            T c = this.Create<T>(this.Id, true);
            EventSystem.Instance.Awake(c, a);
            return c;
        }

        public T AddComponent<T, A, B>(A a, B b, bool isFromPool = false) where T : Entity, new()
        {
            T c = this.Create<T>(this.Id, true);
            EventSystem.Instance.Awake(c, a, b);
            return c;
        }

        public T AddComponent<T, A, B, C>(A a, B b, C c, bool isFromPool = false) where T : Entity, new()
        {
            T e = this.Create<T>(this.Id, true);
            EventSystem.Instance.Awake(e, a, b, c);
            return e;
        }

        public T AddChild<T>(bool isFromPool = false) where T : Entity, new() => this.AddChildWithId<T>(IdGenerater.Instance.GenerateId());

        public T AddChild<T, A>(A a, bool isFromPool = false) where T : Entity, new() => this.AddChildWithId<T, A>(IdGenerater.Instance.GenerateId(), a);

        public T AddChildWithId<T>(long id, bool isFromPool = false) where T : Entity, new()
        {
            T e = this.Create<T>(id, false);
            EventSystem.Instance.Awake(e);
            return e;
        }

        public T AddChildWithId<T, A>(long id, A a, bool isFromPool = false) where T : Entity, new()
        {
            T e = this.Create<T>(id, false);
            EventSystem.Instance.Awake(e, a);
            return e;
        }

        public T AddChildWithId<T, A, B>(long id, A a, B b, bool isFromPool = false) where T : Entity, new()
        {
            T e = this.Create<T>(id, false);
            EventSystem.Instance.Awake(e, a, b);
            return e;
        }

        public T GetComponent<T>() where T : Entity => this.Components.GetValueOrDefault(typeof(T)) as T;

        public T GetChild<T>(long id) where T : Entity => this.Children.GetValueOrDefault(id) as T;

        public T GetParent<T>() where T : Entity => this.Parent as T;

        public void RemoveComponent<T>() where T : Entity => this.GetComponent<T>()?.Dispose();

        public Scene DomainScene()
        {
            Entity e = this;
            while (e != null && e is not Scene)
            {
                e = e.Parent;
            }
            return (Scene)e;
        }

        public int DomainZone() => this.DomainScene()?.Zone ?? 0;

        public virtual void Dispose()
        {
            if (this.IsDisposed || this.disposing)
            {
                return;
            }
            this.disposing = true;
            foreach (Entity child in this.Children.Values.ToArray())
            {
                child.Dispose();
            }
            foreach (Entity component in this.Components.Values.ToArray())
            {
                component.Dispose();
            }
            EventSystem.Instance.Destroy(this);
            Root.Instance.Unregister(this);
            this.InstanceId = 0;
            if (this.Parent != null && !this.Parent.disposing)
            {
                if (this.isComponent)
                {
                    this.Parent.Components.Remove(this.GetType());
                }
                else
                {
                    this.Parent.Children.Remove(this.Id);
                }
            }
        }
    }

    public class Scene : Entity
    {
        public int Zone { get; set; }
        public SceneType SceneType { get; set; }
        public string Name { get; set; }
    }

    public static class EntitySceneFactory
    {
        public static Scene CreateScene(long id, long instanceId, int zone, SceneType sceneType, string name, Entity parent = null)
        {
            Scene scene = new() { Id = id, InstanceId = instanceId, Zone = zone, SceneType = sceneType, Name = name };
            if (parent == null)
            {
                Root.Instance.Register(scene);
            }
            else
            {
                scene.Attach(parent, false);
            }
            Log.Info($"scene create: {sceneType} {name} {id} {instanceId} {zone}");
            return scene;
        }
    }

    /// <summary>The process's root scene and the table of live entities by InstanceId.</summary>
    public class Root
    {
        public static Root Instance { get; } = new();
        private readonly ConcurrentDictionary<long, Entity> entities = new();
        public Scene Scene { get; private set; }

        internal void Init() => this.Scene = EntitySceneFactory.CreateScene(0, IdGenerater.Instance.GenerateInstanceId(), 0, SceneType.Main, "Main");

        public Entity Get(long instanceId) => this.entities.GetValueOrDefault(instanceId);

        internal void Register(Entity e)
        {
            this.entities[e.InstanceId] = e;
            EventSystem.Instance.RegisterUpdate(e);
        }

        internal void Unregister(Entity e) => this.entities.TryRemove(e.InstanceId, out _);
    }

    public class IdGenerater
    {
        public static IdGenerater Instance { get; } = new();
        // Seeded from the clock so ids stay unique across restarts.
        private long value = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;

        public long GenerateId() => Interlocked.Increment(ref this.value);

        /// <summary>
        /// Instance ids come from the same counter as GenerateId. ET packs the process and time
        /// into each instance id.
        /// </summary>
        public long GenerateInstanceId() => Interlocked.Increment(ref this.value);

        /// <summary>
        /// This stub ignores the zone, so a unit id is just the next counter value. In ET a unit id
        /// carries the zone in its bits.
        /// </summary>
        public long GenerateUnitId(int zone) => Interlocked.Increment(ref this.value);
    }
}
