/*
 * Base for named caches; subclasses report how many entries they hold and clear them.
 */
namespace Ralroro.SyslogServer.Core
{
    public abstract class CacheWrapper
    {
        public CacheWrapper(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Set once by the constructor.
        /// </summary>
        public string Name { get; private set; }

        public abstract long Count();

        public abstract void Clean();
    }
}
