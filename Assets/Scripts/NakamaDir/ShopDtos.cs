using System;

namespace Assets.Scripts.NakamaDir
{
    // Магазин: список товаров и чек покупки.

    [Serializable]
    public class ShopListResponse
    {
        /// <summary>
        /// Field names are the JSON keys as they stand, so renaming a field stops it being filled
        /// from the response.
        /// </summary>
        public int units_count;
        public int garage_slots;
        public int garage_slots_max;
        public int repair_slots_used;
        public int repair_slots;
        public int repair_slots_max;
        public long credits;
        public ShopItem[] items;
    }

    [Serializable]
    public class ShopItem
    {
        public string sku;
        public string title;
        public string description;
        public string category;             // unit / garage / workshop / repair / credits; пусто — misc
        public string script;               // константы ShopScript
        /// <summary>
        /// The object is created here, so a newly constructed ShopItem already has a params object.
        /// </summary>
        public ShopItemParams @params = new ShopItemParams(); // JSON-ключ "params"
        public long price;
        public int max_per_player;
        public int bought;
        public bool sold_out;
    }

    [Serializable]
    public class ShopItemParams
    {
        public int unit_type;
        public int[] unit_type_pool;
        public int slots;
        public int durability;
        public long amount;
    }

    [Serializable]
    public class BuyShopItemResponse
    {
        /// <summary>
        /// When repeated is true, credits still carries the balance.
        /// </summary>
        public bool repeated;               // повтор с тем же request id, второй раз не списано
        public long credits;
        public PurchaseResult result;       // может быть null
    }

    [Serializable]
    public class PurchaseResult
    {
        public string name;
        public int unit_type;
        public int garage_slots;
        public int repair_slots;
        public int durability;
        public long credits;
    }
}
