/*
 * Creates NLogLogger wrappers around NLog loggers looked up by name.
 */
using System;

namespace Syvonor.Logging
{
    public class NLogLoggerFactory : INibelungLoggerFactory
    {
        /// <summary>
        /// Uses the full type name, so GetLogger&lt;Foo&gt;() and GetLogger(typeof(Foo)) request
        /// the same NLog name; each call returns a new wrapper.
        /// </summary>
        public ILogger GetLogger<T>()
        {
            return new NLogLogger(NLog.LogManager.GetLogger(typeof(T).FullName));
        }

        public ILogger GetLogger(Type type)
        {
            return new NLogLogger(NLog.LogManager.GetLogger(type.FullName));
        }

        public ILogger GetLogger(string name)
        {
            return new NLogLogger(NLog.LogManager.GetLogger(name));
        }
    }
}
