using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Elnero.Playback.Client.Shared.EventLog;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.DynamicContentRefresh;
using TorroRen.Playlist.Interfaces;

namespace Player.Core.Services.DesignCondition
{
    /// <summary>
    /// Decides whether a design may play from its design conditions: each condition compares the
    /// dynamic content fetched for it (its Value, as text) with the condition's Value through the
    /// condition's operator. The conditions of a design are joined with AND when the first one says
    /// so, otherwise with OR. A design without conditions plays; a condition without a fetched value
    /// is not met.
    /// </summary>
    public class DesignConditionEvaluator : IDesignConditionEvaluator
    {
        private readonly ILogger _logger;
        private readonly PlayerEventLogger _playerEventLogger;

        public DesignConditionEvaluator(ILogger logger, PlayerEventLogger playerEventLogger)
        {
            _logger = logger;
            _playerEventLogger = playerEventLogger;
        }

        public bool EvaluateDesignConditions(IDesign d, List<DynamicContentRefreshInfo> conditionsWithValues)
        {
            var conditions = d.DesignConditions;
            if (conditions == null || !conditions.Any())
                return true;

            var isLogicalOperatorAnd = conditions.First().IsLogicalOperatorAnd;
            foreach (var condition in conditions)
            {
                bool met;
                try
                {
                    var actual = DesignConditionValues.ActualValue(condition, conditionsWithValues);
                    met = actual != null && IsMet(actual, condition.DesignConditionOperatorID, condition.Value);
                }
                catch (Exception ex)
                {
                    _logger.Warn(string.Format("Design condition {0} of design {1} could not be evaluated", condition.DesignConditionID, d.DesignID), ex);
                    _playerEventLogger?.WriteApplicationError(ex, "Design condition could not be evaluated");
                    met = false;
                }

                if (met && !isLogicalOperatorAnd)
                    return true;
                if (!met && isLogicalOperatorAnd)
                    return false;
            }

            return isLogicalOperatorAnd;
        }

        private static bool IsMet(string actual, Guid operatorID, string expected)
        {
            expected = (expected ?? string.Empty).Trim();

            if (operatorID == DesignConditionOperator.Range)
            {
                var bounds = DesignConditionValues.RangeBounds(expected);
                return Compare(actual, bounds[0]) >= 0 && Compare(actual, bounds[1]) <= 0;
            }

            var comparison = Compare(actual, expected);
            if (operatorID == DesignConditionOperator.Equal)
                return comparison == 0;
            if (operatorID == DesignConditionOperator.NotEqual)
                return comparison != 0;
            if (operatorID == DesignConditionOperator.LessThan)
                return comparison < 0;
            if (operatorID == DesignConditionOperator.LessThanOrEqual)
                return comparison <= 0;
            if (operatorID == DesignConditionOperator.GreaterThan)
                return comparison > 0;
            if (operatorID == DesignConditionOperator.GreaterThanOrEqual)
                return comparison >= 0;

            throw new ArgumentException("Unknown design condition operator " + operatorID);
        }

        /// <summary>
        /// Numbers compare as numbers, anything else as text ignoring case.
        /// </summary>
        private static int Compare(string actual, string expected)
        {
            double actualNumber, expectedNumber;
            if (DesignConditionValues.TryParseNumber(actual, out actualNumber) && DesignConditionValues.TryParseNumber(expected, out expectedNumber))
                return actualNumber.CompareTo(expectedNumber);

            return string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// What both evaluators read from a condition and its fetched dynamic content.
    /// </summary>
    internal static class DesignConditionValues
    {
        /// <summary>
        /// The fetched value of the condition as trimmed text; null when nothing was fetched.
        /// </summary>
        internal static string ActualValue(IDesignCondition condition, List<DynamicContentRefreshInfo> conditionsWithValues)
        {
            var info = conditionsWithValues?.FirstOrDefault(x => x.PrimaryKeyID == condition.DesignConditionID);
            if (info?.Value == null || info.Value.Length == 0)
                return null;

            return Encoding.Default.GetString(info.Value).Trim();
        }

        /// <summary>
        /// A range is written "min;max" (a comma or a pipe also separates).
        /// </summary>
        internal static string[] RangeBounds(string range)
        {
            var bounds = (range ?? string.Empty).Split(new[] { ';', '|', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            if (bounds.Length != 2)
                throw new FormatException("A range condition needs two bounds: " + range);
            return bounds;
        }

        internal static bool TryParseNumber(string value, out double number)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}
