/*
 * Provides a singleton logger that formats a message as a bracketed 12-hour timestamp and managed
 * thread id followed by the text, plus a nested helper that walks a visual tree depth-first. The
 * object, string and format overloads all funnel into WriteLog(string).
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace Elravex.Utils
{
    /// <summary>
    /// Log system to write the client side logs ...
    /// </summary>
    public class Log : Singleton<Log>
    {
        /// <summary>
        /// Write-only shortcut: assigning any object forwards it to the singleton's
        /// WriteLog(object).
        /// </summary>
        public static object LogValue
        {
            set { Log.Instance.WriteLog(value); }
        }

        readonly StackTrace stackTrace = new StackTrace();

        /// <summary>
        /// Writes the log.
        /// </summary>
        /// <param name="obj">The object.</param>
        public void WriteLog(object obj)
        {
            // obj must not be null, since ToString is called on it directly.
            WriteLog(obj.ToString());
        }

        public void WriteLog(string logstr)
        {
            StringBuilder line = new StringBuilder();

            // "hh" is the 12-hour clock, so the message "ready" on thread 7 at 15:04:09 becomes
            // "[03:04:09][7]:ready".
            line.AppendFormat("[{0}][{1}]:{2}", DateTime.Now.ToString("hh:mm:ss"), Thread.CurrentThread.ManagedThreadId,
                logstr);
        }

        public void WriteLog(string format, params object[] args)
        {
            // args are substituted into format before the text goes to the string overload.
            string str = string.Format(format, args);
            WriteLog(str);
        }
        
        public void PrintVisualTree(DependencyObject obj)
        {

        }
        class VisualTreePrinter
        {
            private int mElementCount;

            public VisualTreePrinter()
            {

            }

            /// <summary>
            /// Recurses into each child with level raised by one, so the indent string's length
            /// equals the depth. mElementCount grows by one for each visited element, across all
            /// calls on the same instance.
            /// </summary>
            internal void PrintVisualTree(DependencyObject obj, int level, int indent)
            {
                mElementCount++;
                string intendStr = string.Empty;
                for (int i = 0; i < level; i++)
                {
                    intendStr += " ";
                }

                var name = string.Empty;
                if (obj is FrameworkElement)
                {
                    name = (obj as FrameworkElement).Name;
                }
              
                var elementChildernCount = VisualTreeHelper.GetChildrenCount(obj);
                if (elementChildernCount > 0)
                {
                    level++;
                    indent = 0;
                    for (int i = 0; i < elementChildernCount; i++)
                    {
                        var child = VisualTreeHelper.GetChild(obj, i);
                        PrintVisualTree(child, level, indent);
                    }
                }
            }
        }
    }
}
