// Stand-in for Unity's Collections package (Unity.Collections): only the members this project calls.
using System;
using System.Runtime.CompilerServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute
    {
    }

    // Memory outside the moving heap: a pinned array (own or a texture's) and a pointer into it, so copies
    // of the struct (jobs take them by value) see one buffer, and a texture's pixels can be written live.
    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        object owner;
        void* buffer;
        int length;

        public NativeArray(int length, Allocator allocator)
        {
            T[] array = GC.AllocateArray<T>(length, pinned: true);
            owner = array;
            buffer = length > 0 ? Unsafe.AsPointer(ref array[0]) : null;
            this.length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
            : this(array.Length, allocator)
        {
            array.CopyTo((T[])owner, 0);
        }

        // A view of memory that owner (a pinned array) keeps alive.
        internal NativeArray(object owner, void* buffer, int length)
        {
            this.owner = owner;
            this.buffer = buffer;
            this.length = length;
        }

        public int Length => length;
        public bool IsCreated => owner != null;

        public T this[int index]
        {
            get => Unsafe.Add(ref Unsafe.AsRef<T>(Check(index)), index);
            set => Unsafe.Add(ref Unsafe.AsRef<T>(Check(index)), index) = value;
        }

        void* Check(int index)
        {
            if (owner == null) throw new ObjectDisposedException("The NativeArray has been deallocated.");
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
            return buffer;
        }

        public T[] ToArray() => new ReadOnlySpan<T>(buffer, length).ToArray();

        public void Dispose()
        {
            owner = null;
            buffer = null;
            length = 0;
        }
    }
}
