namespace Miletia.Common.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    public static class ArrayUtils
    {
        /// <summary>
        /// Returns a new array without the first itemToSkip items. The input array is left
        /// unchanged.
        /// </summary>
        public static T[] Skip<T>(T[] array, uint itemToSkip)
        {
            if(array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            // The subtraction is done in unsigned or long arithmetic, so a skip count larger than
            // the length gives an invalid size rather than an empty array.
            var newArray = new T[array.Length - itemToSkip];
            for (var i = itemToSkip ; i < array.Length; i++)
            {
                newArray[i - itemToSkip] = array[i];
            }
            return newArray;
        }
        
        /// <summary>
        /// The items of the first array that the second does not hold, in order.
        /// </summary>
        public static T[] Except<T>(T[] array1, T[] array2)
        {
            return array1.Where(x => !array2.Contains(x)).ToArray();
        }

        /// <summary>
        /// Compares item by item with the default equality comparer.
        /// </summary>
        public static bool ArraysEqual<T>(T[] array1, T[] array2) 
        {
            // The same reference, including two nulls, counts as equal.
            if (array1 == array2) 
            {
                return true;
            }
        
            if (array1 == null || array2 == null) 
            {
                return false;
            }
        
            if (array1.Length != array2.Length) 
            {
                return false;
            }
        
            var comparer = EqualityComparer<T>.Default;
            return !array1.Where((t, i) => !comparer.Equals(t, array2[i])).Any();
        }

        /// <summary>
        /// A hash that follows the items, in order, so arrays equal item by item hash alike. A null
        /// array hashes to 0.
        /// </summary>
        public static int ArrayHashCode<T>(T[] array)
        {
            if (array == null)
            {
                return 0;
            }
            unchecked
            {
                int hash = 17;
                foreach (var item in array)
                {
                    hash = hash * 31 + (item?.GetHashCode() ?? 0);
                }
                return hash;
            }
        }
    }
}
