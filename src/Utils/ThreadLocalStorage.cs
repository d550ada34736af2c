/*
 * Gives each thread its own value per closed type T, and that value is default(T) until set.
 */
using System.Threading;

namespace FTM.Data.DF.Utils
{
    public class ThreadLocalStorage<T>
    {
        private static ThreadLocal<T> _tlValue = new ThreadLocal<T>();

        public static T Value
        {
            get { return _tlValue.Value; }
            set { _tlValue.Value = value; }
        }
    }
}
