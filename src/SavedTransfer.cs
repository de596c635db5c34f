/*
 * Holds one saved shared-chest transfer for JSON storage. Zero Linked, HoldGroup and Generation
 * and null BagCountBefore and StationDrop are omitted, and unrecognised properties are kept in
 * UnknownFields so they are written back.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyriBex.Inventory
{
    public sealed class SavedTransfer
    {
        public long Id, PlayerId, WorldId, ChestUser;
        public uint ChestObject;
        /// <summary>
        /// ChestDropRules treats Kind 0 as a pick-up and Kind 1 as a put.
        /// </summary>
        public int Kind, Amount, X, Y, Delivered, Compensation, Unrecoverable;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)] public int Linked;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)] public Guid HoldGroup;
        public int Proof;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public int? BagCountBefore;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)] public long Generation;
        public byte[] Wire;
        public byte[] Item;
        public byte[] Outcome;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public float[] StationDrop;
        public int Collected;
        public long DropSender, DropPut;
        [JsonExtensionData] internal System.Collections.Generic.IDictionary<string, JToken> UnknownFields;
    }
}
