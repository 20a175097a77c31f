/*
 * Disposable task store visible only inside its assembly: it initialises, loads task logs, saves
 * tasks and purges logs by a long value.
 */
using System;
using System.Collections.Generic;
using Elnero.Playback.Client.Shared.Tasks.Models;

namespace TorroRen.Tasks
{
	interface ITaskManager : IDisposable
	{
		void Initialise();
		IEnumerable<TaskInstanceLog> LoadTaskLogs();
		void SaveTasks(IList<TaskInstance> tasks);
		void PurgeTaskLogs(long logged);
	}
}
