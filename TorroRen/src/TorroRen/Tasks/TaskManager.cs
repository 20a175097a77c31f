/*
 * Stores task instances from the CMS in CoreTasks and each outcome in CoreTaskLog. An instance
 * counts as done once it has any log row. Initialise and SaveTasks schedule every instance without
 * one as a one-shot kernel job named after its TaskInstanceID. That job maps TaskID to a built-in
 * task, runs it with the JSON parameters, and logs Success or Failed. PurgeTaskLogs later removes
 * logged outcomes together with their instances, and times are stored as time_t.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Elnero.Playback.Client.Shared.Extensions;
using Elnero.Playback.Client.Shared.Kernel;
using Elnero.Playback.Client.Shared.Logging;
using Elnero.Playback.Client.Shared.Tasks;
using Elnero.Playback.Client.Shared.Tasks.Enumerations;
using Elnero.Playback.Client.Shared.Tasks.Interfaces;
using Elnero.Playback.Client.Shared.Tasks.Models;
using Elnero.Playback.Client.Shared.Tasks.Tasks;
using Hyena;
using Newtonsoft.Json;
using TorroRen.ServiceStack;

namespace TorroRen.Tasks
{
	/// <summary>
	/// Keeps the CMS's task instances in CoreTasks and their outcomes in CoreTaskLog. Each instance
	/// without an outcome runs once, as a kernel job at its Run time (or at once when Immediately).
	/// Times are stored as time_t.
	/// </summary>
	internal class TaskManager : ITaskManager
	{
		private static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Makes the existing-job check and the job submission in Schedule atomic, so Initialise
		/// and SaveTasks cannot submit the same instance twice.
		/// </summary>
		private readonly object _mutex = new object();

		public void Initialise()
		{
			// Instances saved by an earlier run that never ran are scheduled again.
			List<TaskInstance> pending;
			using (var dalc = ServiceManager.DatabaseService.CreateDalc())
			{
				pending = dalc.Query(
					"select TaskInstanceID, TaskID, Run, Immediately, Parameters from CoreTasks where TaskInstanceID not in (select TaskInstanceID from CoreTaskLog)",
					r => new TaskInstance
					{
						TaskInstanceID = r.GetValue<Guid>("TaskInstanceID"),
						TaskID = r.GetValue<string>("TaskID"),
						Run = DateTimeUtil.FromTimeT(r.GetValue<long>("Run")),
						Immediately = r.GetValue<bool>("Immediately"),
						Parameters = r.GetValue<string>("Parameters")
					}).ToList();
			}

			// Scheduling happens after the connection is disposed. Instances whose Run time has
			// passed are passed to the scheduler unchanged.
			pending.ForEach(Schedule);
		}

		public IEnumerable<TaskInstanceLog> LoadTaskLogs()
		{
			using (var dalc = ServiceManager.DatabaseService.CreateDalc())
			{
				return dalc.Query("select TaskInstanceID, Ran, Status, Result, Exception from CoreTaskLog order by Ran",
					r => new TaskInstanceLog
					{
						TaskInstanceID = r.GetValue<Guid>("TaskInstanceID"),
						Ran = DateTimeUtil.FromTimeT(r.GetValue<long>("Ran")),
						Status = (Status)r.GetValue<int>("Status"),
						Result = r.GetValue<string>("Result"),
						Exception = r.GetValue<string>("Exception")
					});
			}
		}

		/// <summary>
		/// Saves the instances and schedules those that have not run yet and are not scheduled already.
		/// </summary>
		public void SaveTasks(IList<TaskInstance> tasks)
		{
			List<Guid> ran;
			using (var dalc = ServiceManager.DatabaseService.CreateDalc())
			{
				// SQLite's insert or replace overwrites a conflicting row, so an instance sent
				// again replaces its stored copy instead of failing.
				dalc.Update("insert or replace into CoreTasks ( TaskInstanceID, TaskID, Run, Immediately, Parameters ) values ( @TaskInstanceID, @TaskID, @Run, @Immediately, @Parameters )",
					tasks,
					(t, d) => new List<IDbDataParameter>
					{
						d.CreateInParameter("@TaskInstanceID", DbType.Guid),
						d.CreateInParameter("@TaskID", DbType.String),
						d.CreateInParameter("@Run", DbType.Int64),
						d.CreateInParameter("@Immediately", DbType.Boolean),
						d.CreateInParameter("@Parameters", DbType.String)
					},
					(t, p) =>
					{
						p.First(x => x.ParameterName == "@TaskInstanceID").Value = t.TaskInstanceID;
						p.First(x => x.ParameterName == "@TaskID").Value = t.TaskID;
						// time_t holds whole seconds, so sub-second parts of Run are dropped.
						p.First(x => x.ParameterName == "@Run").Value = DateTimeUtil.ToTimeT(t.Run);
						p.First(x => x.ParameterName == "@Immediately").Value = t.Immediately;
						// A null Parameters is stored as DBNull. Execute later treats null or
						// empty as no parameters.
						p.First(x => x.ParameterName == "@Parameters").Value = (object)t.Parameters ?? DBNull.Value;
					});

				// Read after the upsert on the same connection, so it reflects every outcome
				// logged so far.
				ran = dalc.Query("select TaskInstanceID from CoreTaskLog", r => r.GetValue<Guid>("TaskInstanceID")).ToList();
			}

			// Instances with an outcome are skipped here, and Schedule also skips instances that
			// already have a job.
			foreach (var task in tasks.Where(t => !ran.Contains(t.TaskInstanceID)))
			{
				Schedule(task);
			}
		}

		/// <summary>
		/// Removes the outcomes the server has logged (Ran up to logged) and their instances.
		/// </summary>
		public void PurgeTaskLogs(long logged)
		{
			using (var dalc = ServiceManager.DatabaseService.CreateDalc())
			{
				// Must run before the CoreTaskLog delete, because its subquery reads the log. In
				// the reverse order, the instances would lose their log rows and Initialise would
				// reschedule them.
				dalc.Execute("delete from CoreTasks where TaskInstanceID in (select TaskInstanceID from CoreTaskLog where Ran <= @Logged)",
					dalc.CreateInParameter("@Logged", DbType.Int64, logged).AsEnumerable());
				dalc.Execute("delete from CoreTaskLog where Ran <= @Logged",
					dalc.CreateInParameter("@Logged", DbType.Int64, logged).AsEnumerable());
			}
		}

		private void Schedule(TaskInstance task)
		{
			// The job name is the deduplication key across all scheduling paths.
			var jobName = "Task." + task.TaskInstanceID;
			lock (_mutex)
			{
				if (Scheduling.Scheduler.TryGetJobByName(jobName) != null)
				{
					return;
				}

				var job = new KernelJob<TaskInstance>(jobName) { Data = task };
				// Immediately ignores Run and starts now. Either way the job runs only once.
				job.Run.From(task.Immediately ? DateTime.Now : task.Run).Once();
				Scheduling.Scheduler.SubmitJob(job, (KernelJob j, TaskInstance t) => Execute(t));
			}

			// Logged outside the lock. Immediate tasks print once instead of a time.
			Logger.InfoFormat("Task [{0}] ({1}) scheduled to run at [{2}]", task.TaskID, task.TaskInstanceID, task.Immediately ? "once" : task.Run.ToString("o"));
		}

		/// <summary>
		/// Runs the task named by TaskID with the instance's JSON parameters and logs Success with
		/// its result, or Failed with the error.
		/// </summary>
		internal void Execute(TaskInstance instance)
		{
			try
			{
				// The JSON must be a flat string-to-string object. Any other shape throws, and the
				// catch logs the instance as Failed.
				var parameters = string.IsNullOrEmpty(instance.Parameters)
					? new Dictionary<string, string>()
					: JsonConvert.DeserializeObject<Dictionary<string, string>>(instance.Parameters);

				// Unknown TaskIDs throw below, so they are also recorded as Failed rather than
				// silently dropped.
				var task = CreateTask(instance.TaskID);
				if (task == null)
				{
					throw new TaskException("Unknown task [" + instance.TaskID + "]");
				}

				TaskValidator.ValidateTaskParameters(task, parameters);

				// Success is logged with no result before the task runs. If the task then throws,
				// the catch logs Failed for the same instance.
				if (task.MarkDoneBeforeExecuting)
				{
					Log(instance, Status.Success, null, null);
					task.Execute(task, parameters);
				}
				else
				{
					// Execute's return value becomes the logged Result. Nothing is logged until it
					// returns.
					Log(instance, Status.Success, task.Execute(task, parameters), null);
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Task [" + instance.TaskID + "] (" + instance.TaskInstanceID + ") failed", ex);
				// ex.ToString keeps the stack trace. If this Log call itself throws, the exception
				// leaves Execute.
				Log(instance, Status.Failed, null, ex.ToString());
			}
		}

		private static ITask CreateTask(string taskID)
		{
			CommonTasks commonTask;
			// Case-insensitive, so "restartclient" matches RestartClient. Numeric strings also
			// parse, and unlisted values reach the default branch.
			if (!Enum.TryParse(taskID, true, out commonTask))
			{
				return null;
			}

			switch (commonTask)
			{
				case CommonTasks.ConfigurationGetValue:
					return new ConfigurationGetValueTask
					{
						Execute = (t, p) => ServiceManager.ConfigurationService.GetValue(p["Name"], p["Key"])
					};
				case CommonTasks.ConfigurationSetValue:
					return new ConfigurationSetValueTask
					{
						Execute = (t, p) =>
						{
							ServiceManager.ConfigurationService.SetValue(p["Name"], p["Key"], p["Value"]);
							// The written value doubles as the logged result.
							return p["Value"];
						}
					};
				case CommonTasks.RestartClient:
					return new RestartClientTask
					{
						Execute = (t, p) =>
						{
							Application.Restart();
							return null;
						}
					};
				default:
					return null;
			}
		}

		private void Log(TaskInstance instance, Status status, string result, string exception)
		{
			Logger.InfoFormat("Task [{0}] ({1}) {2}", instance.TaskID, instance.TaskInstanceID, status);

			using (var dalc = ServiceManager.DatabaseService.CreateDalc())
			{
				dalc.Execute("insert or replace into CoreTaskLog ( TaskInstanceID, Ran, Status, Result, Exception ) values ( @TaskInstanceID, @Ran, @Status, @Result, @Exception )",
					new List<IDbDataParameter>
					{
						dalc.CreateInParameter("@TaskInstanceID", DbType.Guid, instance.TaskInstanceID),
						dalc.CreateInParameter("@Ran", DbType.Int64, DateTimeUtil.ToTimeT(DateTime.Now)),
						dalc.CreateInParameter("@Status", DbType.Int32, (int)status),
						dalc.CreateInParameter("@Result", DbType.String, (object)result ?? DBNull.Value),
						dalc.CreateInParameter("@Exception", DbType.String, (object)exception ?? DBNull.Value)
					});
			}
		}

		public void Dispose()
		{
		}
	}
}
