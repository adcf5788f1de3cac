/*
 * Writes log lines to the console. Each line starts with the local time, the level, the type the
 * logger was made for, the managed thread id and the name of the calling method. Warnings and
 * exception errors are shown on a coloured background. Frame hands the raw frame bytes to the
 * FrameFormat method that matches the layer, after filtering against the layer mask given to the
 * constructor.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Collections.Generic;

namespace Keystone.Utilities.Log
{
    [ExcludeFromCodeCoverage]
    public class ConsoleLogger : ILog
    {
        private readonly Type _type;
        private readonly FrameLayer _frameLayer;

        public ConsoleLogger( Type type, FrameLayer frameLayer )
        {
            _type = type;
            _frameLayer = frameLayer;
        }

        /// <summary>
        /// StackFrame(2) skips this method and the public log method, so the name shown belongs to
        /// the code that called the logger. The arguments are filled out of order: {4} is the
        /// caller and {3} the message, which is printed last.
        /// </summary>
        private string FormatLogMessage( string level, string format, params object[] args )
        {
            return string.Format( "[{0}] ${1} from |{2}| on thread: {5} - {4} -> {3}", DateTime.Now.ToString( "T" ), level, this._type.Name, string.Format( format, args ), new StackFrame( 2 ).GetMethod().Name, Thread.CurrentThread.ManagedThreadId );
        }

        public void Error( Exception exception )
        {
            Console.BackgroundColor = ConsoleColor.Red;
            Console.WriteLine( FormatLogMessage( "ERROR", "{0}", exception ) );
            // The background goes back to black afterwards, not to whatever colour it had before
            // the call.
            Console.BackgroundColor = ConsoleColor.Black;
        }

        public void Info( string format, params object[] args )
        {
            Console.WriteLine( FormatLogMessage( "INFO", format, args ) );
        }

        public void Warn( string format, params object[] args )
        {
            Console.BackgroundColor = ConsoleColor.DarkRed;
            Console.WriteLine( FormatLogMessage( "WARN", format, args ) );
            Console.BackgroundColor = ConsoleColor.Black;
        }

        public void Error( string format, params object[] args )
        {
            Console.WriteLine( FormatLogMessage( "ERROR", format, args ) );
        }

        public void Frame( List<byte> frame, string msg, FrameLayer frameLayer )
        {
            // A line is written only when the AND of the requested layer and the constructor's
            // layer equals one of the four named layers exactly. Any other result, such as zero
            // when the two share no bits, falls to the default line, which prints the requested
            // layer. msg plus the formatted frame is passed as a format string with no arguments,
            // so braces in it are read as format items.
            switch ( frameLayer & _frameLayer )
            {
                case FrameLayer.APL:
                    Console.WriteLine( FormatLogMessage( "FRAME", msg + FrameFormat.AplFormat( frame ) ) );
                    break;
                case FrameLayer.DLL:
                    Console.WriteLine( FormatLogMessage( "FRAME", msg + FrameFormat.DllFormat( frame ) ) );
                    break;
                case FrameLayer.EXTDLL:
                    Console.WriteLine( FormatLogMessage( "FRAME", msg + FrameFormat.ExtDllFormat( frame ) ) );
                    break;
                case FrameLayer.PHL:
                    Console.WriteLine( FormatLogMessage( "FRAME", msg + FrameFormat.PhlFormat( frame ) ) );
                    break;
                default:
                    Console.WriteLine( "Frame not logged: "+frameLayer.ToString() );
                    break;
            }
        }
    }
}
