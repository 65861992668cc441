using System.Linq;

namespace Tallavel.Utilities
{
    public static class ArrayUtility
    {
        /// <summary>
        /// The array without its first skipStart and its last skipEnd entries.
        /// </summary>
        public static T[] Subset<T>(T[] array, int skipStart, int skipEnd)
        {
            return array.Skip(skipStart).Take(array.Length - skipStart - skipEnd).ToArray();
        }
    }
}
