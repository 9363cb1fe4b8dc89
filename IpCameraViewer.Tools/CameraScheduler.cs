/*
 * Keeps one scheduler object per camera id and turns that camera's recording schedule into Quartz
 * cron jobs that raise start and stop events. GetInstance creates or reuses the object, and either
 * way ResetSettings rebuilds the camera's jobs from CameraProperties: it deletes every job in the
 * camera's group, then schedules one start job and one end job per schedule range. Each job's data
 * map carries the owning CameraScheduler and the MethodInfo of FireStart or FireStop. JobExecutor
 * invokes that method when the trigger fires, which raises TimeToStartRecord or TimeToEndRecord.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using ck;
using Monitoring;
using Quartz;
using Quartz.Impl;

namespace IpCameraViewer.Tools
{
	public class CameraScheduler
	{
		/// <summary>
		/// Shared by all callers and keyed by camera id; entries are added here but never removed.
		/// </summary>
		static IDictionary<long, CameraScheduler> instances = new Dictionary<long, CameraScheduler>();
		long cameraId;

		CameraScheduler(long cameraId)
		{
			this.cameraId = cameraId;
		}

		/// <summary>
		/// A reused instance keeps its event subscribers, and its jobs are rebuilt from the current
		/// properties on every call, so calling this again after a settings change reschedules the
		/// camera.
		/// </summary>
		public static CameraScheduler GetInstance(long cameraId)
		{
			CameraScheduler result = null;

			if (instances.ContainsKey(cameraId))
			{
				result = instances[cameraId];
				result.ResetSettings();
			}
			else
			{
				result = new CameraScheduler(cameraId);
				instances.Add(cameraId, result);
				result.Init();
			}

			return result;
		}

		void Init()
		{
			ResetSettings();
		}

		void ResetSettings()
		{
			try
			{
				// Old jobs go first so a changed timetable does not leave stale triggers behind, and
				// a missing or disabled camera keeps none.
				RemoveJobs();

				var cameraProperties = CameraProperties.GetInstance(cameraId, true);
				// Returning here leaves the camera with no jobs, because RemoveJobs has already
				// run.
				if ((cameraProperties == null) || (!cameraProperties.IsEnabled))
					return;

				if (cameraProperties.IsRecordingScheduleSet == false)
					return;

				// The default scheduler is one process-wide instance, started only when some
				// camera has a non-empty schedule.
				IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().GetAwaiter().GetResult();
				var schedule = cameraProperties.RecordingSchedule;
				if ((schedule != null) && (schedule.Count > 0) && !scheduler.IsStarted)
					scheduler.Start().GetAwaiter().GetResult();

				foreach (var range in schedule)
				{
					// For camera 7, Monday (1) and start 08:30, the name joins "7", "1" and
					// "30600000" with cw.Bv(). Two ranges with the same day and start time give
					// the same name.
					var jobName = cameraId.ToString() + cw.Bv() + ((int)range.DayOfWeek).ToString() + cw.Bv() + range.TimeFrom.TotalMilliseconds.ToString();
					// Every job of one camera shares this group, which is what RemoveJobs matches
					// on.
					var groupName = cw.BW() + cameraId.ToString();
					var onStartJobName = cw.Bw() + jobName;
					var onEndJobName = cw.BX() + jobName;

					var onStartData = new Dictionary<string, object>();
					onStartData.Add(cw.Bx(), this);
					// A MethodInfo is stored instead of a delegate, and JobExecutor invokes it on
					// the instance stored under cw.Bx().
					onStartData.Add(cw.BY(), new Action(FireStart).Method);
					var onStartDataMap = new JobDataMap((IDictionary<string, object>)onStartData);
					var onStartJob = JobBuilder.Create<JobExecutor>()
						.WithIdentity(onStartJobName, groupName)
						.UsingJobData(onStartDataMap)
						.Build();

					var onStart = TriggerBuilder.Create()
						.WithIdentity(cw.By() + jobName, groupName)
						.StartNow()
						.WithSchedule(
							CronScheduleBuilder
								.AtHourAndMinuteOnGivenDaysOfWeek(range.TimeFrom.Hours, range.TimeFrom.Minutes, range.DayOfWeek)
								.WithMisfireHandlingInstructionDoNothing())
						.Build();
					scheduler.ScheduleJob(onStartJob, onStart).GetAwaiter().GetResult();

					var onEndData = new Dictionary<string, object>();
					onEndData.Add(cw.Bx(), this);
					onEndData.Add(cw.BY(), new Action(FireStop).Method);
					var onEndDataMap = new JobDataMap((IDictionary<string, object>)onEndData);
					var onEndJob = JobBuilder.Create<JobExecutor>()
						.WithIdentity(onEndJobName, groupName)
						.UsingJobData(onEndDataMap)
						.Build();

					ITrigger onEnd = null;
					// Ranges ending at 23:59 use a cron string built from cw.BZ(). The day is
					// DayOfWeek + 1 because Quartz cron counts Sunday as 1 while .NET counts it as
					// 0, so Saturday (6) becomes 7.
					if ((range.TimeTo.Hours == 23) && (range.TimeTo.Minutes == 59))
					{
						var cron = string.Format(cw.BZ(), range.TimeTo.Minutes, range.TimeTo.Hours, (int)(range.DayOfWeek) + 1);
						onEnd = TriggerBuilder.Create()
								.WithIdentity(cw.Bz() + jobName, groupName)
								.StartNow()
								.WithCronSchedule(cron, x => x.WithMisfireHandlingInstructionDoNothing())
								.Build();
					}
					else
					{
						onEnd = TriggerBuilder.Create()
								.WithIdentity(cw.Bz() + jobName, groupName)
								.StartNow()
								.WithSchedule(
									CronScheduleBuilder
										.AtHourAndMinuteOnGivenDaysOfWeek(range.TimeTo.Hours, range.TimeTo.Minutes, range.DayOfWeek)
										.WithMisfireHandlingInstructionDoNothing())
								.Build();
					}

					scheduler.ScheduleJob(onEndJob, onEnd).GetAwaiter().GetResult();
				}
			}
			catch (Exception exc)
			{
				Logger.Error(exc);
			}
		}

		/// <summary>
		/// Has no awaits, so it runs synchronously. Deleting a Quartz job also removes its
		/// triggers.
		/// </summary>
		public async void RemoveJobs()
		{
			try
			{
				IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().GetAwaiter().GetResult();
				var jobKeys = scheduler.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<JobKey>.GroupEquals(cw.BW() + cameraId.ToString())).GetAwaiter().GetResult();
				foreach (var jobKey in jobKeys)
				{
					scheduler.DeleteJob(jobKey).GetAwaiter().GetResult();
				}
			}
			catch (Exception exc)
			{
				Logger.Error(exc);
			}
		}

		public long CameraId
		{
			get
			{
				return cameraId;
			}
		}

		/// <summary>
		/// Returns true when no schedule applies: missing properties, no schedule set, or a null or
		/// empty schedule. IsEnabled is not consulted here.
		/// </summary>
		public static bool IsDateTimeAllowed(long cameraId, DateTime dateTime)
		{
			var result = true;
			var cameraProperties = CameraProperties.GetInstance(cameraId, true);
			if ((cameraProperties != null) && (cameraProperties.IsRecordingScheduleSet) && (cameraProperties.RecordingSchedule != null) && (cameraProperties.RecordingSchedule.Count > 0))
			{
				result = MediaUtils.IsDateTimeAllowed(cameraProperties.RecordingSchedule, dateTime);
			}
			return result;
		}

		public event EventHandler TimeToStartRecord;
		public event EventHandler TimeToEndRecord;

		/// <summary>
		/// Called through JobExecutor on a Quartz worker thread, so handlers run there and not on
		/// the UI thread.
		/// </summary>
		public void FireStart()
		{
			if (TimeToStartRecord != null)
				TimeToStartRecord(this, EventArgs.Empty);
		}
		public void FireStop()
		{
			if (TimeToEndRecord != null)
				TimeToEndRecord(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Quartz creates this type for each firing and reads the owner and method from the merged data
	/// map.
	/// </summary>
	public class JobExecutor : IJob
	{
		public Task Execute(IJobExecutionContext context)
		{
			var dataMap = context.MergedJobDataMap;
			var owner = (CameraScheduler)dataMap[cw.Bx()];
			var method = (MethodInfo)dataMap[cw.BY()];
			// Arguments are null because FireStart and FireStop take none; an exception thrown by
			// a handler reaches Quartz wrapped in TargetInvocationException.
			method.Invoke(owner, null);
			return Task.CompletedTask;
		}
	}
}
