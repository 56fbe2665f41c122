// Stand-in for the report shell's document framework: the program folder, tracing, status
// messages and the wait cursor, as the module calls them.
using System;
using System.Windows;
using System.Windows.Input;

namespace ReflectionStudio.Core
{
    public static class PathHelper
    {
        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static string ApplicationPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}

namespace ReflectionStudio.Core.Events
{
    public enum StatusEventType
    {
        Information,
        Progress,
        ProcessStatus
    }

    public static class Tracer
    {
        public static void Error(string message, Exception ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message + Environment.NewLine + message);
        }
    }

    public class EventDispatcher
    {
        public static readonly EventDispatcher Instance = new EventDispatcher();

        public void RaiseStatus(string message, StatusEventType type)
        {
            Console.WriteLine(type + ": " + message);
        }
    }
}

namespace ReflectionStudio.Core.Helpers
{
    /// <summary>
    /// Shows the wait cursor on the element while it lives.
    /// </summary>
    public class LongOperation : IDisposable
    {
        private readonly FrameworkElement element;
        private readonly Cursor cursor;

        public LongOperation(FrameworkElement element, string message)
        {
            this.element = element;
            cursor = element.Cursor;
            element.Cursor = Cursors.Wait;
        }

        public void Dispose()
        {
            element.Cursor = cursor;
        }
    }
}
