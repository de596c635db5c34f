/*
 * Declares the enums and interfaces that describe chest transfers. A source reports progress as a
 * moved count with untyped data, and exposes an optional action, a direct operations object, a
 * commit object and a container identity. IChestStore sizes, removes from and adds to a store for
 * a ChestRequest. IChestOperations adds a check and an execute step on top of it, and IChestCommit
 * holds Begin, Commit against a ChestOwner, and Rollback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Inventory
{
    public enum ChestStep
    {
        Resolved,
        Poll,
        Wait,
        Ask
    }

    public enum DeliveryResult
    {
        Done,
        Waiting,
        Retry,
        Invalid
    }

    public enum CloseSortRoute
    {
        None,
        Direct,
        Request
    }

    public interface IChestProgress
    {
        int Moved { get; }
        object MovedData { get; }
    }

    public enum ChestAction
    {
        TakeAll,
        PutAll,
        PutSimilar,
        FillStacks,
        Sort
    }

    public enum ContainerKind
    {
        Chest,
        Grave,
        Cart,
        Ship,
        Personal,
        World
    }

    public interface IChestSource : IChestProgress
    {
        /// <summary>
        /// Nullable, so a source may carry no action at all.
        /// </summary>
        ChestAction? Action { get; }
        IChestOperations Direct { get; }
        IChestCommit Commit { get; }
        IContainerIdentity Identity { get; }
    }

    public interface IChestStore
    {
        int Size(ChestRequest r);
        /// <summary>
        /// Besides its int result, Remove hands back an untyped object through data.
        /// </summary>
        int Remove(ChestRequest r, out object data);
        int Add(ChestRequest r);
    }

    public struct ChestSizeRow
    {
        public string Chest;
        public int Width;
        public int Height;
    }

    public interface IChestOperations : IChestStore
    {
        bool CanApply(ChestRequest request);
        int Execute(ChestRequest request);
    }

    public enum ChestPublication
    {
        Unchanged,
        Committed,
        Uncertain
    }

    public interface IChestCommit
    {
        void Begin(ChestRequest request);
        bool Commit(ChestOwner ledger);
        void Rollback();
    }

    public enum ChestAccessMode
    {
        None,
        Direct,
        Requests,
        Awaiting
    }

    public enum ChestHeard
    {
        Ignored,
        Final,
        Held
    }
}
