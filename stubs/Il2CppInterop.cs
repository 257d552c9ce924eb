// Stand-in for Il2CppInterop (the IL2CPP bridge MelonLoader uses): a checked cast and a fixed-length array.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        private readonly T[] items;
        public Il2CppReferenceArray(long size) => items = new T[size];
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}
