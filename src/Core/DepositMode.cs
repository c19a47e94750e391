/*
 * Which bag items a bulk deposit moves: materials, only materials already stored, or everything.
 * Rules.AutoStoreEligible decides each stack from it.
 */
namespace RunicStorage.Core
{
    public enum DepositMode { Materials, ExistingMaterials, All }
}
