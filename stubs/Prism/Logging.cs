// Stand-in for Prism 4 (Microsoft.Practices.Prism, not served): logging.
namespace Microsoft.Practices.Prism.Logging
{
    using System;
    using System.Diagnostics;

    public enum Category { Debug, Exception, Info, Warn }

    public enum Priority { None, High, Medium, Low }

    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority);
    }

    /// <summary>Writes each entry as one trace line.</summary>
    public class TextLogger : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority)
        {
            Trace.WriteLine(string.Format("{0:u} {1}: {2}. Priority: {3}.", DateTime.Now, category.ToString().ToUpperInvariant(), message, priority));
        }
    }
}
