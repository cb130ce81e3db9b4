using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace Assets.Scripts.UnitCommands
{
    public enum TaskKind
    {
        Active, // Задача выполняется по активации игроком
        Passive, // Задача выполняется автоматически
        /// <summary>
        /// Alias with the same underlying value as Active, so nothing can tell the two apart and a
        /// switch cannot have separate cases for both.
        /// </summary>
        Command = Active, // командная задача хода — то же, что Active
    }
}
