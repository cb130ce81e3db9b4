using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Units;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Запись одной задачи юнита на ходу: и результат работы команды, и фоновая задача
    /// (атака в просмотре, реакция).
    /// Учёт ведёт `TurnTaskRegistry`.
    /// </summary>
    public class UnitTask
    {
        /// <summary>
        /// Максимальная глубина вложенности задач.
        /// </summary>
        public const int MaxDepth = 4;

        public UnitCommand command;
        public UnitData unit;
        public MonoBehaviour owner;       // На ком была запущена корутина
        public IEnumerator routine;       // То, что запускали
        public Coroutine handle;          // Ручка внутреннего старта

        /// <summary>
        /// Вторая корутина — обёртка задачи. Остановка задачи гасит и её.
        /// </summary>
        public Coroutine wrapperHandle;
        /// <summary>
        /// Read by the registry on Register and Unregister, so a change while registered leaves
        /// ActiveCount off.
        /// </summary>
        public TaskKind kind;
        /// <summary>
        /// Both strings are only used for logs and ToString.
        /// </summary>
        public string source = "";        // Ветка кода, которая запустила задачу (в лог)
        public string commandName = "routine";

        /// <summary>
        /// Дочерние задачи этой задачи.
        /// </summary>
        public readonly List<UnitTask> children = new List<UnitTask>();
        public UnitTask parent;

        /// <summary>
        /// Оценка минимального времени реальной работы (секунды).
        /// 0 — задача не меняет общую картину (наведение в просмотре).
        /// </summary>
        public float estimatedDuration;

        /// <summary>
        /// Когда задачу учли в реестре.
        /// </summary>
        public double startTime;

        /// <summary>Задача завершена.</summary>
        public bool finished;

        /// <summary>
        /// Only Active tasks are counted in ActiveCount and extend the end estimate.
        /// </summary>
        public bool IsActive => kind == TaskKind.Active;

        /// <summary>Глубина в дереве, начиная от корня.</summary>
        public int Depth => parent != null ? parent.Depth + 1 : 0;

        /// <summary>Корневая задача ветки.</summary>
        public UnitTask Root => parent != null ? parent.Root : this;

        /// <summary>
        /// Used in StopAll error logs; prints "?" when there is no unit.
        /// </summary>
        public override string ToString()
        {
            return (unit != null ? unit.unitName : "?") + "/" + commandName + " (" + kind + ")";
        }
    }
}
