using System;
using System.Linq;
using Agatha.Common;
using Elnero.Playback.Client.Shared.Tasks.Models;
using Hyena;
using TorroRen.Common;
using TorroRen.ServiceStack;

namespace TorroRen.Tasks
{
	/// <summary>
	/// Runs the remote tasks the CMS sends at check-in and reports their outcomes on the next one.
	/// </summary>
	public class TaskService : IInitialiseService, IRequestResponseService, IDisposable
	{
		private ITaskManager _taskManager;
		private bool _disposed;

		string IService.ServiceName
		{
			get { return "TorroRen.Tasks.TaskService"; }
		}

		void IInitialiseService.Initialise()
		{
			_taskManager = new TaskManager();
			_taskManager.Initialise();
		}

		Request IRequestResponseService.GetRequest()
		{
			return new TaskRequest
			{
				TaskLogs = _taskManager.LoadTaskLogs().Select(l => new TaskLog
				{
					TaskInstanceID = l.TaskInstanceID,
					Ran = DateTimeUtil.ToTimeT(l.Ran),
					Status = (int)l.Status,
					Result = l.Result,
					Exception = l.Exception
				}).ToList()
			};
		}

		/// <summary>
		/// The logs up to Logged have reached the server and are purged; the tasks are saved and scheduled.
		/// </summary>
		void IRequestResponseService.OnResponse(Response response)
		{
			var taskResponse = response as TaskResponse;
			if (taskResponse == null || taskResponse.HasError)
			{
				return;
			}

			_taskManager.PurgeTaskLogs(taskResponse.Logged);

			if (taskResponse.HasTasks)
			{
				_taskManager.SaveTasks(taskResponse.Tasks.Select(t => new TaskInstance
				{
					TaskInstanceID = t.TaskInstanceID,
					TaskID = t.TaskID,
					Run = DateTimeUtil.FromTimeT(t.Run),
					Immediately = t.Immediately,
					Parameters = t.Parameters
				}).ToList());
			}
		}

		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			_taskManager?.Dispose();
			_disposed = true;
		}
	}
}
