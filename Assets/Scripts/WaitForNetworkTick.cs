using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts
{
    /// <summary>
    /// Ждёт [ticks] сетевых тиков (NetworkTickSystem.Tick).
    /// Без запущенной сети не ждёт.
    /// </summary>
    public class WaitForNetworkTick : CustomYieldInstruction
    {
        private int ticksLeft;
        private NetworkTickSystem tickSystem;

        public WaitForNetworkTick(int ticks = 1)
        {
            ticksLeft = ticks;
            NetworkManager networkManager = NetworkManager.Singleton;
            if (ticksLeft > 0 && networkManager != null && networkManager.NetworkTickSystem != null)
            {
                tickSystem = networkManager.NetworkTickSystem;
                tickSystem.Tick += OnTick;
            }
        }

        public override bool keepWaiting => tickSystem != null && ticksLeft > 0;

        private void OnTick()
        {
            ticksLeft--;
            if (ticksLeft <= 0 && tickSystem != null)
            {
                tickSystem.Tick -= OnTick;
                tickSystem = null;
            }
        }
    }
}
