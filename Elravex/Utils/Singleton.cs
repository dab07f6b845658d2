/*
 * Gives each T one shared instance, created by the nested class's static initializer, which the
 * runtime runs only once.
 */
namespace Elravex.Utils
{
    /// <summary>
    /// 可继承的线程安全的单实例模式
    /// </summary>
    /// <typeparam name="T">继承类</typeparam>
    public class Singleton<T> where T : class,new()
    {
        public Singleton()
        {
        }

        /// <summary>
        /// 获取单实例
        /// </summary>
        public static T Instance
        {
            get { return SingletonCreator.instance; }
        }

        class SingletonCreator
        {
            /// <summary>
            /// The explicit static constructor defers creation until Instance is first read.
            /// </summary>
            static SingletonCreator()
            {
            }

            internal static readonly T instance = new T();
        }
    }
}
