// Stand-in for Unity.Collections (engine stand-in): Allocator and a managed NativeArray.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
        AudioKernel = 5
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    public partial struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_Buffer;

        /// <summary>
        /// The allocator and options are ignored. Every array is a managed buffer that is zeroed
        /// even when UninitializedMemory is asked for, and it frees nothing on Dispose. In Unity
        /// the memory is native and leaks unless it is disposed.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Buffer = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Buffer = (T[])array.Clone();
        }

        public int Length
        {
            get { return m_Buffer == null ? 0 : m_Buffer.Length; }
        }

        public bool IsCreated
        {
            get { return m_Buffer != null; }
        }

        public T this[int index]
        {
            get { return m_Buffer[index]; }
            set { m_Buffer[index] = value; }
        }

        public T[] ToArray()
        {
            return (T[])m_Buffer.Clone();
        }

        public void CopyFrom(T[] array)
        {
            Array.Copy(array, m_Buffer, m_Buffer.Length);
        }

        public void CopyTo(T[] array)
        {
            Array.Copy(m_Buffer, array, m_Buffer.Length);
        }

        public void Dispose()
        {
            m_Buffer = null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)(m_Buffer ?? new T[0])).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
