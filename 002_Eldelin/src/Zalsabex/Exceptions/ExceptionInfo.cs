/*
 * Holds a report of one exception: where it came from, the program version, the exception type, a
 * formatted description and a system-information snapshot. One constructor takes every value as
 * given, while the other derives them from a live exception and the current debug source and
 * version. ToString joins the system information and the description with a newline.
 */
using System;
using System.Linq;
using Base;

namespace Zalsabex.Exceptions {
    public class ExceptionInfo {

        // from whom
        public string Source {
            get;
            private set;
        }

        public Eldelin.Version Version {
            get;
            private set;
        }

        // all the other stuff
        public string ExceptionType {
            get;
            private set;
        }

        public string Description {
            get;
            private set;
        }

        public string SystemInfo {
            get;
            private set;
        }

        public ExceptionInfo(
            string source,
            Eldelin.Version vers,
            string extype,
            string desc,
            string sysinfo) {

            this.ExceptionType = extype;
            this.Description = desc;
            this.Version = vers;
            this.Source = source;

            this.SystemInfo = sysinfo;
        }

        /// <summary>
        /// Type name and description are each captured in their own try, so a failure while
        /// formatting still yields an object with placeholder text; prefix is passed through to the
        /// formatter.
        /// </summary>
        public ExceptionInfo(Exception objException, string prefix = null) {
            this.Source = Eldelin.Debug.Source;
            this.Version = Eldelin.Debug.Version;
            this.SystemInfo = ExceptionUtils.SysInfoToString();

            try {
                this.ExceptionType = objException.GetType().FullName;
            } catch {
                this.ExceptionType = "UNKNOWN EXCEPTION TYPE";
            }

            try {
                this.Description = ExceptionUtils.ExceptionToString("", objException, prefix);
            } catch (Exception e) {
                this.Description = "Error while generating exception string:\n" + e.ToString();
            }
        }

        public override string ToString() {
            return this.SystemInfo + "\n" + this.Description;
        }
    }
}
