// Stand-in for the expression evaluator (ExpressionEvaluator.Eval) the models layers use: it hands the
// work to the CodingSeb.ExpressionEvaluator package.
namespace ExpressionEvaluator
{
    using System;
    using System.Globalization;

    public class Eval
    {
        /// <summary>
        /// The value of an arithmetic expression, such as "2 * (3.5 + 1)", as a boxed double.
        /// </summary>
        public object Execute(string expression)
        {
            // Numbers are read in the invariant culture, the evaluator's default.
            var evaluator = new CodingSeb.ExpressionEvaluator.ExpressionEvaluator
            {
                OptionForceIntegerNumbersEvaluationsAsDoubleByDefault = true,
            };
            return Convert.ToDouble(evaluator.Evaluate(expression), CultureInfo.InvariantCulture);
        }
    }
}
