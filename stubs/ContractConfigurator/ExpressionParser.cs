// Replacement of the contracts mod: its expression parser, reduced to the form the contract packs use here: a call
// "Name(argument)" of a method registered on a value type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ContractConfigurator.ExpressionParser
{
    /// <summary>A class that registers expression methods; every one in the loaded assemblies is called at start.</summary>
    public interface IExpressionParserRegistrer
    {
        void RegisterExpressionParsers();
    }

    /// <summary>A named method that an expression calls on a value of type T with one argument.</summary>
    public class Method<T, A1, R>
    {
        public readonly string Name;
        readonly Func<T, A1, R> function;
        public Method(string name, Func<T, A1, R> function) { Name = name; this.function = function; }
        internal R Invoke(T target, A1 argument) => function(target, argument);
    }

    /// <summary>The methods registered on values of type T. A call "Name(argument)" is evaluated against one value;
    /// its argument, quoted or not, is read as the method's argument type.</summary>
    public static class ExpressionParser<T>
    {
        static readonly Dictionary<string, Func<T, string, object>> methods = new Dictionary<string, Func<T, string, object>>();
        static readonly Regex call = new Regex(@"^\s*(\w+)\s*\(\s*(.*?)\s*\)\s*$");

        public static void RegisterMethod<A1, R>(Method<T, A1, R> method) =>
            methods[method.Name] = (target, argument) => ConfigNodeUtil.TryParse(argument, out A1 a) ? method.Invoke(target, a)
                : throw new FormatException(method.Name + ": '" + argument + "' is not a " + typeof(A1).Name);

        /// <summary>Whether the text calls a method registered on T.</summary>
        public static bool IsCall(string expression)
        {
            var m = call.Match(expression ?? "");
            return m.Success && methods.ContainsKey(m.Groups[1].Value);
        }

        public static object Evaluate(T target, string expression)
        {
            var m = call.Match(expression ?? "");
            if (!m.Success || !methods.TryGetValue(m.Groups[1].Value, out var method)) throw new FormatException("no method in '" + expression + "'");
            return method(target, m.Groups[2].Value.Trim('"'));
        }

        /// <summary>The first candidate for which the call is true.</summary>
        public static bool Select(string expression, IEnumerable<T> candidates, out T result)
        {
            result = candidates.FirstOrDefault(c => Evaluate(c, expression) is bool b && b);
            return result != null;
        }
    }
}
