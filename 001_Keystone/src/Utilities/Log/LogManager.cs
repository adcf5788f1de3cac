using System;

namespace Keystone.Utilities.Log
{
    /// <summary>
    /// Hands each class its logger; a DebugLogger until a caller sets another factory.
    /// </summary>
    public static class LogManager
    {
        public static Func<Type, ILog> GetLog { get; set; } = type => new DebugLogger(type);
    }
}
