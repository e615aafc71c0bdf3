using System;
using System.Collections.Generic;

namespace Miletia.Adapter.Common.Utils
{
    public static class ArrayUtils
    {
        /// <summary>
        /// Returns a control copy of the array skipping the number of elements define for itemToSkip
        /// </summary>
        /// <typeparam name="T">Type of the array</typeparam>
        /// <param name="array">Array</param>
        /// <param name="itemToSkip">Number of items</param>
        /// <returns>the subarray skipping the itemToSkip elements</returns>
        public static T[] Skip<T>(T[] array, uint itemToSkip)
        {
            if (array == null) throw new ArgumentNullException("array");

            T[] result = new T[array.Length - itemToSkip];
            for (uint i = itemToSkip; i < array.Length; i++)
            {
                result[i - itemToSkip] = array[i];
            }
            return result;
        }

        /// <summary>
        /// Returns a copy of the array expect the items found in itemsToExcept
        /// </summary>
        /// <typeparam name="T">Type of the array</typeparam>
        /// <param name="array">Array</param>
        /// <param name="itemsToExcept">Array of the items to except</param>
        /// <returns>A copy of the array expect the items found in itemsToExcept</returns>
        public static T[] Except<T>(T[] array, T[] itemsToExcept)
        {
            if (array == null) throw new ArgumentNullException("array");
            if (itemsToExcept == null) throw new ArgumentNullException("itemsToExcept");

            IList<T> result = new List<T>();

            foreach (T t in array)
            {
                bool found = false;
                for (uint i = 0; i < itemsToExcept.Length; i++)
                {
                    if (t.Equals(itemsToExcept[i]))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    result.Add(t);
                }
            }

            T[] arrayResult = new T[result.Count];

            for (int i = 0; i < result.Count; i++)
            {
                arrayResult[i] = result[i];
            }

            return arrayResult;
        }

        /// <summary>
        /// The same reference, or both null, counts as equal; elements are compared with the
        /// default equality comparer.
        /// </summary>
        public static bool ArraysEqual<T>(T[] array1, T[] array2)
        {
            if (array1 == array2) return true;
            if (array1 == null || array2 == null) return false;
            if (array1.Length != array2.Length) return false;

            EqualityComparer<T> comparer = EqualityComparer<T>.Default;

            for (int i = 0; i < array1.Length; i++)
            {
                if (!comparer.Equals(array1[i], array2[i])) return false;
            }

            return true;
        }

        public static T[] ToArray<T>(IList<T> list)
        {
            T[] arrayResult = new T[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                arrayResult[i] = list[i];
            }
            return arrayResult;
        }
    }
}
