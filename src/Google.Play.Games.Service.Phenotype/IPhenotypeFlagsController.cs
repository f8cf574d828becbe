/*
 * Gives the current values of the flags the flag server sets.
 */
namespace Google.Play.Games.Service.Phenotype
{
    public interface IPhenotypeFlagsController
    {
        PhenotypeFlags Flags { get; }
    }
}
