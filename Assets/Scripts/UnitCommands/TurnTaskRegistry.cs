using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Units;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Учёт задач юнитов на текущий ход (сервер).
    ///
    /// Реестр хранит все учтённые на ходу задачи, активные и фоновые. Он считает
    /// активные задачи и ведёт оценку времени конца хода.
    /// </summary>
    public class TurnTaskRegistry
    {
        /// <summary>
        /// Holds active and background tasks alike; only active ones count in ActiveCount and push
        /// the end estimate.
        /// </summary>
        private readonly List<UnitTask> tasks = new List<UnitTask>();

        public int ActiveCount { get; private set; }
        public int Count => tasks.Count;
        public IReadOnlyList<UnitTask> Tasks => tasks;

        public double TurnStartTime { get; private set; }
        public double EstimatedEndTime { get; private set; }

        /// <summary>
        /// Never negative: the estimate only moves forward from TurnStartTime.
        /// </summary>
        public float EstimatedDuration => Mathf.Max(0f, (float)(EstimatedEndTime - TurnStartTime));

        /// <summary>Факт/оценка минимального времени хода выросли (для табло таймера).</summary>
        public event Action OnEstimateChanged;

        /// <summary>
        /// Resets only the timing; the registered tasks and ActiveCount stay as they are.
        /// </summary>
        public void BeginTurn(double now)
        {
            TurnStartTime = now;
            EstimatedEndTime = now;
        }

        public void Register(UnitTask task, double now)
        {
            // A repeat Register is ignored, so startTime and the count are not touched twice.
            if (task == null || tasks.Contains(task))
            {
                return;
            }
            task.startTime = now;
            tasks.Add(task);
            // Background tasks stay listed but change neither the count nor the estimate.
            if (!task.IsActive)
            {
                return;
            }
            ActiveCount++;
            // Example: turn begins at 10, a 3 s task registered at 12 gives 15; a 1 s task at 13
            // gives 14 and leaves 15.
            ExtendEstimate(now + task.estimatedDuration);
        }

        public void Unregister(UnitTask task)
        {
            if (task == null || !tasks.Remove(task))
            {
                return;
            }
            // Uses the task's kind at removal time. Removing never lowers the estimate.
            if (task.IsActive)
            {
                // Clamped so the count cannot drop below zero.
                ActiveCount = Mathf.Max(0, ActiveCount - 1);
            }
        }

        /// <summary>Сдвинуть оценку конца хода, только если новая оценка больше прежней.</summary>
        private void ExtendEstimate(double newEnd)
        {
            if (newEnd <= EstimatedEndTime)
            {
                return;
            }
            EstimatedEndTime = newEnd;
            OnEstimateChanged?.Invoke();
        }

        /// <summary>
        /// Принудительно остановить все учтённые задачи и очистить реестр.
        /// </summary>
        public void StopAll()
        {
            // Loops over a copy, so changes to the list while stopping cannot break the loop.
            foreach (var task in tasks.ToList())
            {
                try
                {
                    if (task.unit != null)
                    {
                        task.unit.StopTask(task);
                    }
                    else
                    {
                        StopOrphan(task);
                    }
                }
                catch (Exception e)
                {
                    // One failed stop is logged, and the remaining tasks are still stopped.
                    Debug.LogError("[TurnTaskRegistry] Не удалось остановить задачу " + task + ": " + e);
                }
            }
            // Everything is dropped afterwards, whether or not its stop succeeded.
            tasks.Clear();
            ActiveCount = 0;
        }

        /// <summary>
        /// Остановка задачи без UnitData — напрямую у корутины,
        /// по тем же полям, что `UnitData.StopTask`.
        /// </summary>
        private void StopOrphan(UnitTask task)
        {
            // Without an owner there is nothing to stop the coroutines on.
            if (task.owner == null)
            {
                return;
            }
            if (task.wrapperHandle != null)
            {
                task.owner.StopCoroutine(task.wrapperHandle);
            }
            if (task.handle != null)
            {
                task.owner.StopCoroutine(task.handle);
            }
        }

        /// <summary>
        /// Учтённые сейчас активные задачи.
        /// </summary>
        public IEnumerable<UnitTask> ActiveTasks()
        {
            // Lazy: the filter reads the list when the result is enumerated, not when this is
            // called.
            return tasks.Where(t => t.IsActive);
        }
    }
}
