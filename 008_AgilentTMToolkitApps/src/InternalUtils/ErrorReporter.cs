/*
 * Collects what an error report says: where to send it, the state the application was in and the
 * exception with its stack and inner exceptions.
 */
using System;
using System.Text;

namespace Agilent.TMFramework.InternalUtils.WinForms {
    public class ErrorReporter {
        public ErrorReporter(string mailAddress, string context, Exception ex) {
            MailAddress = mailAddress;
            Context = context;
            Exception = ex;
        }

        public string MailAddress { get; private set; }

        public string Context { get; private set; }

        public Exception Exception { get; private set; }

        /// <summary>
        /// The report text: the context line, then the exception as Exception.ToString gives it.
        /// </summary>
        public string ReportText {
            get {
                StringBuilder report = new StringBuilder();
                report.AppendLine("Context: " + Context);
                report.AppendLine();
                report.Append(Exception == null ? string.Empty : Exception.ToString());
                return report.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            }
        }
    }
}
