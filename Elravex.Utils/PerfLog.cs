using System;
using System.Collections.Generic;

namespace Elravex.Utils
{
    /// <summary>
    /// Represents the session to log user event ...
    /// </summary>
    public class MonitorSession
    {
        public DateTime StarTime { get; set; }

        public DateTime EndTime { get; set; }

        public string SessionKey { get; set; }

        /// <summary>
        /// Gets the childern data. ...
        /// </summary>
        /// <value>The childern.</value>
        public IEnumerable<MonitorSession> Childern { get; private set; }

        /// <summary>
        /// Opens this instance.
        /// </summary>
        public void Open()
        {

        }

        /// <summary>
        /// Adds the session.
        /// </summary>
        /// <param name="sessionKey">The session key.</param>
        public void AddSession(string sessionKey)
        {

        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {

        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // Falls back to object.ToString, which yields the type's full name rather than the
            // session key or times.
            return base.ToString();
        }
    }

    /// <summary>
    /// Shared through Singleton&lt;PerfLog&gt;. Sessions are named by key strings, not by
    /// MonitorSession objects.
    /// </summary>
    public class PerfLog : Singleton<PerfLog>
    {
        /// <summary>
        /// Creates the session.
        /// </summary>
        public void OpenSession(string sessionKey)
        {

        }

        /// <summary>
        /// Closes the session.
        /// </summary>
        public void CloseSession(string sessionKey)
        {

        }
    }
}
