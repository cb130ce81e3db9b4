/*
 * Shows or hides an artillery unit's support child in step with a networked unfold flag. On the
 * server, FoldAction and UnFoldAction toggle the child and write the flag. Clients apply the
 * current flag at spawn and then follow its changes. Before a command runs, BeforeCommandExecute
 * unfolds for an AttackBallistic and folds for a Move, each followed by a one-second wait.
 */
using Assets.Scripts.UnitCommands;
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.Units
{
    internal class ArtileryUnit : UnfoldUnit
    {
        public NetworkVariable<bool> IsUnfold = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        public Transform support;

        public void Awake()
        {
            if (support == null)
            {
                // Falls back to a direct child named support.
                support = transform.Find("support");
            }
        }

        public override void OnNetworkSpawn()
        {
            if (!IsServer)
            {
                // Removing the handler before adding it keeps a single handler if spawn runs
                // again; the current value is applied directly because the change callback does
                // not report the value present at spawn.
                IsUnfold.OnValueChanged -= UpdateUnfoldStatus;
                IsUnfold.OnValueChanged += UpdateUnfoldStatus;
                ApplyUnfoldVisual(IsUnfold.Value);
            }
            base.OnNetworkSpawn();
        }

        public void UpdateUnfoldStatus(bool oldValue, bool newValue)
        {
            if (!IsServer)
            {
                ApplyUnfoldVisual(newValue);
            }
        }

        private void ApplyUnfoldVisual(bool unfold)
        {
            if (unfold)
            {
                UnFoldAction();
            }
            else
            {
                FoldAction();
            }
        }

        public override void FoldAction()
        {
            support.gameObject.SetActive(false);
            if (IsServer)
            {
                IsUnfold.Value = false;
            }
        }

        public override void UnFoldAction()
        {
            support.gameObject.SetActive(true);
            if (IsServer)
            {
                IsUnfold.Value = true;
            }
        }

        public override IEnumerator BeforeCommandExecute(UnitCommand command)
        {
            if (command == null)
                yield break;

            // GetType equality matches only these exact command types, not subclasses; each branch
            // runs only when the unfold state must change, so no wait is added otherwise.
            if (command.GetType() == typeof(AttackBallistic) && !IsUnfold.Value)
            {
                UnFoldAction();
                yield return new WaitForSeconds(1);
            }

            if (command.GetType() == typeof(Move) && IsUnfold.Value)
            {
                FoldAction();
                yield return new WaitForSeconds(1);
            }
        }
    }
}
