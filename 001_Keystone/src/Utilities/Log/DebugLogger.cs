/*
 * Builds the same formatted log lines as the console logger and sends them to
 * System.Diagnostics.Debug. They therefore appear only where DEBUG is defined for the build, and
 * frames are not logged at all.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Keystone.Utilities.Log
{
    [ExcludeFromCodeCoverage]
    public class DebugLogger : ILog
    {
        private readonly Type _type;

        public DebugLogger( Type type )
        {
            _type = type;
        }

        private string FormatLogMessage( string level, string format, params object[] args )
        {
            // StackFrame(2) names the caller of the public log method; the message fills {3} and
            // comes last in the line.
            return string.Format( "[{0}] ${1} from |{2}| on thread: {5} - {4} -> {3}", DateTime.Now.ToString( "T" ), level, this._type.Name, string.Format( format, args ), new StackFrame( 2 ).GetMethod().Name, Thread.CurrentThread.ManagedThreadId );
        }

        public void Error( Exception exception )
        {
            Debug.WriteLine( FormatLogMessage( "ERROR", "{0}", exception ) );
        }

        public void Info( string format, params object[] args )
        {
            Debug.WriteLine( FormatLogMessage( "INFO", format, args ) );
        }

        public void Warn( string format, params object[] args )
        {
            Debug.WriteLine( FormatLogMessage( "WARN", format, args ) );
        }

        public void Error( string format, params object[] args )
        {
            Debug.WriteLine( FormatLogMessage( "ERROR", format, args ) );
        }

        /// <summary>
        /// Takes no action, so frame logging is silent whenever this logger is in use.
        /// </summary>
        public void Frame( System.Collections.Generic.List<byte> frame, string msg, FrameLayer frameLayer )
        {
        }
    }
}
