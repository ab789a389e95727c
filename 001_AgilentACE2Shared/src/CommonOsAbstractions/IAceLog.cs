namespace Connectivity.CommonOsAbstractions
{
    /// <summary>
    /// The log the server's parts write to: messages and errors, each optionally tagged with its source,
    /// and an indent level for nested output.
    /// </summary>
    public interface IAceLog
    {
        void Message(string msg);

        void Message(string msg, string source);

        void Error(string msg, string source);

        void Indent();

        void Unindent();
    }
}
