/*
 * Turns every condition into C# text from its fetched value, operator and Value, then hands the
 * array and the first condition's AND flag to a CompilerRunner created in a new application
 * domain. The expressions are built before the domain exists, so a malformed range or an unknown
 * operator throws while no domain has been created yet. Any exception is logged and makes the
 * design not play, and the finally block unloads the domain whenever one was created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elnero.Playback.Client.Shared.EventLog;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.DynamicContentRefresh;
using TorroRen.Playlist.Interfaces;

namespace Player.Core.Services.DesignCondition
{
    /// <summary>
    /// The former evaluator, kept behind the UseLegacyDesignConditionEvaluator setting: each
    /// condition becomes a C# boolean expression, compiled and run by CompilerRunner in an
    /// application domain of its own (unloaded afterwards). Fetched text enters the expression only
    /// as an escaped string literal or as a parsed number. A missing value makes the condition
    /// false, as does any compile or run error.
    /// </summary>
    public class LegacyDesignConditionEvaluator : IDesignConditionEvaluator
    {
        private readonly ILogger _logger;
        private readonly PlayerEventLogger _playerEventLogger;

        public LegacyDesignConditionEvaluator(ILogger logger, PlayerEventLogger playerEventLogger)
        {
            _logger = logger;
            _playerEventLogger = playerEventLogger;
        }

        public bool EvaluateDesignConditions(IDesign d, List<DynamicContentRefreshInfo> conditionsWithValues)
        {
            var conditions = d.DesignConditions;
            if (conditions == null || !conditions.Any())
                return true;

            AppDomain domain = null;
            try
            {
                // ToArray forces every expression to be built here, so a FormatException from a
                // bad range or an ArgumentException from an unknown operator surfaces before a
                // domain is created and is caught below.
                var expressions = conditions.Select(c => ToExpression(c, DesignConditionValues.ActualValue(c, conditionsWithValues))).ToArray();

                domain = AppDomain.CreateDomain("DesignCondition" + Guid.NewGuid());
                // Creates the runner inside the new domain from the assembly that contains
                // CompilerRunner.
                var runner = (CompilerRunner)domain.CreateInstanceAndUnwrap(typeof(CompilerRunner).Assembly.FullName, typeof(CompilerRunner).FullName);
                return runner.Run(expressions, conditions.First().IsLogicalOperatorAnd);
            }
            catch (Exception ex)
            {
                _logger.Warn(string.Format("Design conditions of design {0} could not be evaluated", d.DesignID), ex);
                _playerEventLogger?.WriteApplicationError(ex, "Design condition could not be evaluated");
                return false;
            }
            finally
            {
                // Runs whether Run returned or threw; if CreateDomain itself failed, domain is
                // still null and there is nothing to unload.
                if (domain != null)
                    AppDomain.Unload(domain);
            }
        }

        private static string ToExpression(IDesignCondition condition, string actual)
        {
            // A condition with no fetched value becomes the literal false, so only that condition
            // fails and the other conditions are still compiled.
            if (actual == null)
                return "false";

            var expected = (condition.Value ?? string.Empty).Trim();
            if (condition.DesignConditionOperatorID == DesignConditionOperator.Range)
            {
                var bounds = DesignConditionValues.RangeBounds(expected);
                // e.g. a fetched value of 15 with Value "10;20" gives (15d >= 10d) && (15d <=
                // 20d).
                return string.Format("({0}) && ({1})", Comparison(actual, ">=", bounds[0]), Comparison(actual, "<=", bounds[1]));
            }

            return Comparison(actual, Operator(condition.DesignConditionOperatorID), expected);
        }

        private static string Operator(Guid operatorID)
        {
            if (operatorID == DesignConditionOperator.Equal) return "==";
            if (operatorID == DesignConditionOperator.NotEqual) return "!=";
            if (operatorID == DesignConditionOperator.LessThan) return "<";
            if (operatorID == DesignConditionOperator.LessThanOrEqual) return "<=";
            if (operatorID == DesignConditionOperator.GreaterThan) return ">";
            if (operatorID == DesignConditionOperator.GreaterThanOrEqual) return ">=";
            throw new ArgumentException("Unknown design condition operator " + operatorID);
        }

        /// <summary>
        /// Numbers are compared as numbers, anything else with string.Compare ignoring case.
        /// </summary>
        private static string Comparison(string actual, string op, string expected)
        {
            double actualNumber, expectedNumber;
            if (DesignConditionValues.TryParseNumber(actual, out actualNumber) && DesignConditionValues.TryParseNumber(expected, out expectedNumber))
            {
                // The "R" format keeps the double exact, and the d suffix keeps it a double
                // literal in the generated code; e.g. 0.5 becomes 0.5d.
                return string.Format("{0} {1} {2}", Literal(actualNumber), op, Literal(expectedNumber));
            }

            // e.g. a fetched value of Open, an expected value of open and the == operator give
            // string.Compare(@"Open", @"open", StringComparison.OrdinalIgnoreCase) == 0, which is
            // true.
            return string.Format("string.Compare({0}, {1}, StringComparison.OrdinalIgnoreCase) {2} 0", Literal(actual), Literal(expected), op);
        }

        private static string Literal(double number)
        {
            return number.ToString("R", CultureInfo.InvariantCulture) + "d";
        }

        /// <summary>
        /// A verbatim string literal: only the double quote needs escaping.
        /// </summary>
        private static string Literal(string text)
        {
            // In a verbatim literal a doubled quote stands for one quote, so a value such as say
            // "hi" becomes @"say ""hi""" and cannot end the literal early.
            return "@\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
