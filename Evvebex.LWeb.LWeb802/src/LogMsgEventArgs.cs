/*
 * Carries one log entry: its message, source, level and the local time it was created. Timestamp
 * renders that time to the millisecond, and RowColor picks a display colour from the level: red,
 * orange-red, blue, or black for any other level. format joins these into one line.
 */
using System;
using System.Windows.Media;

namespace Evvebex.LWeb.LWeb802
{
    public class LogMsgEventArgs : EventArgs
    {
        DateTime ts;
        public LogMsgEventArgs(string msg, string srcID, string level)
        {
            this.Message = msg;
            this.Source = srcID;
            this.Level = level;
            this.ts = DateTime.Now;
        }

        public String Message { set; get; }
        public String Source { set; get; }
        public String Level { set; get; }
        public String Timestamp
        {
            get
            {
                return formatTS(ts);
            }
        }
        public Color RowColor
        {
            get
            {
                switch (Level)
                {
                    case "error": return Colors.Red;
                    case "warn": return Colors.OrangeRed;
                    case "info": return Colors.Blue;
                }
                return Colors.Black;
            }
        }

        public string format()
        {
            // A level of "warn" appears as WARN, followed by the source, a colon and the message.
            return string.Format("{0} {1} {2}: {3}", Timestamp, Level.ToUpper(), Source , Message);
        }

        private string formatTS(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }
}
