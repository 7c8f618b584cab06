/*
 * Keeps instrument tasks in a queue that is loaded from JSON and announces changes through Prism
 * events. AddTask appends a task and announces it. NextTask takes the head, and on an empty queue
 * publishes the completion event. ClearTasks empties the queue, aborts the scheduler thread and
 * publishes the cleared event. Restore loads a saved queue, discards it when a timed task is
 * stale, and lets TasksRestored announce it again. Scheduler publishes the start event once the
 * first timed task is due, then ends.
 */
using BranoTro.Common;
using BranoTro.Common.Event;
using log4net;
using Newtonsoft.Json;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Unity;

namespace BrineTo.DataModel
{
    /// <summary>
    /// Queue of instrument tasks, persisted as JSON through the private ScheduledTasks list. Tasks
    /// run in insertion order; a task with a ScheduledRunTime also starts a background thread, if
    /// none is running, that waits for the first timed task.
    /// </summary>
    public class ScheduledBranoTroTasks
    {
        #region Properties

        private readonly ILog LCLog = LogManager.GetLogger("General");

        /// <summary>
        /// This list is the only serialized state. [JsonProperty] lets Newtonsoft read and write it
        /// although it is private, and the same list instance is the lock object for every guarded
        /// access.
        /// </summary>
        [JsonProperty]
        private List<BranoTroTask> ScheduledTasks { get; set; } = new List<BranoTroTask>();

        /// <summary>
        /// The aggregator is resolved from the Unity container on every access, so the container
        /// must hold an IEventAggregator before any publishing method runs.
        /// </summary>
        private IEventAggregator EventAggregator =>
            (IEventAggregator)BranoTro.Common.UnityIoC.AppContainer.Resolve(typeof(IEventAggregator));

        #endregion Properties

        #region Fields

        private Thread _schedulerThread;

        #endregion Fields

        public void AddTask(BranoTroTask task)
        {
            // Duplicates are judged by TaskType alone, and only the new task's flag counts. With a
            // PostRun task queued, a second PostRun whose AllowDuplicateTasks is false is dropped
            // before any lock, event or thread start.
            if (!task.AllowDuplicateTasks && ScheduledTasks.FirstOrDefault(x => x.TaskType == task.TaskType) != null)
            {
                LCLog.Debug($"Duplicated task type found: {task.TaskType}, and not added to the queue.");
                return;
            }

            lock (ScheduledTasks)
            {
                ScheduledTasks.Add(task);
                LCLog.Debug($"Task added: {task.TaskType} / {task.Notification}");
            }

            // A silent task is still queued but publishes no TaskAddedToScheduleEvent.
            if (!task.Silent)
            {
                EventAggregator.GetEvent<TaskAddedToScheduleEvent>().Publish(task.Notification);
                LCLog.Debug($"Task notification: {task.Notification} is published.");
            }

            // A timed task starts the scheduler thread only when none is running, so the field
            // always holds the running thread and ClearTasks can abort it.
            if (task.ScheduledRunTime != null && (_schedulerThread == null || !_schedulerThread.IsAlive))
            {
                _schedulerThread = new Thread(Scheduler);
                _schedulerThread.Start();
                LCLog.Debug($"start scheduler thread by add task.");
            }
        }

        public void ClearTasks()
        {
            // On an empty queue this returns before the abort and the event, so a running
            // scheduler thread is left alone and no cleared event is sent.
            if ((ScheduledTasks == null) || (ScheduledTasks.Count == 0)) return;

            ScheduledTasks.Clear();

            if (_schedulerThread != null && _schedulerThread.IsAlive)
            {
                _schedulerThread.Abort();
            }
            _schedulerThread = null;

            EventAggregator.GetEvent<ScheduledTasksClearedEvent>().Publish();
            LCLog.Debug($"Scheduler tasks are cleared.");
        }

        public bool HaveTasks()
        {
            return ScheduledTasks.Count > 0;
        }

        public string GetNotification()
        {
            // Returns the head task's notification even when that task is silent.
            return !HaveTasks() ? "" : ScheduledTasks[0].Notification;
        }

        public double GetTotalDuration()
        {
            var duration = 0.0;
            lock (ScheduledTasks)
            {
                foreach (var task in ScheduledTasks)
                {
                    duration += task.Duration;
                }
            }

            return duration;
        }

