// Stand-in for Il2CppInterop (type injection and casts of IL2CPP objects) and the Il2CppSystem
// collections it exposes. Managed objects here, so a cast is a plain type test.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Types whose injection fails, as it can for a game type that does not allow it.
        public static readonly HashSet<Type> Refused = new();

        public static void RegisterTypeInIl2Cpp<T>()
        {
            if (Refused.Contains(typeof(T))) throw new InvalidOperationException("cannot inject " + typeof(T).Name);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class ICollection<T> : Il2CppObjectBase
    {
        protected readonly System.Collections.Generic.List<T> Items = new();
        public int Count => Items.Count;
    }

    public class IList<T> : ICollection<T>
    {
        public T this[int index] => Items[index];
    }

    public class List<T> : IList<T>
    {
        public void Add(T item) => Items.Add(item);
    }
}
