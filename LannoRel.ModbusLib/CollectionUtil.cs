using System;

namespace LannoRel.Modbus
{
    /// <summary>
    /// Helpers for the frame buffers.
    /// </summary>
    public static class CollectionUtil
    {
        /// <summary>
        /// Returns a new array with b after a.
        /// </summary>
        public static T[] Combine<T>(T[] a, T[] b)
        {
            // Neither input is changed; both must be non-null and either may be empty, so {1,2}
            // and {3} give {1,2,3}.
            T[] result = new T[a.Length + b.Length];
            Array.Copy(a, result, a.Length);
            Array.Copy(b, 0, result, a.Length, b.Length);
            return result;
        }
    }
}
