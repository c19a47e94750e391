/*
 * Plain mutable record grouping a network's id, inventories, position, radius, view and an epoch
 * that starts at -1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RunicStorage
{
    public sealed class StorageNetwork
    {
        public long Epoch = -1;
        public string Id;
        public IReadOnlyList<Inventory> Inventories;
        public Vector3 Position;
        public float Radius;
        public ZNetView View;
    }
}
