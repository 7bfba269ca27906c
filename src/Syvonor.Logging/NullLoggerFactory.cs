/*
 * Returns a new NullLogger on each call, whatever the type or name, so no two calls share an
 * instance.
 */
using System;

namespace Syvonor.Logging {
    public class NullLoggerFactory : INibelungLoggerFactory {
        public ILogger GetLogger<T>() {
            return new NullLogger();
        }
        public ILogger GetLogger(Type type) {
            return new NullLogger();
        }
        public ILogger GetLogger(string name) {
            return new NullLogger();
        }
    }
}
