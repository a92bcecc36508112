// Stand-in for the Burn engine: variables, formatting, conditions and the log. Detect, Plan
// and Apply are queued and carried out one after another on the engine's own thread
// (Burn.cs), as Burn does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace WixToolset.BootstrapperApplicationApi
{
    public interface IEngine
    {
        bool ContainsVariable(string name);
        string GetVariableString(string name);
        void SetVariableString(string name, string value, bool formatted);
        string FormatString(string format);
        bool EvaluateCondition(string condition);
        void Log(LogLevel level, string message);
        void Detect();
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void Quit(int exitCode);
    }

    internal sealed partial class Engine : IEngine
    {
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> _formatted = new HashSet<string>(StringComparer.Ordinal);
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly object _logLock = new object();
        private int? _exitCode;

        internal int ExitCode => _exitCode ?? 0;

        public bool ContainsVariable(string name)
        {
            lock (_variables)
            {
                return _variables.ContainsKey(name);
            }
        }

        public string GetVariableString(string name)
        {
            string value;
            bool formatted;
            lock (_variables)
            {
                if (!_variables.TryGetValue(name, out value))
                {
                    throw new KeyNotFoundException("Variable not found: " + name);
                }
                formatted = _formatted.Contains(name);
            }
            return formatted ? FormatString(value) : value;
        }

        public void SetVariableString(string name, string value, bool formatted)
        {
            lock (_variables)
            {
                _variables[name] = value;
                if (formatted)
                {
                    _formatted.Add(name);
                }
                else
                {
                    _formatted.Remove(name);
                }
            }
        }

        /// <summary>Replaces each [Name] by the variable's value ("" when it does not exist).</summary>
        public string FormatString(string format)
        {
            // Only the plain [Name] form is replaced here. Burn's formatting also handles other
            // bracketed forms, such as the [\[] escape for a literal bracket; this pattern does
            // not match them, so they stay in the text as written.
            return format == null ? null : Regex.Replace(format, @"\[([A-Za-z_][A-Za-z0-9_.]*)\]",
                m => ContainsVariable(m.Groups[1].Value) ? GetVariableString(m.Groups[1].Value) : string.Empty);
        }

        /// <summary>Evaluates a Burn condition: variable names (true when set, non-empty and not
        /// "0"), quoted strings, =, &lt;&gt;, NOT, AND, OR and parentheses. An empty condition is refused, as Burn does.</summary>
        public bool EvaluateCondition(string condition)
        {
            if (string.IsNullOrWhiteSpace(condition))
            {
                throw new ArgumentException("Empty condition", nameof(condition));
            }
            var tokens = new List<string>();
            foreach (Match m in Regex.Matches(condition, "\"[^\"]*\"|<>|=|\\(|\\)|[^\\s=<>()\"]+"))
            {
                tokens.Add(m.Value);
            }
            int position = 0;
            bool result = ParseOr(tokens, ref position);
            if (position != tokens.Count)
            {
                throw new FormatException("Invalid condition: " + condition);
            }
            return result;
        }

        private bool ParseOr(List<string> tokens, ref int position)
        {
            bool result = ParseAnd(tokens, ref position);
            while (IsKeyword(tokens, position, "OR"))
            {
                position++;
                result = ParseAnd(tokens, ref position) | result;
            }
            return result;
        }

        private bool ParseAnd(List<string> tokens, ref int position)
        {
            bool result = ParseNot(tokens, ref position);
            while (IsKeyword(tokens, position, "AND"))
            {
                position++;
                result = ParseNot(tokens, ref position) & result;
            }
            return result;
        }

        private bool ParseNot(List<string> tokens, ref int position)
        {
            if (IsKeyword(tokens, position, "NOT"))
            {
                position++;
                return !ParseNot(tokens, ref position);
            }
            if (IsKeyword(tokens, position, "("))
            {
                position++;
                bool inner = ParseOr(tokens, ref position);
                if (!IsKeyword(tokens, position++, ")"))
                {
                    throw new FormatException("Missing ) in condition.");
                }
                return inner;
            }
            string left = Operand(tokens, ref position);
            // Only = and <> are compared here, always as ordinal text. Burn conditions also accept
            // <, >, <=, >= and other operators, and compare numeric and version values by value,
            // so a condition that works in Burn can fail or give another result here.
            if (IsKeyword(tokens, position, "=") || IsKeyword(tokens, position, "<>"))
            {
                bool equal = tokens[position++] == "=";
                string right = Operand(tokens, ref position);
                return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.Ordinal) == equal;
            }
            return !string.IsNullOrEmpty(left) && left != "0";
        }

        private string Operand(List<string> tokens, ref int position)
        {
            if (position >= tokens.Count)
            {
                throw new FormatException("Condition ends early.");
            }
            string token = tokens[position++];
            if (token.StartsWith("\"", StringComparison.Ordinal))
            {
                return token.Substring(1, token.Length - 2);
            }
            return ContainsVariable(token) ? GetVariableString(token) : null;
        }

        private static bool IsKeyword(List<string> tokens, int position, string keyword) =>
            position < tokens.Count && tokens[position] == keyword;

        public void Log(LogLevel level, string message)
        {
            string path = ContainsVariable("WixBundleLog") ? GetVariableString("WixBundleLog") : null;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            lock (_logLock)
            {
                File.AppendAllText(path, string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}: {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }

        public void Detect() => Enqueue(RunDetect);

        public void Plan(LaunchAction action) => Enqueue(() => RunPlan(action));

        /// <summary>
        /// The window handle is ignored in this stub; Burn uses it as the parent window for the UI
        /// it shows during apply, such as the elevation prompt.
        /// </summary>
        public void Apply(IntPtr hwndParent) => Enqueue(RunApply);

        private void Enqueue(Action request)
        {
            if (!_queue.IsAddingCompleted)
            {
                _queue.Add(request);
            }
        }

        /// <summary>Ends the run with the exit code; the engine thread finishes what it is doing first.</summary>
        public void Quit(int exitCode)
        {
            // an HRESULT of a Windows error ends the run with that error
            _exitCode = (exitCode & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? exitCode & 0xFFFF : exitCode;
            _queue.CompleteAdding();
        }

        /// <summary>The engine thread: carries out queued requests until Quit.</summary>
        internal void ProcessQueue()
        {
            foreach (Action request in _queue.GetConsumingEnumerable())
            {
                try
                {
                    request();
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, "The bootstrapper application failed: " + ex);
                    Quit(ErrorInstallFailure);
                }
            }
        }
    }
}
