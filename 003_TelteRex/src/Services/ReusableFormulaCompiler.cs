/*
 * Compiles an infix formula string into postfix order and returns an evaluator over it. Tokenize
 * splits the text into numbers, identifiers, the four operators and parentheses. Compile reorders
 * them with an operator stack, rejects identifiers not found in allowedVariables, checks operand
 * balance, and runs one trial evaluation. CompiledRpnExpression keeps the postfix tokens and
 * evaluates them with a value stack against a name-to-value dictionary, matching names
 * case-insensitively. A leading sign such as "-a" is rejected, because its operator has no left
 * operand.
 */
using System.Globalization;

using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Safe postfix compiler for formula blocks. It accepts numbers, named inputs,
/// arithmetic operators, and parentheses only. No host code or dynamic libraries
/// are executed, and every variable source must be connected before compilation.
/// </summary>
public sealed class ReusableFormulaCompiler
{
    public ICompiledReusableExpression Compile(string expression, IReadOnlyCollection<string> allowedVariables)
    {
        if (string.IsNullOrWhiteSpace(expression)) throw new InvalidOperationException("Formula blocks require an expression.");
        var tokens = Tokenize(expression);
        var output = new List<FormulaToken>();
        var operators = new Stack<FormulaToken>();
        foreach (var token in tokens)
        {
            switch (token.Kind)
            {
                case FormulaTokenKind.Number:
                case FormulaTokenKind.Variable:
                    // Variables must appear in allowedVariables, compared case-insensitively, so
                    // "Rate" passes when "rate" is allowed; numbers go straight to output.
                    if (token.Kind == FormulaTokenKind.Variable && !allowedVariables.Contains(token.Text, StringComparer.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"Formula variable '{token.Text}' is not a connected input.");
                    output.Add(token);
                    break;
                default:
                    if (token.Text == "(") operators.Push(token);
                    else if (token.Text == ")")
                    {
                        while (operators.Count > 0 && operators.Peek().Text != "(") output.Add(operators.Pop());
                        // If the stack empties before an "(" is found, this ")" has no opening
                        // partner.
                        if (operators.Count == 0) throw new InvalidOperationException("Formula has mismatched parentheses.");
                        // Discards the "(" itself, so parentheses never reach the output list.
                        operators.Pop();
                    }
                    else
                    {
                        // Pops while the top operator binds at least as tightly. The >= makes
                        // equal-precedence operators left-associative, so "a - b - c" becomes "a b
                        // - c -", which is (a - b) - c. The Kind check stops popping at an "(".
                        while (operators.Count > 0 && operators.Peek().Kind == FormulaTokenKind.Operator
                               && Precedence(operators.Peek().Text) >= Precedence(token.Text))
                            output.Add(operators.Pop());
                        operators.Push(token);
                    }
                    break;
            }
        }
        while (operators.Count > 0)
        {
            var operatorToken = operators.Pop();
            // Any "(" still on the stack here was never closed.
            if (operatorToken.Text is "(" or ")") throw new InvalidOperationException("Formula has mismatched parentheses.");
            output.Add(operatorToken);
        }
        var compiled = new CompiledRpnExpression(output.ToArray());
        // Counts operands so errors such as "a +" or "a b" fail at compile time, and rejects a
        // constant zero divisor like "a / 0"; then evaluates once with every input set to 1, where
        // any other zero divisor is left to runtime, as inputs vary.
        var depth = 0;
        for (var index = 0; index < output.Count; index++)
        {
            var token = output[index];
            // Each operand adds one to depth, and each binary operator consumes two and leaves
            // one. "a +" reaches "+" with depth 1 and fails here. "a b" ends with depth 2 and
            // fails the incomplete check. An operator at index 0 always fails here, so the next
            // line never reads output[-1].
            if (token.Kind == FormulaTokenKind.Operator && depth < 2) throw new InvalidOperationException("Formula operator is missing an operand.");
            // Only a literal that comes directly before "/" in postfix order is checked. "a / (0)"
            // becomes "a 0 /" and is caught here, while "a / (1 - 1)" is not.
            if (token.Text == "/" && output[index - 1] is { Kind: FormulaTokenKind.Number } divisor && Math.Abs(divisor.Number) <= 1e-12) throw new DivideByZeroException("Formula attempted to divide by zero.");
            depth += token.Kind == FormulaTokenKind.Operator ? -1 : 1;
        }
        if (depth != 1) throw new InvalidOperationException("Formula is incomplete.");
        // Every allowed input is set to 1 under case-insensitive keys. Exceptions other than
        // DivideByZeroException reach the caller.
        try { _ = compiled.Evaluate(allowedVariables.ToDictionary(name => name, _ => 1d, StringComparer.OrdinalIgnoreCase)); }
        catch (DivideByZeroException) { }
        return compiled;
    }

    private static IReadOnlyList<FormulaToken> Tokenize(string expression)
    {
        var tokens = new List<FormulaToken>();
        var index = 0;
        while (index < expression.Length)
        {
            var ch = expression[index];
            if (char.IsWhiteSpace(ch)) { index++; continue; }
            // A number may start with a digit or ".". The scan also takes e or E, and a sign
            // directly after one, so "1.5e-3" is one token while "1-2" stops at "-". Runs such as
            // "1..2" fail TryParse.
            if (char.IsDigit(ch) || ch == '.')
            {
                var start = index;
                while (index < expression.Length && (char.IsDigit(expression[index]) || expression[index] is '.' or 'e' or 'E'
                                                     || (index > start && expression[index] is '+' or '-' && expression[index - 1] is 'e' or 'E')))
                    index++;
                var text = expression[start..index];
                // The invariant culture keeps "." as the decimal separator whatever the host
                // locale.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    throw new InvalidOperationException($"Formula number '{text}' is invalid.");
                tokens.Add(new FormulaToken(FormulaTokenKind.Number, text, value));
                continue;
            }
            // Identifiers start with a letter or underscore and continue with letters, digits or
            // underscores.
            if (char.IsLetter(ch) || ch == '_')
            {
                var start = index++;
                while (index < expression.Length && (char.IsLetterOrDigit(expression[index]) || expression[index] == '_')) index++;
                tokens.Add(new FormulaToken(FormulaTokenKind.Variable, expression[start..index], 0));
                continue;
            }
            if (ch is '+' or '-' or '*' or '/')
            {
                tokens.Add(new FormulaToken(FormulaTokenKind.Operator, ch.ToString(), 0));
                index++;
                continue;
            }
            if (ch is '(' or ')')
            {
                tokens.Add(new FormulaToken(FormulaTokenKind.Parenthesis, ch.ToString(), 0));
                index++;
                continue;
            }
            throw new InvalidOperationException($"Formula character '{ch}' is not supported. Use named inputs, numbers, +, -, ×, ÷, and parentheses.");
        }
        return tokens;
    }

    /// <summary>
    /// "*" and "/" bind tighter than "+" and "-"; parentheses never reach this call.
    /// </summary>
    private static int Precedence(string op) => op is "*" or "/" ? 2 : 1;
    private enum FormulaTokenKind { Number, Variable, Operator, Parenthesis }
    /// <summary>
    /// Number holds the parsed value only for Number tokens; other kinds store 0.
    /// </summary>
    private sealed record FormulaToken(FormulaTokenKind Kind, string Text, double Number);

    /// <summary>
    /// Evaluate keeps no state between calls, so one instance can run repeatedly with different
    /// inputs.
    /// </summary>
    private sealed class CompiledRpnExpression(IReadOnlyList<FormulaToken> tokens) : ICompiledReusableExpression
    {
        public double Evaluate(IReadOnlyDictionary<string, double> variables)
        {
            var stack = new Stack<double>();
            foreach (var token in tokens)
            {
                if (token.Kind == FormulaTokenKind.Number) { stack.Push(token.Number); continue; }
                if (token.Kind == FormulaTokenKind.Variable)
                {
                    // A case-insensitive linear scan; on a miss, FirstOrDefault returns the
                    // default pair, whose Key is null.
                    var found = variables.FirstOrDefault(item => string.Equals(item.Key, token.Text, StringComparison.OrdinalIgnoreCase));
                    if (found.Key is null) throw new InvalidOperationException($"Formula input '{token.Text}' is unavailable.");
                    stack.Push(found.Value);
                    continue;
                }
                if (stack.Count < 2) throw new InvalidOperationException("Formula operator is missing an operand.");
                // The right operand is popped first because it was pushed last; "a b -" yields a -
                // b.
                var right = stack.Pop();
                var left = stack.Pop();
                stack.Push(token.Text switch
                {
                    "+" => left + right,
                    "-" => left - right,
                    "*" => left * right,
                    "/" when Math.Abs(right) > 1e-12 => left / right,
                    "/" => throw new DivideByZeroException("Formula attempted to divide by zero."),
                    _ => throw new InvalidOperationException($"Formula operator '{token.Text}' is unsupported.")
                });
            }
            if (stack.Count != 1) throw new InvalidOperationException("Formula is incomplete.");
            return stack.Pop();
        }
    }
}
