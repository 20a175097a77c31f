/*
 * Service wrapper that creates an event logger and a design-condition evaluator in Initialise.
 * Each EvaluateDesignConditions call then goes to that evaluator, or to a newly built legacy
 * evaluator when the UseLegacyDesignConditionEvaluator setting in section
 * Elnero.Splash.DesignCondition is "true". Initialise must run first, because both paths use the
 * logger it creates.
 */
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.EventLog;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.DynamicContentRefresh;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using Player.Core.Services.DynamicContent;

namespace Player.Core.Services.DesignCondition
{
    public class DesignConditionService : IInitialiseService, IService, IRegisterOnDemandService
    {
        static readonly ILogger Logger = LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod()
                                                                   .DeclaringType );

        /// <summary>
        /// Static, so the evaluator from the most recent Initialise on any instance is shared by
        /// every instance.
        /// </summary>
        static IDesignConditionEvaluator _evaluator;

        PlayerEventLogger _playerEventLogger;

        public string ServiceName => "Elnero.Splash.Player.DesignCondition.DesignConditionService";

        public void Initialise()
        {
            _playerEventLogger = new PlayerEventLogger( ServiceManager.EventLogService, DynamicContentService.EventSourceID );

            _evaluator = new DesignConditionEvaluator( Logger, _playerEventLogger );
        }

        public bool EvaluateDesignConditions( IDesign d, List< DynamicContentRefreshInfo > conditionsWithValues )
        {
            // We default to use the new condition evaluator
            // incase there are bugs, we can use the old one, through config
            if ( ServiceManager.ConfigurationService.GetValue( "Elnero.Splash.DesignCondition", "UseLegacyDesignConditionEvaluator", "false" ) == "true" )
            {
                var legacyEvaluator = new LegacyDesignConditionEvaluator( Logger, _playerEventLogger );
                return legacyEvaluator.EvaluateDesignConditions( d, conditionsWithValues );
            }

            return _evaluator.EvaluateDesignConditions( d, conditionsWithValues );
        }
    }
}
