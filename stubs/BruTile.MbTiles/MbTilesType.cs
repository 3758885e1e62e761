// Stand-in for the BruTile.MbTiles package, which the registry here does not serve: a small
// working replacement holding only what GpxTool.Providers.Map calls.
namespace BruTile.MbTiles;

/// <summary>What an archive says it is; MapSources only ever asks for None.</summary>
public enum MbTilesType
{
    None,
    BaseLayer,
    Overlay,
}
