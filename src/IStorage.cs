/*
 * The storage calls station crafting needs: the access check, the network reachable from a
 * position, and one transaction over its modules. StorageService implements it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RunicStorage
{
    internal interface IStorage
    {
        bool Accessible(Player player, ZNetView view);
        StorageNetwork Resolve(Player player, Vector3 position, string explicitCoreId = null);
        bool Atomic(Player player, Vector3 position, string coreId, bool includePlayer,
            Func<IReadOnlyList<Inventory>, bool> mutate, Action rollback = null);
    }
}
