namespace AdvancedDae.Core
{
    /// <summary>Outcome of the pencil-chain probe.</summary>
    internal enum PencilStatus { Computed, HigherIndex, RankUnresolved, BlockTooLarge, NumericalRange }
}
