/*
 * Keeps log entries in memory, stamping each with the local clock or, when a ServerTimer is given,
 * its server time, in the chosen format. Add stores an entry and then raises OnLog; GetAllLogText
 * joins every stored entry into one text.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace MILELIA.Log
{
    public class Loger
    {
        public event OnLogHandle OnLog;
        /// <summary>
        /// Entries stay in the order they were added and are never removed.
        /// </summary>
        List<Log> list = new List<Log>();
        MILELIA.Net.ServerTimer st = null;
        string timeFormat = null;
        public Loger(string timeFormat = "yyyy-MM-dd HH:mm:ss")
        {
            this.timeFormat = timeFormat;
        }
        public Loger(MILELIA.Net.ServerTimer st, string timeFormat = "yyyy-MM-dd HH:mm:ss")
        {
            this.st = st;
            this.timeFormat = timeFormat;
        }
        string GetTime()
        {
            if (st == null)
                return DateTime.Now.ToString(timeFormat);
            else
                return st.GetServerTime().ToString(timeFormat);
        }
        public void Add(string logText)
        {
            Log log = new Log();
            log.Time = GetTime();
            log.Text = logText;
            list.Add(log);
            // The entry is already in the list, so a handler calling GetAllLogText sees it.
            if (OnLog != null)
            {
                OnLog(this, log);
            }
        }
        public string GetAllLogText()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Log log in list)
            {
                // Each entry becomes one line shaped as "[time] text".
                sb.AppendLine("[" + log.Time + "] " + log.Text);
            }
            return sb.ToString();
        }
    }
    public struct Log
    {
       public string Time;
       public string Text;
    }
    public delegate void OnLogHandle(Loger sender, Log content);
}
