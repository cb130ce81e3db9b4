namespace Assets.Scripts.Units
{
    /// <summary>
    /// Статистика одного юнита за матч (сервер).
    /// </summary>
    public class UnitBattleStats
    {
        // чей это юнит
        public string globalUnitId;
        public string name;
        public string typeName;
        public int unitType;
        public string ownerPlayerId;
        public int ownerTeamId;

        // всё, что набрал юнит, засчитывается и сюда (построенный юнит → строитель)
        public UnitBattleStats creditTo;

        public float damageDealt;
        public float damageTaken;
        public float friendlyFireDamage;
        public float healed;
        public int kills;
        public int unitsBuilt;
        public bool destroyed;
        public bool surrendered;

        public void CaptureIdentity(UnitData unit)
        {
            if (unit == null)
                return;
            globalUnitId = unit.GlobalUnitId;
            name = unit.DisplayName;
            typeName = unit.unitName;
            unitType = unit.unitID;
            PlayerInfo owner = unit.getPlayerInfo();
            ownerPlayerId = owner != null ? owner.PlayerGlobalId : "";
            ownerTeamId = owner != null ? owner.TeamId : 0;
        }

        public void AddDamageDealt(float amount)
        {
            damageDealt += amount;
            creditTo?.AddDamageDealt(amount);
        }

        public void AddFriendlyFireDamage(float amount)
        {
            friendlyFireDamage += amount;
            creditTo?.AddFriendlyFireDamage(amount);
        }

        public void AddHealed(float amount)
        {
            healed += amount;
            creditTo?.AddHealed(amount);
        }

        public void AddKill()
        {
            kills++;
            creditTo?.AddKill();
        }
    }
}
