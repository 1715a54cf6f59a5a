/*
 * Evaluates a scaling formula over one numeric input by recursive descent, computing values while
 * it parses rather than building a tree. Evaluate creates a single-use Parser that holds the
 * formula text, the input and a moving read position. Parse runs the precedence chain from
 * addition and subtraction through multiplication and division, power, unary signs and primaries,
 * and requires that all text is consumed. Every variable alias resolves to the same input, so
 * forward and inverse scaling differ only in the formula and value passed. Syntax and name errors
 * surface as FormatException carrying the position and formula, and Evaluate rejects non-finite
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BRAVANIA.Variable.Evaluation
{
    public static class ScaleFormulaEvaluator
    {
        /// <summary>
        /// Both directions run the same evaluation with the value bound to every variable alias.
        /// Which mapping happens depends only on the formula supplied, for example "x*10" one way
        /// and "x/10" the other.
        /// </summary>
        public static double EvaluateForward(string formula, double rawValue) => Evaluate(formula, rawValue);
        public static double EvaluateInverse(string formula, double engValue) => Evaluate(formula, engValue);

        /// <summary>
        /// Throws FormatException for syntax, an unknown name, a wrong argument count or a round
        /// digit count outside 0 to 15. Throws
        /// InvalidOperationException when the result is NaN or infinite.
        /// </summary>
        public static double Evaluate(string formula, double input)
        {
            // An empty or blank formula acts as the identity and returns the input unchanged.
            if (string.IsNullOrWhiteSpace(formula))
            {
                return input;
            }

            // Parser keeps a mutable read position, so each evaluation uses a fresh instance.
            var parser = new Parser(formula, input);
            var result = parser.Parse();

            // Parsing never checks finiteness: "1/0" yields infinity and "sqrt(-1)" yields NaN,
            // and both become InvalidOperationException here.
            if (double.IsNaN(result) || double.IsInfinity(result))
            {
                throw new InvalidOperationException("Formula result is not finite.");
            }

            return result;
        }

        /// <summary>
        /// Parses with the input set to 0 and reports the exception message. The finiteness check
        /// lives in Evaluate, so a formula such as "1/x" returns true even though evaluating it at
        /// 0 gives infinity; only syntax, name and argument errors are reported.
        /// </summary>
        public static bool TryValidate(string formula, out string? error)
        {
            error = null;

            // A blank formula is valid, which matches Evaluate treating it as the identity.
            if (string.IsNullOrWhiteSpace(formula))
            {
                return true;
            }

            try
            {
                var parser = new Parser(formula, 0);
                parser.Parse();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Each precedence level is one method that calls the next tighter level. _position
        /// advances only through TryConsume, SkipWhiteSpace and the number and identifier scanners.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _text;
            private readonly double _input;
            private int _position;

            public Parser(string text, double input)
            {
                _text = text;
                _input = input;
            }

            /// <summary>
            /// After the lowest-precedence expression, any leftover non-space text is an error,
            /// such as the second number in "1 2", a stray ")" or the "x" in "2x".
            /// </summary>
            public double Parse()
            {
                var result = ParseAddSubtract();
                SkipWhiteSpace();

                if (!IsEnd)
                {
                    throw CreateFormatException("Unexpected token.");
                }

                return result;
            }

            private bool IsEnd => _position >= _text.Length;

            /// <summary>
            /// Yields '\0' past the end so lookahead checks never index out of range.
            /// </summary>
            private char Current => IsEnd ? '\0' : _text[_position];

            /// <summary>
            /// Left-associative loop: "10 - 3 - 2" computes (10 - 3) - 2 = 5 because each operand
            /// is folded into value before the next one is read.
            /// </summary>
            private double ParseAddSubtract()
            {
                var value = ParseMultiplyDivide();

                while (true)
                {
                    SkipWhiteSpace();

                    if (TryConsume('+'))
                    {
                        value += ParseMultiplyDivide();
                        continue;
                    }

                    if (TryConsume('-'))
                    {
                        value -= ParseMultiplyDivide();
                        continue;
                    }

                    return value;
                }
            }

            /// <summary>
            /// Also left-associative, so "8 / 4 / 2" is 1. Division by zero is not trapped here and
            /// produces infinity or NaN.
            /// </summary>
            private double ParseMultiplyDivide()
            {
                var value = ParsePower();

                while (true)
                {
                    SkipWhiteSpace();

                    if (TryConsume('*'))
                    {
                        value *= ParsePower();
                        continue;
                    }

                    if (TryConsume('/'))
                    {
                        value /= ParsePower();
                        continue;
                    }

                    return value;
                }
            }

            private double ParsePower()
            {
                // right-associative:
                // 2 ^ 3 ^ 2 = 2 ^ 9
                var value = ParseUnary();

                SkipWhiteSpace();
                if (TryConsume('^'))
                {
                    // Recursing into ParsePower instead of looping gives right associativity. The
                    // left operand comes from ParseUnary, so a leading sign binds tighter than the
                    // power: "-2^2" evaluates as (-2)^2 = 4, while "2^-1" is 0.5.
                    value = Math.Pow(value, ParsePower());
                }

                return value;
            }

            /// <summary>
            /// Signs may repeat, each one recursing once: "--3" is 3 and "+-3" is -3.
            /// </summary>
            private double ParseUnary()
            {
                SkipWhiteSpace();

                if (TryConsume('+'))
                {
                    return ParseUnary();
                }

                if (TryConsume('-'))
                {
                    return -ParseUnary();
                }

                return ParsePrimary();
            }

            private double ParsePrimary()
            {
                SkipWhiteSpace();

                // Parentheses restart at the lowest precedence level, so "(1+2)*3" is 9.
                if (TryConsume('('))
                {
                    var value = ParseAddSubtract();
                    SkipWhiteSpace();

                    if (!TryConsume(')'))
                    {
                        throw CreateFormatException("Missing closing parenthesis.");
                    }

                    return value;
                }

                // A leading '.' is allowed, so ".5" parses. A digit or dot always starts a number,
                // never an identifier.
                if (char.IsDigit(Current) || Current == '.')
                {
                    return ParseNumber();
                }

                if (char.IsLetter(Current) || Current == '_')
                {
                    return ParseIdentifierOrFunction();
                }

                throw CreateFormatException("Expected number, variable, function, or parenthesis.");
            }

            /// <summary>
            /// Scans greedily over digits and dots without checking their arrangement, so "1.2.3"
            /// is captured whole and then rejected by double.TryParse as an invalid number.
            /// </summary>
            private double ParseNumber()
            {
                var start = _position;

                while (!IsEnd && (char.IsDigit(Current) || Current == '.'))
                {
                    _position++;
                }

                // optional exponent: 1e-3, 2.5E+4
                if (!IsEnd && (Current == 'e' || Current == 'E'))
                {
                    // Any 'e' directly after the digits is taken as an exponent, so "2e" fails as
                    // an invalid number rather than meaning 2 times the constant e.
                    _position++;

                    if (!IsEnd && (Current == '+' || Current == '-'))
                    {
                        _position++;
                    }

                    while (!IsEnd && char.IsDigit(Current))
                    {
                        _position++;
                    }
                }

                var raw = _text.Substring(start, _position - start);

                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale.
                if (!double.TryParse(
                        raw,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var value))
                {
                    throw CreateFormatException("Invalid number.");
                }

                return value;
            }

            /// <summary>
            /// A name followed by '(' is a call; otherwise it is a variable. Each argument is a
            /// full expression, so "max(x, 2*x)" works. Empty parentheses give zero arguments,
            /// which the function's own count check then judges.
            /// </summary>
            private double ParseIdentifierOrFunction()
            {
                var name = ParseIdentifier();

                SkipWhiteSpace();

                if (!TryConsume('('))
                {
                    return ResolveVariable(name);
                }

                var args = new List<double>();

                SkipWhiteSpace();
                if (!TryConsume(')'))
                {
                    while (true)
                    {
                        args.Add(ParseAddSubtract());
                        SkipWhiteSpace();

                        if (TryConsume(')'))
                        {
                            break;
                        }

                        // A trailing comma such as "min(1,)" fails in ParsePrimary when the next
                        // argument is read.
                        if (!TryConsume(','))
                        {
                            throw CreateFormatException("Expected comma or closing parenthesis.");
                        }
                    }
                }

                return InvokeFunction(name, args);
            }

            /// <summary>
            /// Dots belong to the name so that "Math.Sqrt" reads as one identifier for
            /// NormalizeName to strip.
            /// </summary>
            private string ParseIdentifier()
            {
                var start = _position;

                while (
                    !IsEnd &&
                    (char.IsLetterOrDigit(Current) || Current == '_' || Current == '.'))
                {
                    _position++;
                }

                return _text.Substring(start, _position - start);
            }

            /// <summary>
            /// Names are matched after NormalizeName, so "X" and "Math.PI" resolve as well. Every
            /// input alias returns the same value.
            /// </summary>
            private double ResolveVariable(string name)
            {
                var normalized = NormalizeName(name);

                return normalized switch
                {
                    "raw" or "x" or "ai" or "pv" => _input,

                    "eng" or "y" or "sp" => _input,

                    "input" or "value" or "v" => _input,

                    "pi" => Math.PI,
                    "e" => Math.E,

                    _ => throw CreateFormatException($"Unknown variable '{name}'.")
                };
            }

            /// <summary>
            /// log is the natural logarithm, like ln, and the trigonometric functions work in
            /// radians as Math does. clamp(v, lo, hi) computes min(max(v, lo), hi), so clamp(-3, 0,
            /// 10) is 0, and when lo exceeds hi the result is hi.
            /// </summary>
            private double InvokeFunction(string name, IReadOnlyList<double> args)
            {
                var normalized = NormalizeName(name);

                return normalized switch
                {
                    "abs" => RequireArgCount(name, args, 1, a => Math.Abs(a[0])),
                    "sqrt" => RequireArgCount(name, args, 1, a => Math.Sqrt(a[0])),
                    "ln" => RequireArgCount(name, args, 1, a => Math.Log(a[0])),
                    "log" => RequireArgCount(name, args, 1, a => Math.Log(a[0])),
                    "log10" => RequireArgCount(name, args, 1, a => Math.Log10(a[0])),
                    "exp" => RequireArgCount(name, args, 1, a => Math.Exp(a[0])),
                    "pow" => RequireArgCount(name, args, 2, a => Math.Pow(a[0], a[1])),

                    "round" => InvokeRound(name, args),
                    "floor" => RequireArgCount(name, args, 1, a => Math.Floor(a[0])),
                    "ceiling" or "ceil" => RequireArgCount(name, args, 1, a => Math.Ceiling(a[0])),

                    "min" => RequireAtLeastOneArg(name, args, a => a.Min()),
                    "max" => RequireAtLeastOneArg(name, args, a => a.Max()),
                    "clamp" => RequireArgCount(name, args, 3, a => Math.Min(Math.Max(a[0], a[1]), a[2])),

                    "sin" => RequireArgCount(name, args, 1, a => Math.Sin(a[0])),
                    "cos" => RequireArgCount(name, args, 1, a => Math.Cos(a[0])),
                    "tan" => RequireArgCount(name, args, 1, a => Math.Tan(a[0])),
                    "asin" => RequireArgCount(name, args, 1, a => Math.Asin(a[0])),
                    "acos" => RequireArgCount(name, args, 1, a => Math.Acos(a[0])),
                    "atan" => RequireArgCount(name, args, 1, a => Math.Atan(a[0])),
                    "atan2" => RequireArgCount(name, args, 2, a => Math.Atan2(a[0], a[1])),

                    _ => throw CreateFormatException($"Unknown function '{name}'.")
                };
            }

            /// <summary>
            /// With one argument, Math.Round uses banker's rounding, so round(2.5) is 2. The digit
            /// count is range-checked as a double and then truncated, so round(x, 2.9) rounds to 2
            /// places while 15.5 is rejected. The check stops Math.Round from throwing its own
            /// out-of-range error for digits outside 0 to 15.
            /// </summary>
            private double InvokeRound(string name, IReadOnlyList<double> args)
            {
                return args.Count switch
                {
                    1 => Math.Round(args[0]),
                    2 when args[1] is < 0 or > 15 => throw CreateFormatException($"Function '{name}' expects 0 to 15 digits."),
                    2 => Math.Round(args[0], (int)args[1]),
                    _ => throw CreateFormatException($"Function '{name}' expects 1 or 2 arguments.")
                };
            }

            /// <summary>
            /// Guards the fixed-arity functions. The lambda runs only once the count matches, so
            /// its indexing stays within the list.
            /// </summary>
            private double RequireArgCount(
                string name,
                IReadOnlyList<double> args,
                int count,
                Func<IReadOnlyList<double>, double> invoke)
            {
                if (args.Count != count)
                {
                    throw CreateFormatException($"Function '{name}' expects {count} arguments.");
                }

                return invoke(args);
            }

            /// <summary>
            /// Used by min and max, which accept any number of arguments. They need at least one
            /// because Enumerable.Min and Max throw on an empty sequence.
            /// </summary>
            private double RequireAtLeastOneArg(
                string name,
                IReadOnlyList<double> args,
                Func<IReadOnlyList<double>, double> invoke)
            {
                if (args.Count == 0)
                {
                    throw CreateFormatException($"Function '{name}' expects at least 1 argument.");
                }

                return invoke(args);
            }

            /// <summary>
            /// Trims, lowercases with invariant rules and drops one leading "math.", so "Math.Abs"
            /// and "abs" reach the same case.
            /// </summary>
            private static string NormalizeName(string name)
            {
                var value = name.Trim().ToLowerInvariant();

                if (value.StartsWith("math.", StringComparison.Ordinal))
                {
                    return value["math.".Length..];
                }

                return value;
            }

            private bool TryConsume(char value)
            {
                // At the end of the text Current is '\0', so this returns false without moving.
                if (Current != value)
                {
                    return false;
                }

                _position++;
                return true;
            }

            private void SkipWhiteSpace()
            {
                while (!IsEnd && char.IsWhiteSpace(Current))
                {
                    _position++;
                }
            }

            private FormatException CreateFormatException(string message)
            {
                // Appends the current position and the whole formula so a message such as "Unknown
                // variable 'q'." can be located. TryValidate hands this text back as its error.
                return new FormatException($"{message} Position={_position}, Formula='{_text}'.");
            }
        }
    }
}
