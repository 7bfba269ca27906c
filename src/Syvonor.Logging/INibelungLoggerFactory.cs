/*
 * Produces loggers keyed by a generic type, a runtime Type, or a name.
 */
using System;

namespace Syvonor.Logging {
    public interface INibelungLoggerFactory {
        ILogger GetLogger<T>();
        ILogger GetLogger(Type type);
        ILogger GetLogger(string name);
    }
}
