/*
 * Hands out loggers through static methods and keeps them in two separate thread-safe caches, one
 * keyed by Type and one keyed by name. Missing entries are built by the current factory, which
 * starts as a NullLoggerFactory until Initialize replaces it. SetLogger overwrites an entry in
 * either cache directly.
 */
using System;
using System.Collections.Concurrent;

namespace Syvonor.Logging {
    public static class LogManager {
        public static void Initialize(INibelungLoggerFactory loggerFactory) {
            // Replacing the factory leaves both caches untouched, so keys already cached keep
            // their earlier loggers, including any null loggers.
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public static ILogger GetLogger<T>() {
            if (_loggerFactory == null) {
                throw new InvalidOperationException("StaticLogger is not initialized yet.");
            }

            // The factory is called before GetOrAdd on every call; if the type is already cached,
            // the new logger is discarded and the cached one is returned. GetLogger<T> and
            // GetLogger(typeof(T)) share one entry.
            return loggerByType.GetOrAdd(typeof(T), _loggerFactory.GetLogger<T>());
        }

        public static ILogger GetLogger(Type t) {
            if (_loggerFactory == null) {
                throw new InvalidOperationException("LogManager is not initialized yet.");
            }

            return loggerByType.GetOrAdd(t, _loggerFactory.GetLogger(t));
        }

        public static ILogger GetLogger(string loggerName) {
            if (_loggerFactory == null) {
                throw new InvalidOperationException("LogManager is not initialized yet.");
            }

            return loggerByName.GetOrAdd(loggerName, _loggerFactory.GetLogger(loggerName));
        }

        public static void SetLogger(Type t, ILogger logger) {
            if (_loggerFactory == null) {
                throw new InvalidOperationException("LogManager is not initialized yet.");
            }

            // Stores the logger whether or not the key exists, so later lookups return it instead
            // of a factory-built one.
            loggerByType.AddOrUpdate(t, logger,
                (type, oldLog) => {
                    return logger;
                });
        }

        public static void SetLogger(string name, ILogger logger) {
            if (_loggerFactory == null) {
                throw new InvalidOperationException("LogManager is not initialized yet.");
            }

            loggerByName.AddOrUpdate(name, logger,
                (loggerName, oldLog) => {
                    return logger;
                });
        }

        private static INibelungLoggerFactory _loggerFactory = new NullLoggerFactory();
        private static readonly ConcurrentDictionary<string, ILogger> loggerByName = new ConcurrentDictionary<string, ILogger>();
        private static readonly ConcurrentDictionary<Type, ILogger> loggerByType = new ConcurrentDictionary<Type, ILogger>();
    }
}
