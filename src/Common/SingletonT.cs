#region Using Directives

using System;

#endregion

namespace EM.Common
{
    /// <summary>
    /// One shared instance per T, made on first use. Lazy makes the first use thread-safe.
    /// </summary>
    public static class SingletonT<T> where T : new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }//C
}//NS