        public BranoTroTask NextTask()
        {
            // An empty queue signals the end of the run, and every call made while it is empty
            // publishes the completion event again.
            if (!HaveTasks())
            {
                EventAggregator.GetEvent<ScheduledTasksCompletionEvent>().Publish();

                LCLog.Debug($"Scheduler task completion event is published.");
                return null;
            }

            var task = ScheduledTasks[0];

            lock (ScheduledTasks)
            {
                ScheduledTasks.RemoveAt(0);
            }

            return task;
        }

        public static ScheduledBranoTroTasks Restore(string fname)
        {
            ScheduledBranoTroTasks scheduledTasks;
            // A missing file yields an empty queue and no events. A file that deserializes to null
            // also gives an empty queue, and TasksRestored then returns at once.
            if (File.Exists(fname))
            {
                scheduledTasks = Serialization.FromJsonFile<ScheduledBranoTroTasks>(fname);
                if (scheduledTasks == null)
                {
                    scheduledTasks = new ScheduledBranoTroTasks();
                }
                // A timed task is stale if its time has passed or falls on another day of the
                // year. At 10:00, a task for 14:00 today is kept, while one for 09:00 today or
                // 14:00 tomorrow makes the queue stale.
                var clear = false;
                var now = DateTimeOffset.Now;
                foreach (var task in scheduledTasks.ScheduledTasks)
                {
                    if (task.ScheduledRunTime != null)
                    {
                        if ((now - task.ScheduledRunTime.Value).TotalSeconds > 0)
                        {
                            clear = true;
                        }
                    }

                    if (task.ScheduledRunTime != null)
                    {
                        if (now.DayOfYear != task.ScheduledRunTime.Value.DayOfYear)
                        {
                            clear = true;
                        }
                    }
                }

                // One stale timed task clears the whole queue, untimed tasks included.
                if (clear)
                {
                    scheduledTasks.ScheduledTasks.Clear();
                    scheduledTasks.LCLog.Debug($"Scheduled task is cleared because of it is out of date.");
                }

                scheduledTasks.TasksRestored();
            }
            else
            {
                scheduledTasks = new ScheduledBranoTroTasks();
            }

            return scheduledTasks;
        }

        private void TasksRestored()
        {
            if ((ScheduledTasks == null) || (ScheduledTasks.Count == 0)) return;

            LCLog.Debug($"Restoring scheduled tasks...");

            BranoTroTask firstVisibleTask = null;
            foreach (var task in ScheduledTasks)
            {
                if (!task.Silent)
                {
                    firstVisibleTask = task;
                    break;
                }
            }

            if (firstVisibleTask != null)
            {
                EventAggregator.GetEvent<TaskAddedToScheduleEvent>().Publish(firstVisibleTask.Notification);
                LCLog.Debug($"Task notification: {firstVisibleTask.Notification} is published.");
            }

            // The thread starts only when the first non-silent task is timed. Timed tasks that are
            // silent, or that come after an untimed visible task, restore without a scheduler
            // thread.
            if ((firstVisibleTask != null) && (firstVisibleTask.ScheduledRunTime != null))
            {
                _schedulerThread = new Thread(Scheduler);
                _schedulerThread.Start();
                LCLog.Debug($"start scheduler thread by restore task.");
            }
        }

        private void Scheduler()
        {
            // Rechecks the first timed task under the lock until its run time has passed. While no
            // timed task is queued, the loop keeps polling.
            while (true)
            {
                BranoTroTask scheduledTask = null;

                lock (ScheduledTasks)
                {
                    scheduledTask = ScheduledTasks.Find(x => x.ScheduledRunTime != null);
                }

                if (scheduledTask != null)
                {
                    if ((DateTimeOffset.Now - scheduledTask.ScheduledRunTime.Value).TotalSeconds > 0)
                    {
                        break;
                    }
                }
            }

            // The event is published once and then the thread ends, so IsAlive turns false and the
            // next timed AddTask starts a new thread.
            EventAggregator.GetEvent<ScheduledTasksToStartEvent>().Publish();
            LCLog.Debug($"Tasks scheduler sent the task to start event.");
        }
    }
}
