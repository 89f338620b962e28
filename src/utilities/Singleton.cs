using System;

namespace utilities
{
    /// <summary>
    /// Base of a class that has one instance, made on first use and shared by every caller.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        /// <summary>
        /// The one instance of T.
        /// </summary>
        public static T Instance
        {
            get
            {
                return instance.Value;
            }
        }
    }
}
