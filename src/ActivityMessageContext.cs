/*
 * Tracks one activity: callers report progress or a final result, and each report stores a status
 * string and hands this context to a callback supplied by the output format. Disposing fires the
 * result callback with the current status if no result was set, so a using block guarantees the
 * result callback runs at least once.
 */
using System;
using RALROVO.Core.Gettext;
using RALROVO.ValvaFen.CmdTool.Json;

namespace RALROVO.ValvaFen.CmdTool
{
    public class ActivityMessageContext : IDisposable
    {
        private Action<ActivityMessageContext> m_OnProgressUpdated;
        private Action<ActivityMessageContext> m_OnResult;

        public string Tool { get; private set; }
        public string Command { get; private set; }
        public string Status { get; private set; }
        /// <summary>
        /// Set by either SetResult overload so that Dispose does not fire the result callback
        /// again.
        /// </summary>
        private bool m_IsResultSet = false;

        public ActivityMessageContext(string tool, string command, Action<ActivityMessageContext> onProgressUpdated, Action<ActivityMessageContext> onResult)
        {
            Tool = tool;
            Command = command;
            m_OnProgressUpdated = onProgressUpdated;
            m_OnResult = onResult;
        }

        public void SetProgress(int progress)
        {
            Status = SH.Format("{0}%", progress);
            m_OnProgressUpdated(this);
        }

        public void SetProgress(string progress)
        {
            Status = progress;
            m_OnProgressUpdated(this);
        }

        public void SetResult(bool result, string resultTrueString = "OK", string resultFalseString = "FAILED")
        {
            m_IsResultSet = true;
            Status = result ? resultTrueString : resultFalseString;
            m_OnResult(this);
        }

        public void SetResult(string result)
        {
            m_IsResultSet = true;
            Status = result;
            m_OnResult(this);
        }

        public void Dispose()
        {
            // Without a result, Status still holds the last progress text, or null if none was
            // set, and that is what gets reported.
            if (!m_IsResultSet)
            {
                m_OnResult(this);
            }
        }
    }
}
