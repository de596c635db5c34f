/*
 * Works out how many inventory rows a character has bought from the offers that raise the rows
 * key, and decides whether the stored row count must be lowered to match. Purchased adds the
 * amounts of held offers to a base of 4 and builds a readable list of them. Decide compares that
 * total with the stored value, and ForCharacter feeds Decide a player's unique keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Inventory
{
    public static class PocketPurchaseRules
    {
        /// <summary>
        /// The unique key whose stored value is the character's row count. It is also the increment
        /// key an offer must name to be counted.
        /// </summary>
        public const string RowsKey = "invrows";
        /// <summary>
        /// Once a player holds this key, ForCharacter reports not ready.
        /// </summary>
        public const string MarkKey = "mw.inventory.rowscorrected";
        public readonly struct Offer
        {
            public readonly string Name;
            public readonly string BuyKey;
            public readonly string IncrementKey;
            public readonly int Amount;
            public Offer(string buyKey, string incrementKey, int amount)
                : this(null, buyKey, incrementKey, amount) { }
            public Offer(string name, string buyKey, string incrementKey, int amount)
            {
                Name = name;
                BuyKey = buyKey;
                IncrementKey = incrementKey;
                Amount = amount;
            }
        }
        public readonly struct Decision
        {
            public readonly bool Ready;
            public readonly bool Rewrite;
            public readonly int From;
            public readonly int To;
            public readonly string Counted;
            public Decision(bool ready, bool rewrite, int from, int to, string counted)
            {
                Ready = ready;
                Rewrite = rewrite;
                From = from;
                To = to;
                Counted = counted;
            }
        }

        public static int? PurchasedRows(
            IReadOnlyList<Offer> offers,
            Func<string, bool> holds)
        {
            string counted;
            return Purchased(offers, holds, out counted);
        }

        public static Decision Decide(
            IReadOnlyList<Offer> offers,
            Func<string, bool> holds,
            string keyValue)
        {
            string counted;
            int? r = Purchased(offers, holds, out counted);
            // Reports not ready when no offer targets the rows key, since the row count cannot be
            // worked out.
            if (!r.HasValue) return new Decision(false, false, 0, 0, null);
            int key;
            // A missing or non-numeric stored value is taken as the base of 4 rows.
            if (!int.TryParse(keyValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out key)) key = 4;
            // Only a stored count above the purchased one is rewritten. Stored 7 with 5 purchased
            // gives From 7 and To 5, while stored 3 keeps 3 with no rewrite.
            return key > r.Value
                ? new Decision(true, true, key, r.Value, counted)
                : new Decision(true, false, key, key, counted);
        }

        public static Decision ForCharacter(Player p, IReadOnlyList<Offer> offers)
        {
            if (p == null) return new Decision(false, false, 0, 0, null);
            if (p.HaveUniqueKey(MarkKey)) return new Decision(false, false, 0, 0, null);
            string stored;
            // Passes null when the player has no stored row value, which Decide reads as 4.
            string keyValue = p.TryGetUniqueKeyValue(RowsKey, out stored) ? stored : null;
            return Decide(offers, b => p.HaveUniqueKey(b), keyValue);
        }

        private static int? Purchased(
            IReadOnlyList<Offer> offers,
            Func<string, bool> holds,
            out string counted)
        {
            counted = null;
            if (offers == null || holds == null) return null;
            bool decodable = false;
            int stride = 0;
            System.Text.StringBuilder text = null;
            for (int i = 0; i < offers.Count; i++)
            {
                Offer o = offers[i];
                if (!string.Equals(o.IncrementKey, RowsKey, StringComparison.Ordinal)) continue;
                // An offer on the rows key makes the result decodable even when it is not held or
                // has no usable amount.
                decodable = true;
                if (string.IsNullOrEmpty(o.BuyKey) || o.Amount <= 0) continue;
                if (!holds(o.BuyKey)) continue;
                stride += o.Amount;
                string part = string.IsNullOrEmpty(o.Name)
                    ? o.BuyKey + " +" + o.Amount.ToString(CultureInfo.InvariantCulture)
                    : o.Name + ": " + o.BuyKey + " +" + o.Amount.ToString(CultureInfo.InvariantCulture);
                if (text == null) text = new System.Text.StringBuilder(part);
                else text.Append(", ").Append(part);
            }
            if (!decodable) return null;
            counted = text == null ? "" : text.ToString();
            // For example, a held +1 offer and an unheld +2 offer give 5, with counted listing
            // only the first. With no held offer the result is 4 and counted is empty.
            return 4 + stride;
        }
    }
}
