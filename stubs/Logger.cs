// Stand-in for the maker's "logger" library: writes the log lines to the console.
using System;

namespace logger {
    public enum LogLevel {
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }

    public class ULog {
        private readonly string _Operation;

        public ULog(string operation) {
            _Operation = operation;
        }

        public ULog CreateLogOperation(string operation) {
            return new ULog(_Operation + "/" + operation);
        }

        public void Log(LogLevel level, string format, params object[] args) {
            Log(level, format, (Exception)null, args);
        }

        public void Log(LogLevel level, string format, Exception ex, params object[] args) {
            Console.WriteLine("{0:o} [{1}] {2} : {3}{4}", DateTime.Now, level, _Operation, string.Format(format, args), ex == null ? "" : Environment.NewLine + ex);
        }
    }

    /// <summary>
    /// Exception dont le message est formaté depuis ses arguments
    /// </summary>
    public class LException : Exception {
        public LException(string format, params object[] args) : base(string.Format(format, args)) {
        }

        public LException(Exception innerException, string format, params object[] args) : base(string.Format(format, args), innerException) {
        }
    }
}
