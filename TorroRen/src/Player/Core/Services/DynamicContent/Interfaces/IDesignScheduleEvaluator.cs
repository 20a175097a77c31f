/*
 * Contract visible only inside its assembly that reduces a list of design schedule items to one
 * boolean result.
 */
using System.Collections.Generic;
using TorroRen.Playlist.Interfaces;

namespace Player.Core.Services.DynamicContent.Interfaces
{
    internal interface IDesignScheduleEvaluator
    {
        bool EvaluateDesignSchedule(List<IDesignScheduleItem> designScheduleItems);
    }
}
